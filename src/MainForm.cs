/*
 * Converts an AL-Mail32 mailbox tree into a Becky!2 data folder through a single Windows form,
 * reading default paths from the registry. The run button validates both folders, disables the
 * form and calls ExecuteAlmailToBecky, which walks each Account folder. For each account it writes
 * the account ini, copies signatures, rebuilds mailbox folders recursively and rewrites each
 * message, then it converts the address book into vCard files. The checkboxes choose which parts
 * run, and two counters filled during the run feed the closing summary. All conversion runs on the
 * UI thread, so SetProgressLabel pumps messages to keep the window painted.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Text;

namespace Almail2Becky
{
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label m_alPathLabel;
		private System.Windows.Forms.TextBox m_alPathTextBox;
		private System.Windows.Forms.Button m_alPathRefButton;
		private System.Windows.Forms.Label m_b2PathLabel;
		private System.Windows.Forms.TextBox m_b2PathTextBox;
		private System.Windows.Forms.Button m_b2PathRefButton;
		private System.Windows.Forms.Button m_closeButton;
		private System.Windows.Forms.Button m_execButton;
		private System.Windows.Forms.Label m_progressLabel;
		private System.Windows.Forms.FolderBrowserDialog m_alFolderBrowserDialog;
		private System.Windows.Forms.FolderBrowserDialog m_b2FolderBrowserDialog;
		private System.Windows.Forms.CheckBox m_messageConvertCheckBox;
		private System.Windows.Forms.CheckBox m_addressConvertCheckBox;
		private System.Windows.Forms.CheckBox m_configConvertCheckBox;
		private System.Windows.Forms.GroupBox m_settingGroupBox;
		private System.Windows.Forms.StatusBar m_statusBar;
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;
		
		/// <summary>
		/// Number of messages converted in the current run; ConvertMessage adds one per file, and
		/// ExecuteAlmailToBecky resets it to zero at the start.
		/// </summary>
		private int m_messages = 0;
		/// <summary>
		/// Number of address entries written in the current run; ConvertAddress adds one per vCard,
		/// and it is reset at the start of each run.
		/// </summary>
		private int m_addresses = 0;
		
		public MainForm()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。(コード デザイン エレメント)
			//
			InitializeComponent();

			// The AL-Mail registry value names the program's base folder, and the mailbox is its
			// Mailbox subfolder; for "C:\AL\" the text box gets "C:\AL\Mailbox".
			string mailboxPath = null;
			
			RegistryKey alRegistryKey = Registry.CurrentUser.OpenSubKey("Software\\CREAR\\AL-Mail", false);
			if(alRegistryKey != null)
			{
				mailboxPath = (string)alRegistryKey.GetValue("MailboxPath");
				if(mailboxPath != null)
				{
					mailboxPath = mailboxPath.TrimEnd(new char[] {'\\'});
					mailboxPath += "\\Mailbox";
				}
				alRegistryKey.Close();
			}
			if(mailboxPath != null)
			{
				this.m_alPathTextBox.Text = mailboxPath;
				this.m_alFolderBrowserDialog.SelectedPath = mailboxPath;
			}
			
			string dataDir = null;
			
			// Becky!2's DataDir is used as is, only trimmed of trailing backslashes. When either
			// key or value is missing, the matching text box stays empty.
			RegistryKey b2RegistryKey = Registry.CurrentUser.OpenSubKey("Software\\RimArts\\B2\\Settings", false);
			if(b2RegistryKey != null)
			{
				dataDir = (string)b2RegistryKey.GetValue("DataDir");
				if(dataDir != null)
				{
					dataDir = dataDir.TrimEnd(new char[] {'\\'});
				}
				b2RegistryKey.Close();
			}
			if(dataDir != null)
			{
				this.m_b2PathTextBox.Text = dataDir;
				this.m_b2FolderBrowserDialog.SelectedPath = dataDir;
			}
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Designer-built layout; besides placing controls, it wires the two browse buttons, the
		/// run button and the close button to their Click handlers.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.m_alPathLabel = new System.Windows.Forms.Label();
			this.m_alPathTextBox = new System.Windows.Forms.TextBox();
			this.m_alPathRefButton = new System.Windows.Forms.Button();
			this.m_b2PathLabel = new System.Windows.Forms.Label();
			this.m_b2PathTextBox = new System.Windows.Forms.TextBox();
			this.m_b2PathRefButton = new System.Windows.Forms.Button();
			this.m_closeButton = new System.Windows.Forms.Button();
			this.m_execButton = new System.Windows.Forms.Button();
			this.m_progressLabel = new System.Windows.Forms.Label();
			this.m_alFolderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.m_b2FolderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.m_statusBar = new System.Windows.Forms.StatusBar();
			this.m_messageConvertCheckBox = new System.Windows.Forms.CheckBox();
			this.m_addressConvertCheckBox = new System.Windows.Forms.CheckBox();
			this.m_configConvertCheckBox = new System.Windows.Forms.CheckBox();
			this.m_settingGroupBox = new System.Windows.Forms.GroupBox();
			this.m_settingGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// m_alPathLabel
			// 
			this.m_alPathLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
			this.m_alPathLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_alPathLabel.Location = new System.Drawing.Point(8, 16);
			this.m_alPathLabel.Name = "m_alPathLabel";
			this.m_alPathLabel.Size = new System.Drawing.Size(264, 16);
			this.m_alPathLabel.TabIndex = 0;
			this.m_alPathLabel.Text = "AL-Mail32のMailBox";
			// 
			// m_alPathTextBox
			// 
			this.m_alPathTextBox.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
			this.m_alPathTextBox.Location = new System.Drawing.Point(8, 35);
			this.m_alPathTextBox.Name = "m_alPathTextBox";
			this.m_alPathTextBox.Size = new System.Drawing.Size(264, 19);
			this.m_alPathTextBox.TabIndex = 1;
			this.m_alPathTextBox.Text = "";
			// 
			// m_alPathRefButton
			// 
			this.m_alPathRefButton.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.m_alPathRefButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_alPathRefButton.Location = new System.Drawing.Point(280, 32);
			this.m_alPathRefButton.Name = "m_alPathRefButton";
			this.m_alPathRefButton.Size = new System.Drawing.Size(48, 24);
			this.m_alPathRefButton.TabIndex = 2;
			this.m_alPathRefButton.Text = "参照...";
			this.m_alPathRefButton.Click += new System.EventHandler(this.m_alPathRefButton_Click);
			// 
			// m_b2PathLabel
			// 
			this.m_b2PathLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
			this.m_b2PathLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_b2PathLabel.Location = new System.Drawing.Point(8, 64);
			this.m_b2PathLabel.Name = "m_b2PathLabel";
			this.m_b2PathLabel.Size = new System.Drawing.Size(264, 16);
			this.m_b2PathLabel.TabIndex = 3;
			this.m_b2PathLabel.Text = "Becky!2のデータフォルダ";
			// 
			// m_b2PathTextBox
			// 
			this.m_b2PathTextBox.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
			this.m_b2PathTextBox.Location = new System.Drawing.Point(8, 82);
			this.m_b2PathTextBox.Name = "m_b2PathTextBox";
			this.m_b2PathTextBox.Size = new System.Drawing.Size(264, 19);
			this.m_b2PathTextBox.TabIndex = 4;
			this.m_b2PathTextBox.Text = "";
			// 
			// m_b2PathRefButton
			// 
			this.m_b2PathRefButton.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.m_b2PathRefButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_b2PathRefButton.Location = new System.Drawing.Point(280, 80);
			this.m_b2PathRefButton.Name = "m_b2PathRefButton";
			this.m_b2PathRefButton.Size = new System.Drawing.Size(48, 23);
			this.m_b2PathRefButton.TabIndex = 5;
			this.m_b2PathRefButton.Text = "参照...";
			this.m_b2PathRefButton.Click += new System.EventHandler(this.m_b2PathRefButton_Click);
			// 
			// m_closeButton
			// 
			this.m_closeButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.m_closeButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_closeButton.Location = new System.Drawing.Point(256, 200);
			this.m_closeButton.Name = "m_closeButton";
			this.m_closeButton.Size = new System.Drawing.Size(72, 32);
			this.m_closeButton.TabIndex = 9;
			this.m_closeButton.Text = "閉じる";
			this.m_closeButton.Click += new System.EventHandler(this.m_closeButton_Click);
			// 
			// m_execButton
			// 
			this.m_execButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.m_execButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_execButton.Location = new System.Drawing.Point(176, 200);
			this.m_execButton.Name = "m_execButton";
			this.m_execButton.Size = new System.Drawing.Size(72, 32);
			this.m_execButton.TabIndex = 8;
			this.m_execButton.Text = "実行";
			this.m_execButton.Click += new System.EventHandler(this.m_execButton_Click);
			// 
			// m_progressLabel
			// 
			this.m_progressLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
			this.m_progressLabel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.m_progressLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_progressLabel.Location = new System.Drawing.Point(8, 168);
			this.m_progressLabel.Name = "m_progressLabel";
			this.m_progressLabel.Size = new System.Drawing.Size(320, 24);
			this.m_progressLabel.TabIndex = 7;
			// 
			// m_alFolderBrowserDialog
			// 
			this.m_alFolderBrowserDialog.Description = "AL-Main32のMailBoxフォルダを指定してください";
			this.m_alFolderBrowserDialog.ShowNewFolderButton = false;
			// 
			// m_b2FolderBrowserDialog
			// 
			this.m_b2FolderBrowserDialog.Description = "Becky!2のデータフォルダを指定してください";
			this.m_b2FolderBrowserDialog.ShowNewFolderButton = false;
			// 
			// m_statusBar
			// 
			this.m_statusBar.Location = new System.Drawing.Point(0, 221);
			this.m_statusBar.Name = "m_statusBar";
			this.m_statusBar.Size = new System.Drawing.Size(336, 24);
			this.m_statusBar.TabIndex = 10;
			// 
			// m_messageConvertCheckBox
			// 
			this.m_messageConvertCheckBox.Checked = true;
			this.m_messageConvertCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.m_messageConvertCheckBox.Location = new System.Drawing.Point(96, 16);
			this.m_messageConvertCheckBox.Name = "m_messageConvertCheckBox";
			this.m_messageConvertCheckBox.Size = new System.Drawing.Size(72, 16);
			this.m_messageConvertCheckBox.TabIndex = 1;
			this.m_messageConvertCheckBox.Text = "メッセージ";
			// 
			// m_addressConvertCheckBox
			// 
			this.m_addressConvertCheckBox.Checked = true;
			this.m_addressConvertCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.m_addressConvertCheckBox.Location = new System.Drawing.Point(176, 16);
			this.m_addressConvertCheckBox.Name = "m_addressConvertCheckBox";
			this.m_addressConvertCheckBox.Size = new System.Drawing.Size(80, 16);
			this.m_addressConvertCheckBox.TabIndex = 2;
			this.m_addressConvertCheckBox.Text = "アドレス帳";
			// 
			// m_configConvertCheckBox
			// 
			this.m_configConvertCheckBox.Checked = true;
			this.m_configConvertCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.m_configConvertCheckBox.Location = new System.Drawing.Point(8, 16);
			this.m_configConvertCheckBox.Name = "m_configConvertCheckBox";
			this.m_configConvertCheckBox.Size = new System.Drawing.Size(80, 16);
			this.m_configConvertCheckBox.TabIndex = 0;
			this.m_configConvertCheckBox.Text = "設定各種";
			// 
			// m_settingGroupBox
			// 
			this.m_settingGroupBox.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
			this.m_settingGroupBox.Controls.AddRange(new System.Windows.Forms.Control[] {
																							this.m_messageConvertCheckBox,
																							this.m_configConvertCheckBox,
																							this.m_addressConvertCheckBox});
			this.m_settingGroupBox.Location = new System.Drawing.Point(8, 112);
			this.m_settingGroupBox.Name = "m_settingGroupBox";
			this.m_settingGroupBox.Size = new System.Drawing.Size(320, 40);
			this.m_settingGroupBox.TabIndex = 6;
			this.m_settingGroupBox.TabStop = false;
			this.m_settingGroupBox.Text = "変換項目";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(336, 245);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.m_settingGroupBox,
																		  this.m_execButton,
																		  this.m_closeButton,
																		  this.m_progressLabel,
																		  this.m_b2PathRefButton,
																		  this.m_b2PathTextBox,
																		  this.m_alPathTextBox,
																		  this.m_b2PathLabel,
																		  this.m_alPathRefButton,
																		  this.m_alPathLabel,
																		  this.m_statusBar});
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(1024, 272);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(288, 272);
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "AL-Mail32→Becky!2 メール変換";
			this.m_settingGroupBox.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			// STAThread on Main keeps the thread single-apartment, which the folder browser
			// dialogs need.
			Application.Run(new MainForm());
		}

		/// <summary>
		/// Only a confirmed choice replaces the text box; cancel keeps the typed path. Setting
		/// SelectionStart to Int32.MaxValue puts the caret at the end so the tail of a long path is
		/// visible.
		/// </summary>
		private void m_alPathRefButton_Click(object sender, System.EventArgs e)
		{
			DialogResult result = this.m_alFolderBrowserDialog.ShowDialog();
			if(result == DialogResult.Cancel)
				return;
			this.m_alPathTextBox.Text = this.m_alFolderBrowserDialog.SelectedPath;
			this.m_alPathTextBox.SelectionStart = System.Int32.MaxValue;
			this.m_alPathTextBox.Focus();
		}

		private void m_b2PathRefButton_Click(object sender, System.EventArgs e)
		{
			DialogResult result = this.m_b2FolderBrowserDialog.ShowDialog();
			if(result == DialogResult.Cancel)
				return;
			this.m_b2PathTextBox.Text = this.m_b2FolderBrowserDialog.SelectedPath;
			this.m_b2PathTextBox.SelectionStart = System.Int32.MaxValue;
			this.m_b2PathTextBox.Focus();
		}
		
		/// <summary>
		/// Paints the text straight onto the label's surface instead of setting Text, so the next
		/// repaint of the label erases it. Refresh first clears the previous drawing, EllipsisPath
		/// shortens long paths in the middle, and DoEvents lets the window repaint while the
		/// conversion keeps the UI thread busy.
		/// </summary>
		private void SetProgressLabel(string message)
		{
			// コントロールを更新しておく
			this.m_progressLabel.Refresh();
			// 描画
			StringFormat stringFormat = new StringFormat();
			stringFormat.Alignment = StringAlignment.Near;
			stringFormat.LineAlignment = StringAlignment.Center;
			stringFormat.Trimming = StringTrimming.EllipsisPath;
			stringFormat.FormatFlags = StringFormatFlags.NoWrap;
			using(Graphics g = this.m_progressLabel.CreateGraphics())
			{
				g.DrawString(message, this.m_progressLabel.Font, Brushes.Black, this.m_progressLabel.ClientRectangle, stringFormat);
			}
			Application.DoEvents();
		}

		private void m_closeButton_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void m_execButton_Click(object sender, System.EventArgs e)
		{
			// Appending a backslash and taking the directory name yields the folder itself, so
			// "C:\Mail" stays "C:\Mail".
			string alFolder = Path.GetDirectoryName(this.m_alPathTextBox.Text+"\\");
			string b2Folder = Path.GetDirectoryName(this.m_b2PathTextBox.Text+"\\");
			if(!Directory.Exists(alFolder))
			{
				MessageBox.Show("AL-Main32のMailBoxフォルダがみつかりません", "実行できません", MessageBoxButtons.OK, MessageBoxIcon.Error);
				this.m_alPathTextBox.Focus();
				return;
			}
			if(!Directory.Exists(b2Folder))
			{
				MessageBox.Show("Becky!2のデータフォルダがみつかりません", "実行できません", MessageBoxButtons.OK, MessageBoxIcon.Error);
				this.m_b2PathTextBox.Focus();
				return;
			}
			
			DialogResult confirm = MessageBox.Show("変換を開始してもよろしいですか?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
			if(confirm != DialogResult.Yes)
				return;
			
			// 何もでき無いようにしておく
			foreach(Control ctrl in this.Controls)
			{
				// Each control's current Enabled state is parked in Tag so the finally block can
				// restore exactly what was enabled before. The progress label stays enabled so its
				// drawn text shows normally.
				ctrl.Tag = ctrl.Enabled;
				if(ctrl != this.m_progressLabel)
					ctrl.Enabled = false;
			}
			this.Cursor = Cursors.WaitCursor;
			try
			{
				this.ExecuteAlmailToBecky(alFolder, b2Folder);
			}
			catch(Exception ex)
			{
				MessageBox.Show("実行中にエラーが発生しました。\r\n"+ex.Message, "実行失敗", MessageBoxButtons.OK, MessageBoxIcon.Error);
				// finally still restores the controls; the summary below is for a finished run only
				return;
			}
			finally
			{
				// コントロールを戻す
				foreach(Control ctrl in this.Controls)
				{
					ctrl.Enabled = (bool)ctrl.Tag;
				}
				this.Cursor = Cursors.Default;
				// ラベルも消す
				this.SetProgressLabel("");
			}
			{
				// The summary lists only the counts of parts whose checkbox is ticked.
				string message = "変換を完了しました。";
				if(this.m_messageConvertCheckBox.Checked)
				{
					message += string.Format("\r\n{0}通のメッセージを変換しました。", this.m_messages);
				}
				if(this.m_addressConvertCheckBox.Checked)
				{
					message += string.Format("\r\n{0}件のアドレスを変換しました。", this.m_addresses);
				}
				MessageBox.Show(message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}
		
		/// <summary>
		/// Order matters: both marker files are checked before anything is written, each Account*
		/// folder becomes a hex-named ".mb" folder with its ini and mail folders, then the
		/// top-level folder list is written once all account folders exist, and the address book
		/// comes last. Any exception stops the run at that point, leaving the folders already
		/// written in place.
		/// </summary>
		private void ExecuteAlmailToBecky(string alFolder, string b2Folder)
		{
			// 件数リセットしておく
			this.m_messages = 0;
			this.m_addresses = 0;
			
			// Folderチェック
			if(!File.Exists(alFolder + "\\Mailbox.ini"))
				throw new ApplicationException(alFolder+"は\r\nAL-Mail32のMailBoxフォルダではありません");
			// Mailbox.ini and B2.ini mark the two folders as the right kinds; a missing one aborts
			// with a message shown by the run button handler.
			if(!File.Exists(b2Folder + "\\B2.ini"))
				throw new ApplicationException(b2Folder+"は\r\nBecky!2のデータフォルダではありません");

			// Accountフォルダ一覧取得
			string[] alAccountFolders = Directory.GetDirectories(alFolder, "Account*");
			if(alAccountFolders == null || alAccountFolders.Length < 1)
				throw new ApplicationException(alFolder+"にアカウントが見つかりません");

			for(int i = 0; i < alAccountFolders.Length; i++)
			{
				string alAccountFolder = alAccountFolders[i];
				// B2 Folder を作成
				string b2AccountFolder = b2Folder + "\\" + CreateB2FolderName(alAccountFolder, ".mb");
				
				SetProgressLabel(alAccountFolder);
	
				// Account フォルダを作っておく
				Directory.CreateDirectory(b2AccountFolder);
				
				this.ConvertAccountIniFile(alAccountFolder, b2AccountFolder);
				this.ConvertAccountFolder(alAccountFolder, b2AccountFolder);
				
			}
			
			// アカウントフォルダリストを作成
			this.CreateB2FolderList(b2Folder);
			
			// アドレス帳を移行
			this.ConvertAddressFile(alFolder, b2Folder);
			
		}
		
		// アカウント設定移行
		private void ConvertAccountIniFile(string alFolder, string b2Folder)
		{
			// The AL-Mail Account.ini maps onto the Becky Mailbox.ini inside the new account
			// folder.
			string alAccountIniFile = alFolder+"\\Account.ini";
			string b2AccountIniFile = b2Folder+"\\Mailbox.ini";
			SetProgressLabel(alAccountIniFile);
			
			// 無条件
			{
				// BoxID is always written, even when settings are not converted, as the account
				// folder name plus a backslash, for example "000003e8.mb\".
				string boxID = Path.GetFileName(b2Folder) + "\\";
				IniFile.WritePrivateProfileString("General", "BoxID", boxID, b2AccountIniFile);
			}
			
			// 設定を移行しない場合はここまで
			if(!this.m_configConvertCheckBox.Checked) return;

			{
				// Each AL-Mail Property key maps to one Becky Account key; missing keys fall back
				// to "新規アカウント" for the name, "0" for LeaveServer and an empty string otherwise.
				string accountName = IniFile.GetPrivateProfileString("Property", "Title", "新規アカウント", alAccountIniFile);
				IniFile.WritePrivateProfileString("Account", "Name", accountName, b2AccountIniFile);

				string username = IniFile.GetPrivateProfileString("Property", "Account", "", alAccountIniFile);
				IniFile.WritePrivateProfileString("Account", "UserID", username, b2AccountIniFile);

				string mailAddress = IniFile.GetPrivateProfileString("Property", "MailAddress", "", alAccountIniFile);
				IniFile.WritePrivateProfileString("Account", "MailAddress", mailAddress, b2AccountIniFile);

				string fullName = IniFile.GetPrivateProfileString("Property", "FullName", "", alAccountIniFile);
				IniFile.WritePrivateProfileString("Account", "YourName", fullName, b2AccountIniFile);

				string pop3Server = IniFile.GetPrivateProfileString("Property", "POP3Server", "", alAccountIniFile);
				IniFile.WritePrivateProfileString("Account", "MailServer", pop3Server, b2AccountIniFile);

				string smtpServer = IniFile.GetPrivateProfileString("Property", "SMTPServer", "", alAccountIniFile);
				IniFile.WritePrivateProfileString("Account", "SMTPServer", smtpServer, b2AccountIniFile);
				
				string notDelete = IniFile.GetPrivateProfileString("Property", "NotDelete", "0", alAccountIniFile);
				IniFile.WritePrivateProfileString("Account", "LeaveServer", notDelete, b2AccountIniFile);
			}
			
			// Signature
			{
				// Without a Signature file the method returns here, after the account settings are
				// already written.
				string alSignatureFile = alFolder+"\\Signature";
				if(!File.Exists(alSignatureFile))
					return;
				SetProgressLabel(alSignatureFile);
				using(StreamReader sr = new StreamReader(alSignatureFile, System.Text.Encoding.GetEncoding("Shift_JIS")))
				{
					// The signature file holds blocks from "{Begin name}" to "{End}". Lines
					// outside any block are dropped, a Begin line inside an open block is copied
					// as text, and a block still open at end of file is closed as it stands.
					Regex beginToken = new Regex(@"^\{Begin (.+)\}$");
					Regex endToken = new Regex(@"^\{End\}$");
					int signatureCount = 0;
					StreamWriter sw = null;
					string line = "";
					while((line = sr.ReadLine()) != null)
					{
						Match beginMatch = beginToken.Match(line);
						Match endMatch = endToken.Match(line);
						if(beginMatch.Success && sw == null)
						{
							// The counter is padded to five digits ahead of the name. For example,
							// the third signature named "work" becomes "$$$00002work.txt". Characters
							// not allowed in a file name are swapped as in folder names.
							string b2SignatureFile = b2Folder+"\\"+this.AdjustFolderName("$$$"+signatureCount.ToString("00000")+beginMatch.Groups[1].Value)+".txt";
							sw = new StreamWriter(b2SignatureFile, false, System.Text.Encoding.GetEncoding("Shift_JIS"));
							continue;
						}
						if(endMatch.Success && sw != null)
						{
							sw.Close();
							sw = null;
							signatureCount++;
							continue;
						}
						if(sw != null)
							sw.WriteLine(line);
					}
					if(sw != null)
						sw.Close();
				}
			}

		}
		
		/// <summary>
		/// Builds the fixed Becky layout inside one account folder. The Inbox, Outbox and its three
		/// subfolders, Trash and the template folders are created even when message conversion is
		/// off; only the message copying and the User*.box folders depend on the checkbox.
		/// </summary>
		private void ConvertAccountFolder(string alFolder, string b2Folder)
		{
			string alInbox = alFolder + "\\Inbox.box";
			string b2Inbox = b2Folder + "\\!!!!Inbox";
			SetProgressLabel(alInbox);
			Directory.CreateDirectory(b2Inbox);
			if(this.m_messageConvertCheckBox.Checked)
			{
				// メッセージが変更 Folder 構成は最後に作成する
				this.ConvertMailFolder(alInbox, b2Inbox);
			}
			
			string alOutbox = alFolder + "\\Outbox.box";
			string b2Outbox = b2Folder + "\\!!!!Outbox";
			SetProgressLabel(alOutbox);
			Directory.CreateDirectory(b2Outbox);
			Directory.CreateDirectory(b2Outbox+ "\\!!!Draft");
			Directory.CreateDirectory(b2Outbox+ "\\!!!Sent");
			Directory.CreateDirectory(b2Outbox+ "\\!!!XReminder");
			if(this.m_messageConvertCheckBox.Checked)
			{
				// メッセージが変更 Folder 構成は最後に作成する
				this.ConvertMailFolder(alOutbox, b2Outbox);
			}
			
			// ごみ箱
			Directory.CreateDirectory(b2Folder + "\\!Trash");

			// User??? Folder
			if(this.m_messageConvertCheckBox.Checked)
			{
				// Top-level User*.box folders become named folders directly in the account folder,
				// beside the Inbox and Outbox.
				string[] alUserFolders = Directory.GetDirectories(alFolder, "User*.box");
				if(alUserFolders != null && alUserFolders.Length > 0)
				{
					for(int i = 0; i < alUserFolders.Length; i++)
					{
						string alUserFolder = alUserFolders[i];
						this.CreateAndConvertMailFolder(alUserFolder, b2Folder);
					}
				}
			}
			
			// テンプレート
			string b2Templates = b2Folder + "\\#Tml";
			// "#Tml" starts with "#", so CreateB2FolderList leaves it out of Folder.lst.
			Directory.CreateDirectory(b2Templates);
			Directory.CreateDirectory(b2Templates + "\\#Forward");
			Directory.CreateDirectory(b2Templates + "\\#Reply");
			
			// Folder一覧ファイル作成
			this.CreateB2FolderList(b2Folder);
		}

		// フォルダ変換
		private void CreateAndConvertMailFolder(string alFolder, string b2Folder)
		{
			// The folder's display name comes from its Entry.ini Title; without one, "User001.box"
			// becomes "User001". AdjustFolderName then makes it usable as a Windows folder name.
			string alEntryIni = alFolder + "\\Entry.ini";
			string folderName = IniFile.GetPrivateProfileString("Property", "Title", Path.GetFileNameWithoutExtension(alFolder), alEntryIni);
			b2Folder = b2Folder + "\\" + this.AdjustFolderName(folderName);
			Directory.CreateDirectory(b2Folder);
			this.ConvertMailFolder(alFolder, b2Folder);
		}
		
		// メールフォルダ変換
		private void ConvertMailFolder(string alFolder, string b2Folder)
		{
			// Recurses depth first: nested User*.box folders are created and converted before this
			// level's Folder.lst is written, so the list sees them, and this folder's messages are
			// converted last. The Inbox.box and Outbox.box are scanned for nested folders the same
			// way.
			SetProgressLabel(alFolder);
			// サブフォルダがあったら変換
			string[] subFolders = Directory.GetDirectories(alFolder, "User*.box");
			foreach(string subFolder in subFolders)
			{
				this.CreateAndConvertMailFolder(subFolder, b2Folder);
			}
			// フォルダ一覧作成
			this.CreateB2FolderList(b2Folder);
			// ついでにフォルダ内のメールを変換
			this.ConvertMessages(alFolder, b2Folder);
		}
		
		/// <summary>
		/// Each ".ALM" file becomes a ".bmf" file named from its creation time. Two files created
		/// in the same second get the same name, and since ConvertMessage appends, both land in one
		/// .bmf, each closed by its own "." line.
		/// </summary>
		private void ConvertMessages(string alFolder, string b2Folder)
		{
			string[] alMessageFiles = Directory.GetFiles(alFolder, "*.ALM");
			if(alMessageFiles == null || alMessageFiles.Length < 1)
				return;
			
			for(int i = 0; i < alMessageFiles.Length; i++)
			{
				string alMessageFile = alMessageFiles[i];
				string b2MessageFile = b2Folder + "\\" + this.CreateB2FileName(alMessageFile, ".bmf");
				
				// メッセージ本体変換
				this.ConvertMessage(alMessageFile, b2MessageFile);
			}
		}
		
		// メッセージ変換
		private void ConvertMessage(string alFile, string b2File)
		{
			// Copies a message line by line in Shift_JIS. A line starting with "." gets one more
			// "." in front, and a lone "." line ends the message, so a body line "." is written as
			// "..". A message with no empty line gets no status header.
			SetProgressLabel(alFile);
			
			// ヘッダブロックに1行追記する
			using(StreamReader sr = new StreamReader(alFile, Encoding.GetEncoding("Shift_JIS")))
			using(StreamWriter sw = new StreamWriter(b2File, true, Encoding.GetEncoding("Shift_JIS")))
			{
				string line = "";
				bool bHeaderEnd = false;
				bool bStatusOutput = false;
				while((line = sr.ReadLine()) != null)
				{
					// The first empty line ends the header. From that line on bHeaderEnd stays
					// true, so the status header is written exactly once, just before the blank
					// separator line.
					if(line.Length < 1)
						bHeaderEnd = true;
					if(bHeaderEnd && (!bStatusOutput))
					{
						// 何もステータス無しにしておく
						sw.WriteLine("X-Becky-Status: 000001");
					}
					if(line.StartsWith("."))
						sw.Write(".");
					sw.WriteLine(line);
					if(bHeaderEnd)
						bStatusOutput = true;
				}
				// 今回追加した . を書いておく
				sw.WriteLine(".");
			}
			// カウント UP
			this.m_messages++;
		}
		
		// アドレス帳変換
		private void ConvertAddressFile(string alFolder, string b2Folder)
		{
			// Runs only when the address checkbox is ticked and the AL-Mail Address file exists.
			// Entries go under AddrBook\@AL-Mail, with one subfolder per group.
			string alAddressFile = alFolder+"\\Address";
			string b2AddressFolder = b2Folder+"\\AddrBook";
			if(!this.m_addressConvertCheckBox.Checked || !File.Exists(alAddressFile))
				return;
			
			SetProgressLabel(alAddressFile);
			
			Directory.CreateDirectory(b2AddressFolder);
			b2AddressFolder += "\\@AL-Mail";
			Directory.CreateDirectory(b2AddressFolder);

			using(StreamReader sr = new StreamReader(alAddressFile, Encoding.GetEncoding("Shift_JIS")))
			{
				this.ConvertAddresses(alAddressFile, sr, b2AddressFolder);
			}
		}
		
		// アドレス変換
		private void ConvertAddresses(string alFile, StreamReader alReader, string b2Folder)
		{
			// 頭大文字小文字を無視
			Regex beginToken = new Regex(@"^[ \t]*group[ \t]+(.+)$", RegexOptions.IgnoreCase);
			Regex endToken = new Regex(@"^[ \t]*end group$", RegexOptions.IgnoreCase);
			Regex belongToken = new Regex(@"^[ \t]*([^:]+):[ \t]*(.+)$");
			
			// B2 User へ直接吐く
			string b2AddressFile = b2Folder+"\\"+this.CreateB2FileName(alFile, ".bab");
			// Deleting first makes each folder's file start empty on every run, because
			// ConvertAddress only appends. The name is derived from the Address file's creation
			// time, so every group folder uses the same file name.
			File.Delete(b2AddressFile);

			string line = "";
			while((line = alReader.ReadLine()) != null)
			{
				Match beginMatch = beginToken.Match(line);
				Match endMatch = endToken.Match(line);
				Match belongMatch = belongToken.Match(line);
				if(beginMatch.Success)
				{
					string group = beginMatch.Groups[1].Value;
					string b2AddressFolder = b2Folder + "\\" + this.AdjustFolderName(group);
					Directory.CreateDirectory(b2AddressFolder);
					ConvertAddresses(alFile, alReader, b2AddressFolder);
				}
				else if(endMatch.Success)
				{
					return;
				}
				else if(belongMatch.Success)
				{
					string name = belongMatch.Groups[1].Value;
					string email = belongMatch.Groups[2].Value;
					this.ConvertAddress(name, email, b2AddressFile);
				}
			}
		}

		// 指定されたグループに アドレスを作成
		private void ConvertAddress(string alName, string alEmail, string b2File)
		{
			// Writes one vCard per entry, reopening the file in append mode each time.
			// Comma-separated addresses become separate EMAIL lines, so "a@x, b@y" gives
			// "EMAIL:a@x" and "EMAIL:b@y".
			using(StreamWriter sw = new StreamWriter(b2File, true, Encoding.GetEncoding("Shift_JIS")))
			{
				sw.WriteLine("BEGIN:VCARD");
				sw.WriteLine(string.Format("FN:{0}", alName));
				{
					string[] emails = alEmail.Split(',');
					if(emails != null && emails.Length > 0)
					{
						foreach(string a in emails)
						{
							sw.WriteLine(string.Format("EMAIL:{0}", a.Trim()));
						}
					}
				}
				sw.WriteLine("END:VCARD");
				// カウントアップ
				this.m_addresses++;
			}
		}

		// B2 Folder名作成
		private string CreateB2FolderName(string alFolder, string extension)
		{
			// The name is the whole seconds between 1970-01-01 09:00 and the folder's local
			// creation time, as eight lowercase hex digits; 1000 seconds gives "000003e8.mb".
			DirectoryInfo alInfo = new DirectoryInfo(alFolder);
			TimeSpan elapsed = alInfo.CreationTime - new DateTime(1970, 1, 1, 9, 0, 0);
			return ((uint)elapsed.TotalSeconds).ToString("x8")+extension;
		}
		
		// B2 File名作成
		private string CreateB2FileName(string alFile, string extension)
		{
			// Same naming as CreateB2FolderName, based on a file's creation time; 4096 seconds
			// with ".bmf" gives "00001000.bmf".
			FileInfo alInfo = new FileInfo(alFile);
			TimeSpan elapsed = alInfo.CreationTime - new DateTime(1970, 1, 1, 9, 0, 0);
			return ((uint)elapsed.TotalSeconds).ToString("x8")+extension;
		}

		// B2フォルダ名: 調整
		private string AdjustFolderName(string name)
		{
			// Characters Windows forbids in names are swapped for their full-width forms. A
			// leading "!", "#" or "." is also swapped, and then every occurrence of that character
			// in the name is replaced, not only the first; "#a#b" becomes "＃a＃b". Without this a
			// leading "#" would make CreateB2FolderList omit the folder.
			string folderName = name;
			if(folderName.IndexOf(@"\") >= 0)
				folderName = folderName.Replace(@"\", "￥");
			if(folderName.IndexOf(":") >= 0)
				folderName = folderName.Replace(":", "：");
			if(folderName.IndexOf("*") >= 0)
				folderName = folderName.Replace("*", "＊");
			if(folderName.IndexOf("?") >= 0)
				folderName = folderName.Replace("?", "？");
			if(folderName.IndexOf("/") >= 0)
				folderName = folderName.Replace("/", "／");
			if(folderName.IndexOf("|") >= 0)
				folderName = folderName.Replace("|", "｜");
			if(folderName.StartsWith("!"))
				folderName = folderName.Replace("!", "！");
			if(folderName.StartsWith("#"))
				folderName = folderName.Replace("#", "＃");
			if(folderName.StartsWith("."))
				folderName = folderName.Replace(".", "．");
			return folderName;
		}
		
		// フォルダリスト作成
		private void CreateB2FolderList(string b2Folder)
		{
			// #から始まらないフォルダを数える
			int folderCount = 0;
			// Only subfolders not starting with "#" count; with none, no Folder.lst is written or
			// touched.
			string[] dirs = Directory.GetDirectories(b2Folder, "*");
			for(int i = 0; i < dirs.Length; i++)
			{
				string dirName = Path.GetFileName(dirs[i]);
				if(!dirName.StartsWith("#"))
					folderCount++;
			}
			if(folderCount < 1)
				return;

			// Folder.lst作成
			string folderListFile = b2Folder + "\\Folder.lst";
			// The list file is opened in append mode, so the folders it already lists keep their
			// order, and only names it doesn't hold yet are added.
			string[] listed = File.Exists(folderListFile) ? File.ReadAllLines(folderListFile, Encoding.GetEncoding("Shift_JIS")) : new string[0];
			// This is called for the same folder more than once, per account and again at the top
			// level, so skipping names already listed keeps reruns from adding duplicates.
			using(StreamWriter sw = new StreamWriter(folderListFile, true, Encoding.GetEncoding("Shift_JIS")))
			{
				for(int i = 0; i < dirs.Length; i++)
				{
					string dirName = Path.GetFileName(dirs[i]);
					if(!dirName.StartsWith("#") && Array.IndexOf(listed, dirName) < 0)
						sw.WriteLine(dirName);
				}
			}
		}
	}
}
