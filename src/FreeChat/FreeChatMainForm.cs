/*
 * Main chat window: on load it fills the member list from the base form, reads the listener
 * settings and starts a FreeChatListener whose incoming messages reach ShowMessage. Outgoing text
 * is sent by a worker thread (Send → SendProc), which reads the controls through Invoke, packs a
 * FreeChatMessage and reports through the SendFinished or SendFailed callbacks. Every callback
 * that can arrive off the UI thread re-enters itself through Invoke before it touches a control.
 * When auto-save is on, each shown line is also passed to RecordMessage. Minimizing hides the
 * window in the tray, and an incoming text message restores it.
 */
using System;
using System.Threading;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Net;
using FreeChatSocket;
using System.Diagnostics;
namespace FreeChat
{
	/// <summary>
	/// Summary description for FreeChatMainForm.
	/// </summary>
	public class FreeChatMainForm : FreeChatBaseForm
	{
		/// <summary>
		/// Created in FreeChatMainForm_Load, not in the constructor; Dispose calls Destroy on it.
		/// </summary>
		private FreeChatListener Listener;
		/// <summary>
		/// Static, so every instance of this form shares both flags. IsAutoSave is set by the
		/// AutoSave menu items, and IsMemberListShowed keeps only one member list window open at a
		/// time.
		/// </summary>
		private static bool IsAutoSave=false,IsMemberListShowed=false;
		private ComboBox comboBoxMemberList;
		private TextBox TxtTargetMember;
		private RichTextBox RtxtMessageInfo;
		private RichTextBox RtxtSend;
		private Button BtSend;
		private Button buttonExit;
		private System.Windows.Forms.MainMenu mainMenuFreeChat;
		private System.Windows.Forms.MenuItem menuItemAtSOFF;
		private System.Windows.Forms.MenuItem menuItemAtSON;
		private System.Windows.Forms.MenuItem menuItemRecord;
		private System.Windows.Forms.MenuItem menuItemAtS;
		private System.Windows.Forms.MenuItem menuItemSetting;
		private System.Windows.Forms.MenuItem menuItemClear;
		private System.Windows.Forms.NotifyIcon notifyIconFreeChat;
		private System.Windows.Forms.MenuItem menuItemMemberList;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialogRecord;
		private System.Windows.Forms.MenuItem menuItemRecordPath;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public FreeChatMainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The listener is destroyed before the designer components are released.
			if( disposing )
			{
				Listener.Destroy();
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FreeChatMainForm));
			this.comboBoxMemberList = new System.Windows.Forms.ComboBox();
			this.TxtTargetMember = new System.Windows.Forms.TextBox();
			this.RtxtMessageInfo = new System.Windows.Forms.RichTextBox();
			this.RtxtSend = new System.Windows.Forms.RichTextBox();
			this.BtSend = new System.Windows.Forms.Button();
			this.buttonExit = new System.Windows.Forms.Button();
			this.mainMenuFreeChat = new System.Windows.Forms.MainMenu();
			this.menuItemRecord = new System.Windows.Forms.MenuItem();
			this.menuItemAtS = new System.Windows.Forms.MenuItem();
			this.menuItemAtSON = new System.Windows.Forms.MenuItem();
			this.menuItemAtSOFF = new System.Windows.Forms.MenuItem();
			this.menuItemSetting = new System.Windows.Forms.MenuItem();
			this.menuItemClear = new System.Windows.Forms.MenuItem();
			this.menuItemRecordPath = new System.Windows.Forms.MenuItem();
			this.menuItemMemberList = new System.Windows.Forms.MenuItem();
			this.notifyIconFreeChat = new System.Windows.Forms.NotifyIcon(this.components);
			this.folderBrowserDialogRecord = new System.Windows.Forms.FolderBrowserDialog();
			this.SuspendLayout();
			// 
			// comboBoxMemberList
			// 
			this.comboBoxMemberList.BackColor = System.Drawing.Color.Navy;
			this.comboBoxMemberList.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.comboBoxMemberList.Location = new System.Drawing.Point(130, 8);
			this.comboBoxMemberList.Name = "comboBoxMemberList";
			this.comboBoxMemberList.Size = new System.Drawing.Size(150, 20);
			this.comboBoxMemberList.TabIndex = 0;
			this.comboBoxMemberList.Text = "Members";
			this.comboBoxMemberList.SelectedIndexChanged += new System.EventHandler(this.comboBoxMemberList_SelectedIndexChanged);
			// 
			// TxtTargetMember
			// 
			this.TxtTargetMember.BackColor = System.Drawing.Color.Navy;
			this.TxtTargetMember.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.TxtTargetMember.Location = new System.Drawing.Point(8, 8);
			this.TxtTargetMember.Name = "TxtTargetMember";
			this.TxtTargetMember.Size = new System.Drawing.Size(120, 21);
			this.TxtTargetMember.TabIndex = 1;
			this.TxtTargetMember.Text = "";
			// 
			// RtxtMessageInfo
			// 
			this.RtxtMessageInfo.AutoWordSelection = true;
			this.RtxtMessageInfo.BackColor = System.Drawing.SystemColors.Info;
			this.RtxtMessageInfo.ForeColor = System.Drawing.SystemColors.WindowText;
			this.RtxtMessageInfo.Location = new System.Drawing.Point(8, 32);
			this.RtxtMessageInfo.Name = "RtxtMessageInfo";
			this.RtxtMessageInfo.ReadOnly = true;
			this.RtxtMessageInfo.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.ForcedVertical;
			this.RtxtMessageInfo.Size = new System.Drawing.Size(272, 112);
			this.RtxtMessageInfo.TabIndex = 2;
			this.RtxtMessageInfo.Text = "";
			this.RtxtMessageInfo.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.RtxtMessageInfo_LinkClicked);
			// 
			// RtxtSend
			// 
			this.RtxtSend.AllowDrop = true;
			this.RtxtSend.Location = new System.Drawing.Point(8, 144);
			this.RtxtSend.Name = "RtxtSend";
			this.RtxtSend.Size = new System.Drawing.Size(272, 72);
			this.RtxtSend.TabIndex = 3;
			this.RtxtSend.Text = "";
			this.RtxtSend.KeyDown += new System.Windows.Forms.KeyEventHandler(this.RtxtSend_KeyDown);
			this.RtxtSend.DragDrop += new System.Windows.Forms.DragEventHandler(this.RtxtSend_DragDrop);
			this.RtxtSend.DragEnter += new System.Windows.Forms.DragEventHandler(this.RtxtSend_DragEnter);
			// 
			// BtSend
			// 
			this.BtSend.Location = new System.Drawing.Point(8, 224);
			this.BtSend.Name = "BtSend";
			this.BtSend.Size = new System.Drawing.Size(50, 22);
			this.BtSend.TabIndex = 4;
			this.BtSend.Text = "Send";
			this.BtSend.Click += new System.EventHandler(this.BtSend_Click);
			// 
			// buttonExit
			// 
			this.buttonExit.Location = new System.Drawing.Point(64, 224);
			this.buttonExit.Name = "buttonExit";
			this.buttonExit.Size = new System.Drawing.Size(50, 22);
			this.buttonExit.TabIndex = 5;
			this.buttonExit.Text = "Exit";
			this.buttonExit.Click += new System.EventHandler(this.buttonExit_Click);
			// 
			// mainMenuFreeChat
			// 
			this.mainMenuFreeChat.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							  this.menuItemRecord,
																							  this.menuItemSetting});
			// 
			// menuItemRecord
			// 
			this.menuItemRecord.Index = 0;
			this.menuItemRecord.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							this.menuItemAtS});
			this.menuItemRecord.Text = "Record";
			// 
			// menuItemAtS
			// 
			this.menuItemAtS.Index = 0;
			this.menuItemAtS.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						this.menuItemAtSON,
																						this.menuItemAtSOFF});
			this.menuItemAtS.Text = "AutoSave";
			// 
			// menuItemAtSON
			// 
			this.menuItemAtSON.Index = 0;
			this.menuItemAtSON.Text = "ON";
			this.menuItemAtSON.Click += new System.EventHandler(this.menuItemAtSON_Click);
			// 
			// menuItemAtSOFF
			// 
			this.menuItemAtSOFF.Checked = true;
			this.menuItemAtSOFF.Index = 1;
			this.menuItemAtSOFF.Text = "OFF";
			this.menuItemAtSOFF.Click += new System.EventHandler(this.menuItemAtSOFF_Click);
			// 
			// menuItemSetting
			// 
			this.menuItemSetting.Index = 1;
			this.menuItemSetting.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							this.menuItemClear,
																							this.menuItemRecordPath,
																							this.menuItemMemberList});
			this.menuItemSetting.Text = "Setting";
			// 
			// menuItemClear
			// 
			this.menuItemClear.Index = 0;
			this.menuItemClear.Text = "Clear";
			this.menuItemClear.Click += new System.EventHandler(this.menuItemClear_Click);
			// 
			// menuItemRecordPath
			// 
			this.menuItemRecordPath.Index = 1;
			this.menuItemRecordPath.Text = "RecordPath";
			this.menuItemRecordPath.Click += new System.EventHandler(this.menuItemRecordPath_Click);
			// 
			// menuItemMemberList
			// 
			this.menuItemMemberList.Index = 2;
			this.menuItemMemberList.Text = "MemberList";
			this.menuItemMemberList.Click += new System.EventHandler(this.menuItemMemberList_Click);
			// 
			// notifyIconFreeChat
			// 
			this.notifyIconFreeChat.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIconFreeChat.Icon")));
			this.notifyIconFreeChat.Text = "FreeChat";
			this.notifyIconFreeChat.Visible = true;
			this.notifyIconFreeChat.DoubleClick += new System.EventHandler(this.notifyIconFreeChat_DoubleClick);
			// 
			// FreeChatMainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.ClientSize = new System.Drawing.Size(287, 265);
			this.Controls.Add(this.buttonExit);
			this.Controls.Add(this.BtSend);
			this.Controls.Add(this.RtxtSend);
			this.Controls.Add(this.RtxtMessageInfo);
			this.Controls.Add(this.TxtTargetMember);
			this.Controls.Add(this.comboBoxMemberList);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenuFreeChat;
			this.Name = "FreeChatMainForm";
			this.Text = "FreeChatMainForm";
			this.SizeChanged += new System.EventHandler(this.FreeChatMainForm_SizeChanged);
			this.Load += new System.EventHandler(this.FreeChatMainForm_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{			
			FreeChatMainForm fcMainForm=new FreeChatMainForm();
			Application.Run(fcMainForm);
		}
		/// <summary>
		/// bind the Member Table to ComboBox
		/// </summary>
		private void BindMemberList()
		{
			// With DataSource set, the combo box shows each member's MemberName and gives back its
			// Address as SelectedValue.
			comboBoxMemberList.DataSource			=dtMemberList;
			comboBoxMemberList.DisplayMember		="MemberName";	
			comboBoxMemberList.ValueMember			="Address";	
		}
		/// <summary>
		/// while FreeChatMainForm loading,the events as follows
		/// </summary>
		private void FreeChatMainForm_Load(object sender, System.EventArgs e)
		{
			// Members are loaded before binding so the combo box sees the filled table, and the
			// config is loaded before any of the listener settings are read.
			LoadMember();
			BindMemberList();
			LoadConfig();
			Listener=new FreeChatListener();
			Listener.BackLog=Convert.ToInt32(LoadConfigByName(ConfigIndex.BackLog));
			Listener.Port	=Convert.ToInt32(LoadConfigByName(ConfigIndex.ListenerPort));
			Listener.LoopMaxSize=Convert.ToInt32(LoadConfigByName(ConfigIndex.LoopMaxSize));
			// The handler is attached before Run so that no received message is missed.
			Listener.GetMessage+=new FreeChatListener.MessageProc(ShowMessage);
			Listener.Run();
		}
		/// <summary>
		/// while comboBoxMemberList Index Changed,the events as follows
		/// </summary>
		private void comboBoxMemberList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// While binding is still being set up, SelectedValue can be the row object itself,
			// whose ToString is its type name; that case is skipped so only a real address reaches
			// the target box.
			if(comboBoxMemberList.SelectedValue.ToString()!="System.Data.DataRowView")
				TxtTargetMember.Text = comboBoxMemberList.SelectedValue.ToString();
		}
		/// <summary>
		/// while FreeChatMainForm recv Message,the events as follows
		/// </summary>
		private void ShowMessage(FreeChatMessage Msg)
		{
			// Messages can arrive on the listener's thread, so the call is sent again through
			// Invoke and runs on the UI thread.
			if(InvokeRequired)
			{
				Invoke(new FreeChatListener.MessageProc(ShowMessage), new object[]{Msg});
				return;
			}
			switch(Msg.Type)
			{
				// Connection probes, such as those sent by the member list window, are accepted
				// and shown nowhere.
				case (int) FreeChatMessage.MessageType.ConnectionTester :
					break;
				case (int) FreeChatMessage.MessageType.TextMessage :
					// Called before RemoteName and Message are read.
					Msg.GetRealMessage();
					RtxtMessageInfo.AppendText(Msg.RemoteName);
					RtxtMessageInfo.AppendText(":");
					RtxtMessageInfo.AppendText ("\n");
					RtxtMessageInfo.AppendText(Msg.Message);
					RtxtMessageInfo.AppendText ("\n");
					if(IsAutoSave)
					{
						string strRecord =Msg.RemoteName+":\n"+Msg.Message+"\n";
						RecordMessage(strRecord);
					}	
					// Brings the window back from the tray so a new message is seen.
					Normal_Size();
					break;		
			}				
		}
		/// <summary>
		/// create a SendProc new thread send message to target
		/// </summary>
		private void Send()
		{
			// Sending runs on its own low-priority thread so the UI stays responsive while the
			// sender works.
			Thread thSend = new Thread(new ThreadStart(SendProc));
			thSend.Priority = ThreadPriority.Lowest;
			thSend.Start();
		}
		private delegate string TextProc(Control ctlText);
		private delegate DialogResult ShowProc(string strText);
		/// <summary>
		/// read the text of a control on the window's own thread
		/// </summary>
		private string GetText(Control ctlText)
		{
			return ctlText.Text;
		}
		/// <summary>
		/// send the message to target
		/// </summary>
		private void SendProc()
		{
			// Runs on the worker thread, so control text is read through Invoke on the UI thread.
			string strTarget = (string)Invoke(new TextProc(GetText), new object[]{TxtTargetMember});
			string strMessage = (string)Invoke(new TextProc(GetText), new object[]{RtxtSend});
			// An empty target is checked first, so with both fields empty only the address prompt
			// appears.
			if(strTarget=="")
				Invoke(new ShowProc(MessageBox.Show), new object[]{"Please Input or Select Target Address"});
			else if(strMessage=="")
				Invoke(new ShowProc(MessageBox.Show), new object[]{"Please Input Message"});
			else 
			{
				FreeChatMessage Msg = new FreeChatMessage();
				Msg.Message = strMessage;
				// The input box is cleared before the send, so the text is gone even when the send
				// fails; SendFailed shows it again from Msg.Message.
				Invoke(new MethodInvoker(RtxtSend.Clear));
				Msg.Pack((int) FreeChatMessage.MessageType.TextMessage,strTarget);
				FreeChatSender Sender =new FreeChatSender();
				// The target port is the same configured port this instance listens on.
				Sender.Port = Convert.ToInt32(LoadConfigByName(ConfigIndex.ListenerPort));
				Sender.SendOK+=new FreeChatSender.SendProc(SendFinished);
				Sender.SendError+=new FreeChatSender.SendProc(SendFailed);
				Sender.Send(Msg);
				Sender.Destroy();
			}
		}
		/// <summary>
		/// while send message failed
		/// show a reason in RtxtMessageInfo
		/// </summary>
		private void SendFailed(FreeChatMessage Msg)
		{
			// Marshals to the UI thread, the same way ShowMessage does.
			if(InvokeRequired)
			{
				Invoke(new FreeChatSender.SendProc(SendFailed), new object[]{Msg});
				return;
			}
			RtxtMessageInfo.AppendText("The Message:\n\"");
			RtxtMessageInfo.AppendText(Msg.Message);
			RtxtMessageInfo.AppendText("\"\nTo ");
			RtxtMessageInfo.AppendText(Msg.RemoteName);
			RtxtMessageInfo.AppendText(" \nSending Failed");
			RtxtMessageInfo.AppendText ("\n");
			if(IsAutoSave)
			{
				string strRecord = "The Message:\n\""+Msg.Message+"\"\nTo"+Msg.RemoteName+" \nSending Failed\n";
				RecordMessage(strRecord);
			}
		}
		/// <summary>
		/// while send message successfully
		/// show message in RtxtMessageInfo
		/// </summary>
		private void SendFinished(FreeChatMessage Msg)
		{
			if(InvokeRequired)
			{
				Invoke(new FreeChatSender.SendProc(SendFinished), new object[]{Msg});
				return;
			}
			// Own messages are labelled with the local host name, where received ones use the
			// sender's RemoteName.
			RtxtMessageInfo.AppendText(Dns.GetHostName());
			RtxtMessageInfo.AppendText(":");
			RtxtMessageInfo.AppendText ("\n");
			RtxtMessageInfo.AppendText(Msg.Message);
			RtxtMessageInfo.AppendText ("\n");
			if(IsAutoSave)
			{
				string strRecord = Dns.GetHostName()+":\n"+Msg.Message+"\n";
				RecordMessage(strRecord);	
			}
		}
		private void BtSend_Click(object sender, System.EventArgs e)
		{
			Send();
		}
		private void buttonExit_Click(object sender, System.EventArgs e)
		{
			// Disposing the main form also destroys the listener.
			Dispose();
		}

		private void menuItemAtSON_Click(object sender, System.EventArgs e)
		{
			menuItemAtSON.Checked  = true;
			menuItemAtSOFF.Checked = false;
			IsAutoSave = true;
			RtxtMessageInfo.AppendText("Begin to Record...\n");
			RtxtMessageInfo.AppendText("---------------------------------------\n");
		}

		private void menuItemAtSOFF_Click(object sender, System.EventArgs e)
		{
			menuItemAtSOFF.Checked = true;
			menuItemAtSON.Checked  = false;
			IsAutoSave    = false;
			RtxtMessageInfo.AppendText("---------------------------------------\n");
			RtxtMessageInfo.AppendText("End Recording...\n");
		}

		private void RtxtSend_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if(e.Control && e.KeyCode==Keys.Enter)
				Send();
		}

		private void menuItemClear_Click(object sender, System.EventArgs e)
		{
			RtxtMessageInfo.Clear();
		}

		/// <summary>
		/// A minimize hides the window from the taskbar and leaves only the tray icon.
		/// </summary>
		private void FreeChatMainForm_SizeChanged(object sender, System.EventArgs e)
		{
			if(WindowState ==FormWindowState.Minimized)
			{
				Hide();
				notifyIconFreeChat.Visible = true;
			}
		}
		private void Normal_Size()
		{
			// Only a minimized window is restored; the order is Show first, then the normal state.
			if(WindowState == FormWindowState.Minimized)
			{
				Show();
				WindowState = FormWindowState.Normal;
			}
		}
		private void notifyIconFreeChat_DoubleClick(object sender, System.EventArgs e)
		{
			Normal_Size();
		}

		private void menuItemMemberList_Click(object sender, System.EventArgs e)
		{
			// The flag is cleared again through DestroyMemberList when the member list window is
			// disposed.
			if(!IsMemberListShowed)
			{
				MemberListProc();
				IsMemberListShowed = true;
			}
		}
		private void MemberListProc()
		{
			FreeChatMemberList manager = new FreeChatMemberList();
			manager.OnDestroy +=new FreeChatMemberList.MemberListDestroy(DestroyMemberList);
			manager.Show();
		}
		private void DestroyMemberList()
		{
			IsMemberListShowed = false;
		}

		private void menuItemRecordPath_Click(object sender, System.EventArgs e)
		{
			// The path is only changed when the dialog is confirmed with OK.
			if(folderBrowserDialogRecord.ShowDialog() == DialogResult.OK)
				strRecordPath = folderBrowserDialogRecord.SelectedPath;
		}

		private void RtxtMessageInfo_LinkClicked(object sender, System.Windows.Forms.LinkClickedEventArgs e)
		{
			try
			{
				// The link is passed as a single quoted argument built by QuoteLinkArgument, and
				// any failure to start the process is reported in a message box.
				Process.Start("C:\\Program Files\\Internet Explorer\\IEXPLORE.EXE",QuoteLinkArgument(e.LinkText));
			}
			catch(System.Exception exp)
			{
				System.Windows.Forms.MessageBox.Show("Sorry,Cant Open IExplorer:"+ exp.Message);
			}
		}

		/// <summary>
		/// pass the link to the browser as one quoted command-line argument
		/// </summary>
		private static string QuoteLinkArgument(string link)
		{
			Uri uri;
			// An absolute URI is written in its escaped AbsoluteUri form; any other text has its
			// double quotes replaced with %22 so it cannot end the quoted argument early.
			string target = Uri.TryCreate(link, UriKind.Absolute, out uri) ? uri.AbsoluteUri : link.Replace("\"", "%22");
			// Counts trailing backslashes, which get doubled so that they do not escape the
			// closing quote under Windows command-line parsing. Example: the text a\ has 1
			// trailing backslash and becomes "a\\".
			int trailing = target.Length - target.TrimEnd('\\').Length;
			return "\"" + target + new string('\\', trailing) + "\"";
		}

		private void RtxtSend_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
		{
			e.Effect = DragDropEffects.Link;
		}

		private void RtxtSend_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			RtxtSend.AppendText("File:[]");
		}
	}
}
