/*
 * Reads and writes Shift_JIS INI files by loading every line into a list, not through a system
 * API. Both public methods call ReadLines and then FindKey, which scans for the section and key.
 * FindKey returns the key's line and, through sectionEnd, the place where a new key would go.
 * Reading returns the text after the '='. Writing replaces, inserts or appends a line and then
 * rewrites the whole file. Nothing is cached, so each call rereads the file from disk.
 */
using System.Collections;
using System.IO;
using System.Text;

namespace Almail2Becky
{
	/// <summary>
	/// Shift_JIS の INI ファイルを読み書きします。
	/// </summary>
	public class IniFile
	{
		// [section] の key の値。ファイル、セクション、キーが無ければ defaultValue
		public static string GetPrivateProfileString(string section, string key, string defaultValue, string fileName)
		{
			// A missing file gives an empty list, so FindKey returns -1 and the default is
			// returned.
			ArrayList lines = ReadLines(fileName);
			int sectionEnd;
			int keyLine = FindKey(lines, section, key, out sectionEnd);
			if(keyLine < 0)
				return defaultValue;
			string line = (string)lines[keyLine];
			// FindKey only matches lines whose '=' is past position 0, so IndexOf is at least 1.
			// For example, "Title = 仕事 " yields "仕事".
			return line.Substring(line.IndexOf('=') + 1).Trim();
		}

		// [section] の key を value にする。キーの行を置き換え、無ければセクションの最後に、
		// セクションも無ければファイルの最後に追加する。ほかの行はそのまま
		public static void WritePrivateProfileString(string section, string key, string value, string fileName)
		{
			ArrayList lines = ReadLines(fileName);
			int sectionEnd;
			int keyLine = FindKey(lines, section, key, out sectionEnd);
			string keyValue = key + "=" + value;
			if(keyLine >= 0)
				lines[keyLine] = keyValue;
			else if(sectionEnd >= 0)
				lines.Insert(sectionEnd, keyValue);
			else
			{
				lines.Add("[" + section + "]");
				lines.Add(keyValue);
			}
			// Overwrites the file, or creates it. Every line gets a line break, so the file always
			// ends with one.
			using(StreamWriter sw = new StreamWriter(fileName, false, Encoding.GetEncoding("Shift_JIS")))
			{
				foreach(string line in lines)
					sw.WriteLine(line);
			}
		}

		// ファイルの全行。ファイルが無ければ空
		private static ArrayList ReadLines(string fileName)
		{
			ArrayList lines = new ArrayList();
			if(!File.Exists(fileName))
				return lines;
			using(StreamReader sr = new StreamReader(fileName, Encoding.GetEncoding("Shift_JIS")))
			{
				string line;
				while((line = sr.ReadLine()) != null)
					lines.Add(line);
			}
			return lines;
		}

		// key の行の番号、無ければ -1。sectionEnd はセクションの最後の空でない行の次、
		// セクションが無ければ -1。セクションとキーは大文字小文字を区別しない
		private static int FindKey(ArrayList lines, string section, string key, out int sectionEnd)
		{
			sectionEnd = -1;
			bool inSection = false;
			for(int i = 0; i < lines.Count; i++)
			{
				string line = ((string)lines[i]).Trim();
				if(line.StartsWith("[") && line.EndsWith("]"))
				{
					inSection = string.Compare(line.Substring(1, line.Length - 2).Trim(), section, true) == 0;
					if(inSection)
						sectionEnd = i + 1;
					continue;
				}
				// Blank lines are skipped, so sectionEnd stays just after the last non-blank line
				// of the section. New keys are therefore placed before any gap that separates it
				// from the next section.
				if(!inSection || line.Length < 1)
					continue;
				sectionEnd = i + 1;
				int equal = line.IndexOf('=');
				if(equal > 0 && string.Compare(line.Substring(0, equal).Trim(), key, true) == 0)
					return i;
			}
			return -1;
		}
	}
}
