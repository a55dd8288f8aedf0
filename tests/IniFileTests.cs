/*
 * Tests IniFile against real Shift_JIS files. Each test instance gets its own temp file, which
 * Dispose deletes.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Almail2Becky.Tests
{
	public class IniFileTests : IDisposable
	{
		private static readonly Encoding ShiftJis = Encoding.GetEncoding("Shift_JIS");
		private readonly string m_file = Path.GetTempFileName();

		public void Dispose()
		{
			File.Delete(m_file);
		}

		[Fact]
		public void MissingFileSectionOrKeyGivesTheDefault()
		{
			File.WriteAllText(m_file, "[Property]\r\nTitle = 仕事 \r\n", ShiftJis);
			// The ".none" suffix names a file that does not exist.
			Assert.Equal("d", IniFile.GetPrivateProfileString("Property", "Title", "d", m_file + ".none"));
			Assert.Equal("d", IniFile.GetPrivateProfileString("Other", "Title", "d", m_file));
			Assert.Equal("d", IniFile.GetPrivateProfileString("Property", "Account", "d", m_file));
			// This case shows that section and key names are matched case-insensitively and that
			// the spaces around the value are trimmed.
			Assert.Equal("仕事", IniFile.GetPrivateProfileString("property", "TITLE", "d", m_file));
		}

		[Fact]
		public void WritingReplacesOrAddsTheKeyInItsSection()
		{
			File.WriteAllText(m_file, "; note\r\n[General]\r\nBoxID=old\r\nOther=1\r\n\r\n[Account]\r\nName=a\r\n", ShiftJis);
			IniFile.WritePrivateProfileString("general", "boxid", "new", m_file);
			IniFile.WritePrivateProfileString("General", "Added", "2", m_file);
			// The replaced key takes the casing that was written. Added lands after Other=1 but
			// before the blank line ahead of [Account].
			Assert.Equal(new string[] {"; note", "[General]", "boxid=new", "Other=1", "Added=2", "", "[Account]", "Name=a"},
				File.ReadAllLines(m_file, ShiftJis));
		}
	}
}
