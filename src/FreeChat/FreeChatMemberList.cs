/*
 * Member list window: it shows the shared member table in a grid, saves it, and checks each
 * member's reachability. Refresh starts one low-priority thread per row; each thread sends a
 * ConnectionTester message to that row's address and writes "Online" or "Unknown" into the State
 * column through Invoke. A ManualResetEvent makes the UI loop wait until each thread has copied
 * its row index. Dispose aborts every probe thread that was started and raises OnDestroy so the
 * main form can open the window again.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using FreeChatSocket;
namespace FreeChat
{
	/// <summary>
	/// Summary description for FreeChatMemberList.
	/// </summary>
	public class FreeChatMemberList : FreeChatBaseForm
	{
		/// <summary>
		/// Passes the row index from buttonRefresh_Click to the probe thread that was just started.
		/// </summary>
		private int iMemberIndex =0;
		private Thread thRefresh;
		/// <summary>
		/// Holds every probe thread started, so Dispose can abort them.
		/// </summary>
		private ArrayList alRefresh = new ArrayList();
		/// <summary>
		/// Static, so it is shared by all instances; it signals that a probe thread has taken its
		/// index.
		/// </summary>
		static ManualResetEvent mrMemberList  = new ManualResetEvent(false);
		public delegate void MemberListDestroy();
		public event MemberListDestroy OnDestroy;
		private System.Windows.Forms.DataGrid dataGridMemberList;
		private System.Windows.Forms.Button buttonSave;
		private System.Windows.Forms.Button buttonRefresh;
		private System.Windows.Forms.Button buttonExit;
		private System.Windows.Forms.Label labelState;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public FreeChatMemberList()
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
			if( disposing )
			{
				foreach(Thread thProbe in alRefresh)
					thProbe.Abort();
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
			// Raised after disposal; the main form's handler clears its open-window flag.
			OnDestroy();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FreeChatMemberList));
			this.dataGridMemberList = new System.Windows.Forms.DataGrid();
			this.buttonSave = new System.Windows.Forms.Button();
			this.buttonRefresh = new System.Windows.Forms.Button();
			this.buttonExit = new System.Windows.Forms.Button();
			this.labelState = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.dataGridMemberList)).BeginInit();
			this.SuspendLayout();
			// 
			// dataGridMemberList
			// 
			this.dataGridMemberList.DataMember = "";
			this.dataGridMemberList.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dataGridMemberList.Location = new System.Drawing.Point(8, 24);
			this.dataGridMemberList.Name = "dataGridMemberList";
			this.dataGridMemberList.Size = new System.Drawing.Size(280, 176);
			this.dataGridMemberList.TabIndex = 0;
			// 
			// buttonSave
			// 
			this.buttonSave.Location = new System.Drawing.Point(8, 208);
			this.buttonSave.Name = "buttonSave";
			this.buttonSave.Size = new System.Drawing.Size(50, 22);
			this.buttonSave.TabIndex = 1;
			this.buttonSave.Text = "Save";
			this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
			// 
			// buttonRefresh
			// 
			this.buttonRefresh.Location = new System.Drawing.Point(64, 208);
			this.buttonRefresh.Name = "buttonRefresh";
			this.buttonRefresh.Size = new System.Drawing.Size(72, 22);
			this.buttonRefresh.TabIndex = 2;
			this.buttonRefresh.Text = "Refreash";
			this.buttonRefresh.Click += new System.EventHandler(this.buttonRefresh_Click);
			// 
			// buttonExit
			// 
			this.buttonExit.Location = new System.Drawing.Point(144, 208);
			this.buttonExit.Name = "buttonExit";
			this.buttonExit.Size = new System.Drawing.Size(50, 22);
			this.buttonExit.TabIndex = 3;
			this.buttonExit.Text = "Exit";
			this.buttonExit.Click += new System.EventHandler(this.buttonExit_Click);
			// 
			// labelState
			// 
			this.labelState.Location = new System.Drawing.Point(8, 6);
			this.labelState.Name = "labelState";
			this.labelState.Size = new System.Drawing.Size(272, 16);
			this.labelState.TabIndex = 4;
			// 
			// FreeChatMemberList
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.ClientSize = new System.Drawing.Size(292, 240);
			this.Controls.Add(this.labelState);
			this.Controls.Add(this.buttonExit);
			this.Controls.Add(this.buttonRefresh);
			this.Controls.Add(this.buttonSave);
			this.Controls.Add(this.dataGridMemberList);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "FreeChatMemberList";
			this.Text = "FreeChatMemberList";
			this.Load += new System.EventHandler(this.FreeChatMemberList_Load);
			((System.ComponentModel.ISupportInitialize)(this.dataGridMemberList)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
		/// <summary>
		/// bind the Member Table to DataGrid
		/// </summary>
		private void BindMemberList()
		{
			dataGridMemberList.DataSource			  =dtMemberList;
		}
		/// <summary>
		/// while FreeChatMemberList loading,the events as follows
		/// </summary>
		private void FreeChatMemberList_Load(object sender, System.EventArgs e)
		{
			LoadMember();
			BindMemberList();
		}

		private void buttonSave_Click(object sender, System.EventArgs e)
		{
			ShowState("Saving...");
			SaveMemberList();
			ShowState("Saving finished...");
		}

		/// <summary>
		/// test the connection of one member and refresh its state
		/// </summary>
		private void Refresh_Proc()
		{
			// The index is copied before Set, because the UI loop changes iMemberIndex for the
			// next row as soon as it is released.
			int iLocalIndex =iMemberIndex;
			mrMemberList.Set();
			FreeChatSender Sender =new FreeChatSender();
			Sender.Port = Convert.ToInt32(LoadConfigByName(ConfigIndex.ListenerPort));
			Sender.SendOK	+=new FreeChatSender.SendProc(TestConnectSuccess);
			Sender.SendError+=new FreeChatSender.SendProc(TestConnectError);
			FreeChatMessage	Msg=new FreeChatMessage();
			Msg.Pack((int) FreeChatMessage.MessageType.ConnectionTester,dtMemberList.Rows[iLocalIndex]["Address"].ToString());
			// A return of -1 from Send is shown as "Unknown"; any other value is shown as
			// "Online".
			if(Sender.Send(Msg) == -1 )
					Invoke(new StateProc(SetState), new object[]{iLocalIndex, "Unknown"});
			else
					Invoke(new StateProc(SetState), new object[]{iLocalIndex, "Online"});
			Sender.Destroy();
		}

		private delegate void StateProc(int iLocalIndex, string strState);
		/// <summary>
		/// show the tested state of one member in the grid
		/// </summary>
		private void SetState(int iLocalIndex, string strState)
		{
			dtMemberList.Rows[iLocalIndex]["State"] = strState;
			dataGridMemberList.Invalidate();
			// The done message appears when the result for the last row is written.
			if(iLocalIndex == dtMemberList.Rows.Count-1)
				ShowState("test connection finised...");
		}

		private void buttonRefresh_Click(object sender, System.EventArgs e)
		{
			ShowState("test connection, please wait...");
			for(int i =0;i<dtMemberList.Rows.Count;i++)
			{
				// Each pass resets the event, starts a thread and blocks until that thread has
				// read its index. With 3 rows, the threads get indexes 0, 1 and 2.
				mrMemberList.Reset();
				iMemberIndex = i;
				thRefresh = new Thread(new ThreadStart(Refresh_Proc));
				thRefresh.Priority = ThreadPriority.Lowest;
				thRefresh.Start();
				alRefresh.Add(thRefresh);
				mrMemberList.WaitOne();
			}
		}

		private void TestConnectSuccess(FreeChatMessage Msg)
		{
		}			

		private void TestConnectError(FreeChatMessage Msg)
		{
		}

		private void buttonExit_Click(object sender, System.EventArgs e)
		{
			Dispose();
		}
		private void ShowState(string strShowMessage)
		{
			labelState.Text =strShowMessage;
			labelState.Visible =true;
		}
	}
}
