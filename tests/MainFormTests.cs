/*
 * Tests MainForm's conversion on small sample folders on disk, calling its private members through
 * reflection. xUnit creates a new instance for each test, so each test gets a fresh root folder
 * under the temp path. The constructor writes the two marker INI files and the account's Inbox and
 * Outbox folders there. Dispose deletes the whole tree. Tests run the conversion through Execute,
 * then compare the written files line by line in Shift_JIS. They also read private fields for
 * checkboxes and counters.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Almail2Becky.Tests
{
	// Each test gets a new MainForm and a temp folder holding "al" (an AL-Mail32 MailBox with one
	// account, Inbox.box and Outbox.box) and "b2" (a Becky!2 data folder with B2.ini).
	public class MainFormTests : IDisposable
	{
		private static readonly Encoding ShiftJis = Encoding.GetEncoding("Shift_JIS");
		/// <summary>
		/// The "N" format gives 32 hex digits with no hyphens, so parallel runs get separate
		/// folders.
		/// </summary>
		private readonly string m_root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		private readonly string m_al;
		private readonly string m_b2;
		private readonly MainForm m_form;

		public MainFormTests()
		{
			m_al = Path.Combine(m_root, "al");
			m_b2 = Path.Combine(m_root, "b2");
			// FoldersThatAreNotMailboxesAreRefused shows that without this file, or without
			// B2.ini, the conversion is refused.
			Write("al/Mailbox.ini", "[General]\r\n");
			Directory.CreateDirectory(Path.Combine(m_al, "Account1/Inbox.box"));
			Directory.CreateDirectory(Path.Combine(m_al, "Account1/Outbox.box"));
			Write("b2/B2.ini", "[Settings]\r\n");
			m_form = new MainForm();
		}

		public void Dispose()
		{
			m_form.Dispose();
			Directory.Delete(m_root, true);
		}

		private void Write(string path, string text)
		{
			path = Path.Combine(m_root, path);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text, ShiftJis);
		}

		private static string[] Lines(string path)
		{
			return File.ReadAllLines(path, ShiftJis);
		}

		private static object Field(MainForm form, string name)
		{
			// The name must match a non-public instance field of MainForm.
			return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private object Call(string name, params object[] args)
		{
			try
			{
				return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_form, args);
			}
			catch(TargetInvocationException e)
			{
				// Unwrapping lets Assert.Throws see the ApplicationException raised inside the
				// method instead of the reflection wrapper.
				throw e.InnerException;
			}
		}

		// 実行 as the button runs it, on the two folders; returns the account's new <hex>.mb folder.
		private string Execute()
		{
			Call("ExecuteAlmailToBecky", m_al, m_b2);
			// Assert.Single also checks that exactly one .mb folder was created.
			return Assert.Single(Directory.GetDirectories(m_b2, "*.mb"));
		}

		[Fact]
		public void StartFillsTheFoldersFromTheRegistry()
		{
			// Both values end with a backslash. The expected text shows that "Mailbox" is appended
			// to the first path, while the second loses its trailing backslash.
			using(RegistryKey al = Registry.CurrentUser.CreateSubKey("Software\\CREAR\\AL-Mail"))
				al.SetValue("MailboxPath", "/data/al\\");
			using(RegistryKey b2 = Registry.CurrentUser.CreateSubKey("Software\\RimArts\\B2\\Settings"))
				b2.SetValue("DataDir", "/data/b2\\");
			try
			{
				using(MainForm form = new MainForm())
				{
					Assert.Equal("AL-Mail32→Becky!2 メール変換", form.Text);
					Assert.Equal("/data/al\\Mailbox", ((TextBox)Field(form, "m_alPathTextBox")).Text);
					Assert.Equal("/data/b2", ((TextBox)Field(form, "m_b2PathTextBox")).Text);
				}
			}
			finally
			{
				Registry.CurrentUser.DeleteSubKeyTree("Software\\CREAR\\AL-Mail");
				Registry.CurrentUser.DeleteSubKeyTree("Software\\RimArts\\B2\\Settings");
			}
		}

		[Fact]
		public void SettingsAndSignaturesAreConverted()
		{
			Write("al/Account1/Account.ini", "[Property]\r\nTitle=仕事\r\nAccount=taro\r\nMailAddress=taro@example.com\r\nFullName=山田太郎\r\nPOP3Server=pop.example.com\r\nSMTPServer=smtp.example.com\r\nNotDelete=1\r\n");
			Write("al/Account1/Signature", "{Begin 通常}\r\n--\r\n山田太郎\r\n{End}\r\n{Begin work}\r\nTaro\r\n{End}\r\n");

			string mb = Execute();

			// BoxID is the new folder's name plus a backslash, and NotDelete=1 becomes
			// LeaveServer=1.
			Assert.Equal(new string[] {"[General]", "BoxID=" + Path.GetFileName(mb) + "\\", "[Account]", "Name=仕事", "UserID=taro",
				"MailAddress=taro@example.com", "YourName=山田太郎", "MailServer=pop.example.com", "SMTPServer=smtp.example.com", "LeaveServer=1"},
				Lines(Path.Combine(mb, "Mailbox.ini")));
			// Each block between {Begin name} and {End} becomes its own file, numbered in order:
			// 00000, then 00001.
			Assert.Equal(new string[] {"--", "山田太郎"}, Lines(Path.Combine(mb, "$$$00000通常.txt")));
			Assert.Equal(new string[] {"Taro"}, Lines(Path.Combine(mb, "$$$00001work.txt")));
		}

		[Fact]
		public void MessagesAndFoldersAreConverted()
		{
			Write("al/Account1/Inbox.box/1.ALM", "From: a@example.com\r\nSubject: test\r\n\r\nbody\r\n.\r\n\r\nend\r\n");
			Write("al/Account1/User1.box/Entry.ini", "[Property]\r\nTitle=保存\r\n");
			Write("al/Account1/User1.box/2.ALM", "Subject: two\r\n\r\nsecond\r\n");

			string mb = Execute();

			// The status header goes after the last header line, a body line "." becomes "..", and
			// a closing "." is added.
			Assert.Equal(new string[] {"From: a@example.com", "Subject: test", "X-Becky-Status: 000001", "", "body", "..", "", "end", "."},
				Lines(Assert.Single(Directory.GetFiles(Path.Combine(mb, "!!!!Inbox"), "*.bmf"))));
			// A user folder is named after the Title in its Entry.ini.
			Assert.Equal(new string[] {"Subject: two", "X-Becky-Status: 000001", "", "second", "."},
				Lines(Assert.Single(Directory.GetFiles(Path.Combine(mb, "保存"), "*.bmf"))));
			string[] folders = Lines(Path.Combine(mb, "Folder.lst"));
			// The order of Folder.lst is not asserted, so the lines are sorted first. "!Trash"
			// appears even though the source has no such folder.
			Array.Sort(folders, StringComparer.Ordinal);
			Assert.Equal(new string[] {"!!!!Inbox", "!!!!Outbox", "!Trash", "保存"}, folders);
			Assert.Equal(new string[] {Path.GetFileName(mb)}, Lines(Path.Combine(m_b2, "Folder.lst")));
			// The field is compared as a boxed int: one message each from Inbox and User1.
			Assert.Equal(2, Field(m_form, "m_messages"));
		}

		[Fact]
		public void AddressBookIsConverted()
		{
			// Entries take the form "name: address, address". Lines between "group" and "end
			// group" go into a subfolder named after the group.
			Write("al/Address", "花子: hanako@example.com, h2@example.com\r\ngroup 友達\r\n次郎: jiro@example.com\r\nend group\r\n");

			Execute();

			string book = Path.Combine(m_b2, "AddrBook/@AL-Mail");
			Assert.Equal(new string[] {"BEGIN:VCARD", "FN:花子", "EMAIL:hanako@example.com", "EMAIL:h2@example.com", "END:VCARD"},
				Lines(Assert.Single(Directory.GetFiles(book, "*.bab"))));
			Assert.Equal(new string[] {"BEGIN:VCARD", "FN:次郎", "EMAIL:jiro@example.com", "END:VCARD"},
				Lines(Assert.Single(Directory.GetFiles(Path.Combine(book, "友達"), "*.bab"))));
			Assert.Equal(2, Field(m_form, "m_addresses"));
		}

		[Fact]
		public void UncheckedItemsAreNotConverted()
		{
			Write("al/Account1/Account.ini", "[Property]\r\nTitle=仕事\r\n");
			Write("al/Account1/Inbox.box/1.ALM", "Subject: test\r\n\r\nbody\r\n");
			Write("al/Address", "花子: hanako@example.com\r\n");
			((CheckBox)Field(m_form, "m_configConvertCheckBox")).Checked = false;
			((CheckBox)Field(m_form, "m_messageConvertCheckBox")).Checked = false;
			((CheckBox)Field(m_form, "m_addressConvertCheckBox")).Checked = false;

			string mb = Execute();

			// Even with every box unchecked, the [General] BoxID entry is still written.
			Assert.Equal(new string[] {"[General]", "BoxID=" + Path.GetFileName(mb) + "\\"}, Lines(Path.Combine(mb, "Mailbox.ini")));
			Assert.Empty(Directory.GetFiles(m_b2, "*.bmf", SearchOption.AllDirectories));
			Assert.False(Directory.Exists(Path.Combine(m_b2, "AddrBook")));
		}

		[Fact]
		public void FoldersThatAreNotMailboxesAreRefused()
		{
			// Each deletion uncovers an earlier check. The source marker is checked first, then
			// the target's B2.ini, then the accounts.
			Directory.Delete(Path.Combine(m_al, "Account1"), true);
			Assert.Contains("アカウントが見つかりません", Assert.Throws<ApplicationException>(() => Execute()).Message);
			File.Delete(Path.Combine(m_b2, "B2.ini"));
			Assert.Contains("Becky!2のデータフォルダではありません", Assert.Throws<ApplicationException>(() => Execute()).Message);
			File.Delete(Path.Combine(m_al, "Mailbox.ini"));
			Assert.Contains("AL-Mail32のMailBoxフォルダではありません", Assert.Throws<ApplicationException>(() => Execute()).Message);
		}

		[Fact]
		public void FolderNamesGetFullWidthCharacters()
		{
			// Characters not allowed in Windows file names become full-width. The second and third
			// cases show that when a name starts with "!", "#" or ".", every occurrence of that
			// character is converted. The first case shows that a later "!" is kept when the name
			// does not start with one.
			Assert.Equal("a￥b：c＊d？e／f｜g!", Call("AdjustFolderName", "a\\b:c*d?e/f|g!"));
			Assert.Equal("！a！b", Call("AdjustFolderName", "!a!b"));
			Assert.Equal("＃a＃b", Call("AdjustFolderName", "#a#b"));
			Assert.Equal("．a．b", Call("AdjustFolderName", ".a.b"));
		}
	}
}
