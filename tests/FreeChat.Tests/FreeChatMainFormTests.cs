/*
 * Drives the real main window through its controls and menus from the test thread and checks what
 * it shows, logs and saves. FreeChatWindow writes a three-member list into a fresh folder, makes
 * that folder the working directory, reads the listener port from FreeChat.config, then runs the
 * form on a thread of its own and waits for its Load event. FreeChatMainFormTests shares that one
 * window across all its tests as a class fixture, so tests see each other's effects, such as text
 * left in RtxtMessageInfo. Control access goes through Invoke or BeginInvoke onto the window
 * thread, and Dispose clicks buttonExit and waits for that thread to end.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using FreeChat;
using Xunit;

namespace FreeChat.Tests
{
	/// <summary>
	/// FreeChat started as its Main starts it, on a thread of its own, in a folder that holds
	/// the shipped FreeChat.config and a MemberList.config of this machine, an address where nothing listens and this machine again
	/// </summary>
	public class FreeChatWindow : IDisposable
	{
		/// <summary>
		/// Assigned on the window thread before mrLoaded is set, so callers see it once the
		/// constructor's wait succeeds.
		/// </summary>
		public FreeChatMainForm Form;
		/// <summary>
		/// The port the program listens on, taken from the first attribute of ListenerPort in
		/// FreeChat.config; tests send texts to it to reach the window.
		/// </summary>
		public int iPort;
		private Thread thWindow;
		private ManualResetEvent mrLoaded = new ManualResetEvent(false);

		/// <summary>
		/// a new folder that holds the shipped FreeChat.config
		/// </summary>
		public static string NewFolder()
		{
			// A GUID-named folder under the temp path, so each run starts with nothing in it but
			// the copied config.
			string strFolder = Path.Combine(Path.GetTempPath(), "FreeChat.Tests." + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(strFolder);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FreeChat.config"), Path.Combine(strFolder, "FreeChat.config"));
			return strFolder;
		}

		public FreeChatWindow()
		{
			string strFolder = NewFolder();
			File.WriteAllText(Path.Combine(strFolder, "MemberList.config"), "<FreeChatRoot><Memebers>" +
				"<Member MemberName=\"me\" State=\"\" Address=\"" + Dns.GetHostName() + "\"></Member>" +
				"<Member MemberName=\"nobody\" State=\"\" Address=\"127.0.0.2\"></Member>" +
				"<Member MemberName=\"me again\" State=\"\" Address=\"" + Dns.GetHostName() + "\"></Member>" +
				"</Memebers></FreeChatRoot>");
			// Relative paths used later, such as FreeChat.config, MemberList.config and the Log
			// folder, resolve against this folder.
			Environment.CurrentDirectory = strFolder;
			XmlDocument doc = new XmlDocument();
			doc.Load("FreeChat.config");
			iPort = Convert.ToInt32(doc.DocumentElement["ListenerPort"].Attributes[0].Value);
			// The form gets its own thread and message loop, so the test thread can block in waits
			// while the window keeps handling events.
			thWindow = new Thread(new ThreadStart(Main));
			thWindow.Start();
			// Waits up to 20 seconds for Load, so Form is set and its handle exists before any
			// Invoke.
			Assert.True(mrLoaded.WaitOne(20000));
		}

		private void Main()
		{
			Form = new FreeChatMainForm();
			Form.Load += delegate { mrLoaded.Set(); };
			Application.Run(Form);
		}

		public string Text(string strControl)
		{
			// Reads the text on the window thread; Controls[name] finds only direct children of
			// the form.
			return (string)Form.Invoke(new Func<string>(delegate { return Form.Controls[strControl].Text; }));
		}

		public static bool WaitFor(Func<bool> Check)
		{
			// Polls every 100 ms at most 200 times, about 20 seconds, then checks once more so the
			// result reflects the final state.
			for(int i = 0; i < 200 && !Check(); i++)
				Thread.Sleep(100);
			return Check();
		}

		public void Dispose()
		{
			// BeginInvoke queues the click without waiting for it; the Join then waits up to 20
			// seconds for Application.Run to return.
			Form.BeginInvoke(new MethodInvoker(((Button)Form.Controls["buttonExit"]).PerformClick));
			Assert.True(thWindow.Join(20000));
		}
	}

	/// <summary>
	/// What the main window and the member list do
	/// </summary>
	public class FreeChatMainFormTests : IClassFixture<FreeChatWindow>
	{
		private FreeChatWindow fcWindow;
		private FreeChatMainForm Form;

		public FreeChatMainFormTests(FreeChatWindow fcWindow)
		{
			this.fcWindow = fcWindow;
			Form = fcWindow.Form;
		}

		private void Click(Control ctlOwner, MethodInvoker Click)
		{
			// Runs the delegate on the control's thread and waits for it to finish.
			ctlOwner.Invoke(Click);
		}

		private int Count(string strText)
		{
			string strShown = fcWindow.Text("RtxtMessageInfo");
			int iCount = 0;
			// The search restarts one past each match, so overlapping matches count: "aa" in "aaa"
			// counts 2.
			for(int i = strShown.IndexOf(strText); i >= 0; i = strShown.IndexOf(strText, i + 1))
				iCount++;
			return iCount;
		}

		private void Receive(string strText)
		{
			Assert.True(FreeChatListenerTests.Send(fcWindow.iPort, FreeChatMessage.MessageType.TextMessage, strText) > 0);
			// Waiting for exactly one copy needs strText to be new to the box, hence the numbered
			// and GUID-tagged texts callers send.
			Assert.True(FreeChatWindow.WaitFor(delegate { return Count(strText) == 1; }));
		}

		[Fact]
		public void PickingAMemberSetsTheTarget()
		{
			ComboBox comboBoxMemberList = (ComboBox)Form.Controls["comboBoxMemberList"];
			// Index 1 is the member at 127.0.0.2.
			Click(Form, delegate { comboBoxMemberList.SelectedIndex = 1; });
			Assert.Equal("127.0.0.2", fcWindow.Text("TxtTargetMember"));
		}

		[Fact]
		public void SentTextShowsAsSentAndAsReceived()
		{
			Click(Form, delegate
			{
				Form.Controls["TxtTargetMember"].Text = Dns.GetHostName();
				Form.Controls["RtxtSend"].Text = "to myself";
				((Button)Form.Controls["BtSend"]).PerformClick();
			});
			// A text to this machine shows twice, as sent and as received by the listener, each as
			// name:\ntext\n; the send box must then be emptied.
			Assert.True(FreeChatWindow.WaitFor(delegate { return Count(Dns.GetHostName() + ":\nto myself\n") == 2; }));
			Assert.Equal("", fcWindow.Text("RtxtSend"));

			Click(Form, delegate
			{
				Form.Controls["TxtTargetMember"].Text = "127.0.0.2";
				Form.Controls["RtxtSend"].Text = "to nobody";
				((Button)Form.Controls["BtSend"]).PerformClick();
			});
			Assert.True(FreeChatWindow.WaitFor(delegate { return Count("\"to nobody\"\nTo 127.0.0.2 \nSending Failed") == 1; }));
		}

		[Fact]
		public void ReceivedMessagesKeepShowingAfterTheBoxFills()
		{
			// This menu item must empty the message box, so counts below start from nothing.
			Click(Form, Form.Menu.MenuItems[1].MenuItems[0].PerformClick);
			Assert.Equal("", fcWindow.Text("RtxtMessageInfo"));
			for(int i = 0; i < 20; i++)
				Receive("short message " + i + ".");
			// After twenty short texts, a 3000-letter one must still appear whole and exactly
			// once.
			Receive(new string('y', 3000));
			Assert.Equal(1, Count(Dns.GetHostName() + ":\n" + new string('y', 3000) + "\n"));
		}

		[Fact]
		public void AutoSaveRecordsIntoTheDatedLogFile()
		{
			// The log is looked for in the Log folder under the fixture folder, named after
			// today's date.
			string strLog = Path.Combine("Log", DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
			// Item [0][0][0] starts recording and [0][0][1] ends it; the box must show both Begin
			// and End lines.
			Click(Form, Form.Menu.MenuItems[0].MenuItems[0].MenuItems[0].PerformClick);
			Receive("recorded " + Guid.NewGuid());
			Click(Form, Form.Menu.MenuItems[0].MenuItems[0].MenuItems[1].PerformClick);
			Receive("not recorded " + Guid.NewGuid());
			Assert.True(Count("Begin to Record...\n") > 0 && Count("End Recording...\n") > 0);
			string strRecorded = File.ReadAllText(strLog);
			Assert.Contains(Dns.GetHostName() + ":\nrecorded ", strRecorded);
			// Only the text received between the two clicks may reach the log.
			Assert.DoesNotContain("not recorded", strRecorded);
		}

		private Form MemberList()
		{
			Form frmMemberList = null;
			Assert.True(FreeChatWindow.WaitFor(delegate
			{
				// Waits for a member list form whose handle is created, since Invoke on it needs a
				// handle; if several match, the last one wins.
				foreach(Form frmOpen in Application.OpenForms)
					if(frmOpen is FreeChatMemberList && frmOpen.IsHandleCreated)
						frmMemberList = frmOpen;
				return frmMemberList != null;
			}));
			return frmMemberList;
		}

		[Fact]
		public void MemberListRefreshesSavesAndOpensAgain()
		{
			Click(Form, Form.Menu.MenuItems[1].MenuItems[2].PerformClick);
			Form frmMemberList = MemberList();
			DataTable dtMembers = (DataTable)((DataGrid)frmMemberList.Controls["dataGridMemberList"]).DataSource;
			Click(frmMemberList, ((Button)frmMemberList.Controls["buttonRefresh"]).PerformClick);
			Assert.True(FreeChatWindow.WaitFor(delegate { return "Online" == dtMembers.Rows[0]["State"] as string && "Unknown" == dtMembers.Rows[1]["State"] as string; }));
			// The main window must still receive while the list is open.
			Receive("still served " + Guid.NewGuid());

			Click(frmMemberList, ((Button)frmMemberList.Controls["buttonSave"]).PerformClick);
			XmlDocument doc = new XmlDocument();
			doc.Load("MemberList.config");
			XmlNodeList xmlMembers = doc.GetElementsByTagName("Member");
			// Save must write the refreshed states back to MemberList.config in the same member
			// order.
			Assert.Equal("Online", xmlMembers[0].Attributes["State"].Value);
			Assert.Equal("Unknown", xmlMembers[1].Attributes["State"].Value);

			// Closing queues the exit click; opening again must then give a new form, not the
			// disposed one.
			frmMemberList.BeginInvoke(new MethodInvoker(((Button)frmMemberList.Controls["buttonExit"]).PerformClick));
			Assert.True(FreeChatWindow.WaitFor(delegate { return frmMemberList.IsDisposed; }));
			Click(Form, Form.Menu.MenuItems[1].MenuItems[2].PerformClick);
			Assert.NotSame(frmMemberList, MemberList());
		}

		[Fact]
		public void ClosingTheMemberListDuringASlowTestLeavesFreeChatRunning()
		{
			// a listener at the address of "nobody", not the last member, holds its test with a full queue
			Socket sockSlow = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// A listener bound where "nobody" lives, its backlog taken by the queued connection
			// below, so the refresh's test of that member is left waiting.
			sockSlow.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), fcWindow.iPort));
			sockSlow.Listen(0);
			Socket sockQueued = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			sockQueued.Connect(sockSlow.LocalEndPoint);

			Click(Form, Form.Menu.MenuItems[1].MenuItems[2].PerformClick);
			Form frmMemberList = MemberList();
			DataTable dtMembers = (DataTable)((DataGrid)frmMemberList.Controls["dataGridMemberList"]).DataSource;
			Assert.Null(FreeChatListenerTests.Unhandled(delegate
			{
				Click(frmMemberList, delegate
				{
					// Clearing the state first lets the check below tell that the test of this
					// member has not finished.
					dtMembers.Rows[1]["State"] = "";
					((Button)frmMemberList.Controls["buttonRefresh"]).PerformClick();
				});
				Thread.Sleep(500);
				// Half a second on, row 1 is still empty, so the test is still pending when the
				// list closes.
				Assert.Equal("", dtMembers.Rows[1]["State"]);
				frmMemberList.BeginInvoke(new MethodInvoker(((Button)frmMemberList.Controls["buttonExit"]).PerformClick));
				Assert.True(FreeChatWindow.WaitFor(delegate { return frmMemberList.IsDisposed; }));

				// the held connect now fails
				sockSlow.Close();
				sockQueued.Close();
				// Closing both sockets ends the held test after the form is gone; the sleep gives
				// any resulting exception time to surface for Unhandled.
				Thread.Sleep(4000);
			}));
			// The program must still receive texts afterwards.
			Receive("still running " + Guid.NewGuid());
		}
	}
}
