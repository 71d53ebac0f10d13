/*
 * A Windows Forms window connects over TCP to a server, reads text lines from it and treats lines
 * of the form "In,RFID,<id>" as tag reads. A receive thread parses each line and passes the id to
 * CheckMatchId on the form's thread, which marks the tag in the list and, when events are on,
 * starts the program set for a registered tag and a second program once the tag goes away. Each
 * program runs under its own worker thread that sleeps until aborted and then kills the process.
 * Callers hand the program and options to that worker through currentProgram and currentOptions,
 * set just before DealEvent. Tags are kept in items.txt and settings in setting.txt; both are
 * loaded in the constructor and written back in Dispose.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using System.Text;


namespace PhidgetLauncher
{
	/// <summary>
	/// The form owns the TCP client, the receive thread, the event worker thread and the id-to-Item
	/// table that all of them read.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		// Constant
		private const int TEXTBOX_CNT_MAX = 10000;
		/// <summary>
		/// Default pause in milliseconds between reads; the event worker also polls at this period
		/// while it waits to be aborted.
		/// </summary>
		private const int RX_THREAD_INTERVAL = 100;

		// GUI
		private System.Windows.Forms.TextBox textBoxId;
		private System.Windows.Forms.Label labelId;
		private System.Windows.Forms.Label labelRegistedId;
		private System.Windows.Forms.Button buttonRegister;
		private System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.TabPage tabPageId;
		private System.Windows.Forms.StatusBar statusBar;
		private System.Windows.Forms.ListView listViewId;
		private System.Windows.Forms.ColumnHeader columnHeaderId;
		private System.Windows.Forms.ColumnHeader columnHeaderName;
		private System.Windows.Forms.TextBox textBoxMessage;
		private System.Windows.Forms.CheckBox checkBoxMessage;
		private System.Windows.Forms.TabPage tabPageDebug;
		private System.Windows.Forms.GroupBox groupBoxNet;
		private System.Windows.Forms.NumericUpDown numericUpDownPort;
		private System.Windows.Forms.Label labelPort;
		private System.Windows.Forms.Label labelIp;
		private System.Windows.Forms.TextBox textBoxIp;
		private System.Windows.Forms.Button buttonConnect;
		private System.Windows.Forms.Button buttonDisconnect;

		// Thread management
		private System.Threading.Thread rxThread = null;
		/// <summary>
		/// Replaced by the first column of setting.txt when that file exists.
		/// </summary>
		private int rxThreadInterval = RX_THREAD_INTERVAL;
		bool eventEnabled = false;

		// NetworkStream
		TcpClient phidgetClient = null;

		// Phidgetから受け取ったIDと登録済みのIDを紐付け
		// key = id, value = Item;
		Hashtable itemHolder = new Hashtable();
		string itemFileName = Application.StartupPath + "\\" + "items.txt";
		string settingFileName = Application.StartupPath + "\\" + "setting.txt";

		// 外部プロセスの起動
		private Process extProcess = null;
		/// <summary>
		/// Non-null while an event worker runs; DealEvent starts a new worker only when this is
		/// null.
		/// </summary>
		Thread extThread = null;

		// kill しないイベントの管理
		Item eventItem = null;
		/// <summary>
		/// Set once the start program has been launched and cleared by KillEventStart, so repeated
		/// reads of the same tag do not launch it again.
		/// </summary>
		bool eventWorkingStart = false;
		bool eventWorkingEnd = false;
		/// <summary>
		/// Id of the item whose programs were last launched; the end and kill steps look the item
		/// up by it after the tag has gone.
		/// </summary>
		string removedEventId = "0";

		// 外部引数の記録
		string currentProgram = "";
		/// <summary>
		/// Read by the worker thread, so these must be assigned before DealEvent starts it.
		/// </summary>
		string[] currentOptions = null;

		// 現在の状況
		string currentId = "0";
		string message = "";
		string statusMessage = "";
		bool messageEnabled = true;

		private System.Windows.Forms.CheckBox checkBoxEvent;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.ComponentModel.Container components = null;

		public MainForm()
		{
			InitializeComponent();

			LoadSettings(); // 読み込み先をitemsの前にする
			LoadItems();
			
			checkBoxMessage.Checked = messageEnabled;
			checkBoxEvent.Checked = eventEnabled;
		}


		protected override void Dispose( bool disposing )
		{
			SaveItems();
			SaveSettings(); // 書き込み先をitemsの後にする
			// Aborting the worker runs its finally block, which kills the external program.
			if (extThread != null) extThread.Abort();
			
			StopThread();
			if (phidgetClient != null) phidgetClient.Close();
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// A null item aborts the running worker and waits for it, so its process is killed before
		/// another can start. A non-null item starts a worker only when none is running; otherwise
		/// the call does nothing.
		/// </summary>
		private void DealEvent(Item item)
		{
			if (item == null && extThread != null)
			{
				extThread.Abort();
				extThread.Join();
				extThread = null;
			}
			else if (item != null && extThread == null)
			{
				eventItem = item;
				extThread = new Thread(new ThreadStart(DealEventWorker));
				extThread.Start();
			}
		}

		private void DealEventWorker()
		{
			try
			{
				if (eventItem != null) // null :   無理やり終了させる．新規ロードしない
				{
					extProcess = new Process();
					extProcess.EnableRaisingEvents = false;
					extProcess.StartInfo.FileName = currentProgram;
					extProcess.StartInfo.UseShellExecute = false;

					// Each option is added after a space, so options {"-f","x"} give Arguments "
					// -f x".
					foreach (string option in currentOptions)
						extProcess.StartInfo.Arguments = extProcess.StartInfo.Arguments + " " + option;
					
					extProcess.Start();
				}

				// Threadが生きているかどうか
				while (true) Thread.Sleep(RX_THREAD_INTERVAL);
			}
			catch(ThreadAbortException) 
			{
			}
			catch(Exception e)
			{
				PrintError("" + e);	
			}
			finally
			{
				// Kill throws for a program that has already exited or never started.
				try
				{
					if (extProcess != null) extProcess.Kill();
				}
				catch (InvalidOperationException)
				{
				}
				if (extProcess != null) extProcess.Dispose();

				// Processが停止してもThreadは生きている．
				// 強制的にThreadを終了させる．
				extThread.Abort();
				extThread = null;
			}
		}

		/// <summary>
		/// Returns true only for a registered id. For example, with tag A registered with start
		/// program P and end program Q, reading "A" starts P. A following "0" aborts P and starts
		/// Q. Reading "A" again aborts Q and starts P.
		/// </summary>
		private bool CheckMatchId(string id)
		{
			if(id=="0"){
				if(currentId!="0"){ // 前回のタグが残っている場合
					if (eventEnabled)
					{
						KillEventStart();
						RaiseEventEnd();
					}
					SetCurrentId("0");
					SetListViewColor("0");
					buttonRegister.Enabled = false;
				}
				return false;
			}else if(itemHolder.ContainsKey(id)){
				if(eventEnabled){
					KillEventEnd();
					RaiseEventStart(id);

					// Kept so that, once the tag is gone, KillEventStart and RaiseEventEnd find
					// this item's programs.
					if (	((Item)itemHolder[id]).programStart != "" 
						 || ((Item)itemHolder[id]).programEnd   != "" )
						removedEventId = id;
				}

				SetCurrentId(id);
				SetListViewColor(id);
				buttonRegister.Enabled = false;
				return true;

			}else{
				if(eventEnabled){
					KillEventEnd();
				}

				SetCurrentId(id);
				SetListViewColor(id);
				buttonRegister.Enabled = true;
				return false;
			}
		}

		// Idが登録されている場合
		private void RaiseEventStart(string id)
		{
			// The flag stops a tag that is reported on every read from launching its program more
			// than once.
			if (!eventWorkingStart && ((Item)itemHolder[id]).programStart != "")
			{
				currentProgram = ((Item)itemHolder[id]).programStart;
				currentOptions = ((Item)itemHolder[id]).optionsStart;
			
				DealEvent((Item)itemHolder[id]);
				eventWorkingStart = true;
				removedEventId = id;
			}
		}

		private void RaiseEventEnd()
		{
			// The Contains check covers an item deleted with the Delete key while its tag was
			// present.
			if (!eventWorkingEnd && itemHolder.Contains(removedEventId) && ((Item)itemHolder[removedEventId]).programEnd != "")
			{
				currentProgram = ((Item)itemHolder[removedEventId]).programEnd;
				currentOptions = ((Item)itemHolder[removedEventId]).optionsEnd;
				DealEvent((Item)itemHolder[removedEventId]);
				eventWorkingEnd = true;
			}
		}

		private void KillEventStart()
		{
			if (eventWorkingStart && itemHolder.Contains(removedEventId) && ((Item)itemHolder[removedEventId]).programStart != "")
			{
				DealEvent(null);
				eventWorkingStart = false;
			}
		}

		private void KillEventEnd()		// ✘タグがはずされた時
		{
			if (eventWorkingEnd)
			{
				if (itemHolder.Contains(removedEventId) && ((Item)itemHolder[removedEventId]).programEnd != "")
					DealEvent(null);
				// The flag is cleared even when the item has no end program, so the next removal
				// can raise its end event.
				eventWorkingEnd = false;
			}
		}

		/// <summary>
		/// On failure the error is logged and false is returned, and the caller does not start the
		/// receive thread.
		/// </summary>
		public bool Connect(IPAddress ip, int port)
		{
			try
			{
				IPEndPoint ipEndPoint = new IPEndPoint(ip,port);
				phidgetClient = new TcpClient();
				phidgetClient.Connect(ipEndPoint);
				return true;
			}
			catch(Exception e)
			{
				if (phidgetClient != null) phidgetClient.Close();
				PrintError("" + e);
				return false;
			}
		}

		/// <summary>
		/// Only one receive thread runs; calling this while one exists does nothing.
		/// </summary>
		private void StartThread()
		{
			if(rxThread==null){
				rxThread =  new Thread(new ThreadStart(this.RxWorker));
				rxThread.Start();
			}
		}

		private void StopThread()
		{
			if(rxThread!=null){
				// Abort raises ThreadAbortException in RxWorker, which catches it and ends without
				// logging.
				rxThread.Abort();
				rxThread   = null;
			}
		}

		/// <summary>
		/// Reads ASCII lines from the socket, logs each one to the debug box, turns it into an id
		/// and sends that id to CheckMatchId before pausing for rxThreadInterval.
		/// </summary>
		private void RxWorker()
		{
			StreamReader sr = new StreamReader(phidgetClient.GetStream(), System.Text.Encoding.ASCII);
			string id="0"; 

			try 
			{
				while(true)
				{
					string line = sr.ReadLine();
					PrintDebug(line);
					id = Parse(line);
					// Tag handling changes the form's controls, so it runs on the form's thread.
					Invoke(new MethodInvoker(delegate { CheckMatchId(id); }));
					Thread.Sleep(rxThreadInterval);
				}
			}
			catch(ThreadAbortException) 
			{
			}
			catch(Exception e)
			{
				PrintError("" + e);
			}
		}

		/// <summary>
		/// "In,RFID,0123" gives "0123"; any line whose first two fields differ, such as
		/// "Out,RFID,0123", gives "0".
		/// </summary>
		private string Parse(string line)
		{
			string id = "0";

			string[] keta = line.Split(",".ToCharArray());
			if (keta[0] == "In" && keta[1] == "RFID") {
				id = keta[2];
			}

			return id;
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.textBoxId = new System.Windows.Forms.TextBox();
			this.labelId = new System.Windows.Forms.Label();
			this.labelRegistedId = new System.Windows.Forms.Label();
			this.buttonRegister = new System.Windows.Forms.Button();
			this.tabControl = new System.Windows.Forms.TabControl();
			this.tabPageId = new System.Windows.Forms.TabPage();
			this.checkBoxEvent = new System.Windows.Forms.CheckBox();
			this.listViewId = new System.Windows.Forms.ListView();
			this.columnHeaderId = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderName = new System.Windows.Forms.ColumnHeader();
			this.tabPageDebug = new System.Windows.Forms.TabPage();
			this.checkBoxMessage = new System.Windows.Forms.CheckBox();
			this.textBoxMessage = new System.Windows.Forms.TextBox();
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.groupBoxNet = new System.Windows.Forms.GroupBox();
			this.numericUpDownPort = new System.Windows.Forms.NumericUpDown();
			this.labelPort = new System.Windows.Forms.Label();
			this.labelIp = new System.Windows.Forms.Label();
			this.textBoxIp = new System.Windows.Forms.TextBox();
			this.buttonConnect = new System.Windows.Forms.Button();
			this.buttonDisconnect = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.tabControl.SuspendLayout();
			this.tabPageId.SuspendLayout();
			this.tabPageDebug.SuspendLayout();
			this.groupBoxNet.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownPort)).BeginInit();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// textBoxId
			// 
			this.textBoxId.Location = new System.Drawing.Point(80, 16);
			this.textBoxId.Name = "textBoxId";
			this.textBoxId.Size = new System.Drawing.Size(120, 19);
			this.textBoxId.TabIndex = 8;
			this.textBoxId.Text = "";
			// 
			// labelId
			// 
			this.labelId.Location = new System.Drawing.Point(8, 16);
			this.labelId.Name = "labelId";
			this.labelId.Size = new System.Drawing.Size(56, 16);
			this.labelId.TabIndex = 9;
			this.labelId.Text = "タグのID";
			// 
			// labelRegistedId
			// 
			this.labelRegistedId.Location = new System.Drawing.Point(8, 48);
			this.labelRegistedId.Name = "labelRegistedId";
			this.labelRegistedId.Size = new System.Drawing.Size(48, 16);
			this.labelRegistedId.TabIndex = 11;
			this.labelRegistedId.Text = "登録ID";
			// 
			// buttonRegister
			// 
			this.buttonRegister.Enabled = false;
			this.buttonRegister.Location = new System.Drawing.Point(216, 16);
			this.buttonRegister.Name = "buttonRegister";
			this.buttonRegister.Size = new System.Drawing.Size(72, 23);
			this.buttonRegister.TabIndex = 9;
			this.buttonRegister.Text = "IDを登録";
			this.buttonRegister.Click += new System.EventHandler(this.buttonRegister_Click);
			// 
			// tabControl
			// 
			this.tabControl.Controls.Add(this.tabPageId);
			this.tabControl.Controls.Add(this.tabPageDebug);
			this.tabControl.Location = new System.Drawing.Point(0, 112);
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(312, 184);
			this.tabControl.TabIndex = 8;
			// 
			// tabPageId
			// 
			this.tabPageId.Controls.Add(this.checkBoxEvent);
			this.tabPageId.Controls.Add(this.listViewId);
			this.tabPageId.Controls.Add(this.textBoxId);
			this.tabPageId.Controls.Add(this.labelId);
			this.tabPageId.Controls.Add(this.buttonRegister);
			this.tabPageId.Controls.Add(this.labelRegistedId);
			this.tabPageId.Location = new System.Drawing.Point(4, 21);
			this.tabPageId.Name = "tabPageId";
			this.tabPageId.Size = new System.Drawing.Size(304, 159);
			this.tabPageId.TabIndex = 1;
			this.tabPageId.Text = "ID管理";
			// 
			// checkBoxEvent
			// 
			this.checkBoxEvent.Location = new System.Drawing.Point(80, 48);
			this.checkBoxEvent.Name = "checkBoxEvent";
			this.checkBoxEvent.Size = new System.Drawing.Size(120, 16);
			this.checkBoxEvent.TabIndex = 17;
			this.checkBoxEvent.Text = "イベントを生成する";
			this.checkBoxEvent.CheckedChanged += new System.EventHandler(this.checkBoxEvent_CheckedChanged);
			// 
			// listViewId
			// 
			this.listViewId.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						 this.columnHeaderId,
																						 this.columnHeaderName});
			this.listViewId.GridLines = true;
			this.listViewId.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.listViewId.Location = new System.Drawing.Point(8, 72);
			this.listViewId.MultiSelect = false;
			this.listViewId.Name = "listViewId";
			this.listViewId.Size = new System.Drawing.Size(288, 88);
			this.listViewId.TabIndex = 16;
			this.listViewId.View = System.Windows.Forms.View.Details;
			this.listViewId.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listViewId_KeyDown);
			this.listViewId.DoubleClick += new System.EventHandler(this.listViewId_DoubleClick);
			// 
			// columnHeaderId
			// 
			this.columnHeaderId.Text = "ID";
			this.columnHeaderId.Width = 120;
			// 
			// columnHeaderName
			// 
			this.columnHeaderName.Text = "Name";
			this.columnHeaderName.Width = 140;
			// 
			// tabPageDebug
			// 
			this.tabPageDebug.Controls.Add(this.checkBoxMessage);
			this.tabPageDebug.Controls.Add(this.textBoxMessage);
			this.tabPageDebug.Location = new System.Drawing.Point(4, 21);
			this.tabPageDebug.Name = "tabPageDebug";
			this.tabPageDebug.Size = new System.Drawing.Size(304, 159);
			this.tabPageDebug.TabIndex = 2;
			this.tabPageDebug.Text = "デバッグ";
			// 
			// checkBoxMessage
			// 
			this.checkBoxMessage.Checked = true;
			this.checkBoxMessage.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxMessage.Location = new System.Drawing.Point(16, 8);
			this.checkBoxMessage.Name = "checkBoxMessage";
			this.checkBoxMessage.Size = new System.Drawing.Size(136, 24);
			this.checkBoxMessage.TabIndex = 3;
			this.checkBoxMessage.Text = "メッセージを表示する";
			this.checkBoxMessage.CheckedChanged += new System.EventHandler(this.checkBoxMessage_CheckedChanged);
			// 
			// textBoxMessage
			// 
			this.textBoxMessage.Location = new System.Drawing.Point(8, 32);
			this.textBoxMessage.Multiline = true;
			this.textBoxMessage.Name = "textBoxMessage";
			this.textBoxMessage.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBoxMessage.Size = new System.Drawing.Size(280, 120);
			this.textBoxMessage.TabIndex = 2;
			this.textBoxMessage.Text = "";
			// 
			// statusBar
			// 
			this.statusBar.Location = new System.Drawing.Point(0, 298);
			this.statusBar.Name = "statusBar";
			this.statusBar.Size = new System.Drawing.Size(306, 22);
			this.statusBar.SizingGrip = false;
			this.statusBar.TabIndex = 14;
			// 
			// groupBoxNet
			// 
			this.groupBoxNet.Controls.Add(this.numericUpDownPort);
			this.groupBoxNet.Controls.Add(this.labelPort);
			this.groupBoxNet.Controls.Add(this.labelIp);
			this.groupBoxNet.Controls.Add(this.textBoxIp);
			this.groupBoxNet.Location = new System.Drawing.Point(8, 56);
			this.groupBoxNet.Name = "groupBoxNet";
			this.groupBoxNet.Size = new System.Drawing.Size(288, 48);
			this.groupBoxNet.TabIndex = 19;
			this.groupBoxNet.TabStop = false;
			this.groupBoxNet.Text = "PhidgetServerの設定";
			// 
			// numericUpDownPort
			// 
			this.numericUpDownPort.Location = new System.Drawing.Point(200, 16);
			this.numericUpDownPort.Maximum = new System.Decimal(new int[] {
																			  100000,
																			  0,
																			  0,
																			  0});
			this.numericUpDownPort.Name = "numericUpDownPort";
			this.numericUpDownPort.Size = new System.Drawing.Size(56, 19);
			this.numericUpDownPort.TabIndex = 16;
			this.numericUpDownPort.Value = new System.Decimal(new int[] {
																			4321,
																			0,
																			0,
																			0});
			// 
			// labelPort
			// 
			this.labelPort.Location = new System.Drawing.Point(152, 24);
			this.labelPort.Name = "labelPort";
			this.labelPort.Size = new System.Drawing.Size(40, 16);
			this.labelPort.TabIndex = 15;
			this.labelPort.Text = "ポート:";
			// 
			// labelIp
			// 
			this.labelIp.Location = new System.Drawing.Point(16, 24);
			this.labelIp.Name = "labelIp";
			this.labelIp.Size = new System.Drawing.Size(24, 16);
			this.labelIp.TabIndex = 14;
			this.labelIp.Text = "IP:";
			// 
			// textBoxIp
			// 
			this.textBoxIp.Location = new System.Drawing.Point(56, 16);
			this.textBoxIp.Name = "textBoxIp";
			this.textBoxIp.Size = new System.Drawing.Size(80, 19);
			this.textBoxIp.TabIndex = 13;
			this.textBoxIp.Text = "127.0.0.1";
			// 
			// buttonConnect
			// 
			this.buttonConnect.Location = new System.Drawing.Point(16, 16);
			this.buttonConnect.Name = "buttonConnect";
			this.buttonConnect.Size = new System.Drawing.Size(56, 23);
			this.buttonConnect.TabIndex = 17;
			this.buttonConnect.Text = "接続";
			this.buttonConnect.Click += new System.EventHandler(this.buttonConnect_Click);
			// 
			// buttonDisconnect
			// 
			this.buttonDisconnect.Enabled = false;
			this.buttonDisconnect.Location = new System.Drawing.Point(88, 16);
			this.buttonDisconnect.Name = "buttonDisconnect";
			this.buttonDisconnect.Size = new System.Drawing.Size(56, 23);
			this.buttonDisconnect.TabIndex = 18;
			this.buttonDisconnect.Text = "切断";
			this.buttonDisconnect.Click += new System.EventHandler(this.buttonDisconnect_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.buttonConnect);
			this.groupBox1.Controls.Add(this.buttonDisconnect);
			this.groupBox1.Location = new System.Drawing.Point(8, 0);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(288, 48);
			this.groupBox1.TabIndex = 32;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "コマンド";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(306, 320);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.groupBoxNet);
			this.Controls.Add(this.statusBar);
			this.Controls.Add(this.tabControl);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "PhidgetLauncher";
			this.tabControl.ResumeLayout(false);
			this.tabPageId.ResumeLayout(false);
			this.tabPageDebug.ResumeLayout(false);
			this.groupBoxNet.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownPort)).EndInit();
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region Messager
		public bool MessageEnabled
		{
			get{ return messageEnabled;}
		}

		/// <summary>
		/// Control.Invoke blocks until the status bar is updated on the UI thread; when called on
		/// that thread it runs directly.
		/// </summary>
		public void PrintStatus(string m, params object[] args)
		{
			statusMessage = string.Format(m, args);
			statusBar.Invoke(new EventHandler(this.StatusBarMessageUpdate));
		}
		public void PrintMessage(string m, params object[] args)
		{
			// From another thread, BeginInvoke runs this again on the UI thread without waiting, as
			// a receive thread stopped while the window closes would wait for ever; without the
			// window's handle (from the constructor, or once the window is closed) the log is
			// written here.
			if(InvokeRequired && IsHandleCreated)
			{
				BeginInvoke(new MethodInvoker(delegate { PrintMessage(m, args); }));
				return;
			}
			message = string.Format(m, args);
			TextBoxMessageUpdate(this, EventArgs.Empty);
		}

		public void PrintDebug(string m,  params object[] args)
		{
			// Reads the checkbox state at call time, so unticking it stops debug output at once.
			if(checkBoxMessage.Checked) PrintMessage(m, args);
		}

		public void PrintError(string m, params object[] args)
		{
			PrintMessage("Error: " + m, args);
		}

		private void StatusBarMessageUpdate(object sender, EventArgs e)
		{
			lock(this)
			{
				statusBar.Text = statusMessage;
			}
			statusBar.Update();
		}

		/// <summary>
		/// Newest message first: the new line is put in front of the text already there.
		/// </summary>
		private void TextBoxMessageUpdate(object sender, EventArgs e)
		{
			lock(this)
			{
				if(textBoxMessage.TextLength>TEXTBOX_CNT_MAX) textBoxMessage.Clear();
				textBoxMessage.Text = message + "\r\n" + textBoxMessage.Text;
			}
			textBoxMessage.Update();
		}

		public void SetCurrentId(string id){
			currentId = id;
			// Invoke updates the id box on the UI thread; a call made on that thread runs at once.
			textBoxId.Invoke(new EventHandler(this.TextBoxIdUpdate));
		}

		public string GetCurrentId(){
			return currentId;
		}

		private void TextBoxIdUpdate(object sender, EventArgs e)
		{
			lock(this)
			{
				// The "0" id is shown as "No Card".
				if(currentId=="0") textBoxId.Text = "No Card";
				else textBoxId.Text = currentId;
			}
			textBoxId.Update();
		}
		#endregion
		 
		/// <summary>
		/// Registers the id shown for the present tag. An id already in the list's first column is
		/// refused. Otherwise an Item with empty fields is added to the table when it is missing,
		/// and a row is added with an empty name, which a double-click can then set.
		/// </summary>
		private void buttonRegister_Click(object sender, System.EventArgs e)
		{
			string id = GetCurrentId();
			bool registered = false;
			foreach(ListViewItem item in listViewId.Items)
			{
				if(item.SubItems[0].Text == id)
				{
					registered = true;
					break;
				}
			}
			if(registered) 
			{
				string msg = "Error: IDは既に登録済みです．";
				PrintMessage(msg);
				PrintStatus(msg);
			}
			else	// registered == false
			{
				string msg = "IDを登録しました．";
				PrintMessage(msg);
				PrintStatus(msg);
		
				if(!itemHolder.ContainsKey(id))
				{
					Item item = new Item(id,"","","","","");
					itemHolder.Add(id, item);
				}

				// A single row with an empty id is replaced instead of kept beside the new one.
				if(listViewId.Items.Count==1 && 
					listViewId.Items[0].SubItems[0].Text=="")
				{
					string[] added = { id, "" };
					listViewId.Items[0] = new ListViewItem(added);
				}
				else
				{
					string[] added = { id, "" };
					listViewId.Items.Add(new ListViewItem(added));
				}

			}
		}

		/// <summary>
		/// Opens ItemForm on the stored Item, or on a blank one for an id not in the table. On OK
		/// the same Item object is put into the table and its name is shown in the second column.
		/// </summary>
		private void listViewId_DoubleClick(object sender, System.EventArgs e)
		{
			if (listViewId.SelectedItems.Count == 0) return;

			string key = listViewId.SelectedItems[0].SubItems[0].Text;
			Item item = null;
			if(itemHolder.ContainsKey(key)) item = (Item)itemHolder[key];
			else  item = new Item(key,"","","","","");

			ItemForm itemForm = new ItemForm(item);
			DialogResult result = itemForm.ShowDialog(this);
			if(result == DialogResult.OK)
			{
				if(itemHolder.ContainsKey(key)) itemHolder[key] = item;
				else itemHolder.Add(key, item);
				listViewId.SelectedItems[0].SubItems[1].Text =  item.name;
			}
			itemForm.Dispose();
		}

		/// <summary>
		/// Only the first selected row is taken; both the row and its table entry are removed.
		/// </summary>
		private void listViewId_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if(e.KeyCode == Keys.Delete)
			{
				if(listViewId.SelectedIndices.Count == 0) return;

				int index = listViewId.SelectedIndices[0];
				string key = listViewId.Items[index].SubItems[0].Text;

				if(listViewId.Items[index]!=null)
				{
					if(itemHolder.Contains(key))
						itemHolder.Remove(key);
					listViewId.Items.RemoveAt(index);
				}		
			}
		}

		/// <summary>
		/// "0" turns every row black; any other id turns its matching rows red and leaves the rest
		/// as they are, so a red row stays red until "0" arrives.
		/// </summary>
		private void SetListViewColor(string id){
			foreach(ListViewItem item in listViewId.Items)
			{
				if(id=="0") item.ForeColor = Color.Black;
				else if(item.SubItems[0].Text==id)
					item.ForeColor = Color.Red;
			}
		}

		/// <summary>
		/// Text that is not a valid IP address is logged and nothing else happens. After a
		/// successful connection the receive thread starts and the two buttons swap their enabled
		/// states.
		/// </summary>
		private void buttonConnect_Click(object sender, System.EventArgs e)
		{
			IPAddress ip;
			try
			{
				ip = IPAddress.Parse(textBoxIp.Text);
			}
			catch(FormatException ex)
			{
				PrintError("" + ex);
				return;
			}
			if(!Connect(ip, (int)numericUpDownPort.Value)) return;
			string msg = string.Format("PhidgetServerに接続しました.[{0}:{1}]", textBoxIp.Text, numericUpDownPort.Value);
			PrintStatus(msg);
			PrintMessage(msg);
			StartThread();

			buttonConnect.Enabled    = false;
			buttonDisconnect.Enabled = true ;
		}

		private void buttonDisconnect_Click(object sender, System.EventArgs e)
		{
			// The thread is stopped before the client is closed.
			StopThread();
			if(phidgetClient!=null) phidgetClient.Close();
			string msg = "PhidgetServerから切断しました";
			PrintStatus(msg);
			PrintMessage(msg);

			buttonConnect.Enabled    = true;
			buttonDisconnect.Enabled = false ;
		}

		private void checkBoxMessage_CheckedChanged(object sender, System.EventArgs e)
		{
			messageEnabled = checkBoxMessage.Checked;
			
		}

		private void checkBoxEvent_CheckedChanged(object sender, System.EventArgs e)
		{
			eventEnabled = checkBoxEvent.Checked;
		}



		private void SaveSettings()
		{
			StreamWriter sw = null;
			try
			{
				sw = new StreamWriter(settingFileName, false);
				// Writes one comment line, then one tab-separated line such as "100\tTrue\tFalse".
				sw.WriteLine("#Setting: IntervalTime, MessageEnabled, eventEnabled");
				sw.WriteLine(string.Format("{0}\t{1}\t{2}", rxThreadInterval, messageEnabled, eventEnabled));
			}
			catch (IOException e)
			{
				PrintError(e.ToString());
			}
			finally
			{
				if (sw != null)
				{
					sw.Close();
					sw = null;
				}
			}
		}

		/// <summary>
		/// Uses the first line that does not start with "#" and has at least three tab-separated
		/// fields. Without a file the defaults stay as they are.
		/// </summary>
		private void LoadSettings()
		{
			StreamReader sr = null;
			try
			{
				if (!File.Exists(settingFileName)) return;
				sr = new StreamReader(settingFileName);

				while (true)
				{
					string line = sr.ReadLine();
					if (line == null) break;
					if (line.StartsWith("#")) continue;
					string[] keta = line.Split('\t');
					if (keta.Length < 3) continue;

					rxThreadInterval = int.Parse(keta[0]);
					messageEnabled = bool.Parse(keta[1]);
					eventEnabled = bool.Parse(keta[2]);
					break;
				}

			}
			catch (IOException e)
			{
				PrintError(e.ToString());
			}
			finally
			{
				if (sr != null)
				{
					sr.Close();
					sr = null;
				}
			}
		}

		/// <summary>
		/// Writes one line per item with six tab-separated fields: id, name, start program, start
		/// options, end program and end options. The options are joined with Item.DELIMITER, and
		/// the regex removes the single delimiter at the front.
		/// </summary>
		private void SaveItems()
		{
			StreamWriter sw = new StreamWriter(itemFileName, false);
			try
			{
				foreach(Item item in itemHolder.Values)
				{
					if(item==null) break;
					
					string optStart = null;
					string optEnd = null;

					foreach (string option in item.optionsStart)
						optStart = optStart + Item.DELIMITER + option;
					foreach (string option in item.optionsEnd)
						optEnd = optEnd + Item.DELIMITER + option;
					
					optStart = Regex.Replace(optStart, "^" + Item.DELIMITER, "");
					optEnd = Regex.Replace(optEnd, "^" + Item.DELIMITER, "");

					string line = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", 
						item.id, item.name, item.programStart, optStart, 
						item.programEnd, optEnd);
					sw.WriteLine(line);
				}
			}
			catch(Exception e)
			{
				PrintError(e.ToString());
			}
			sw.Close();
		}

		/// <summary>
		/// Lines with fewer than three fields are skipped. A repeated id makes Hashtable.Add throw;
		/// the catch logs the error and no further lines are loaded.
		/// </summary>
		private void LoadItems()
		{
			if(!File.Exists(itemFileName)) return;

			StreamReader sr = new StreamReader(itemFileName);
			try
			{
				while(true)
				{
					string line = sr.ReadLine();
					if(line==null) break;
					
					string[] keta = line.Split('\t');
					if(keta.Length<3) continue;
					string id = keta[0];
					string name = keta[1];
					string programStart = keta[2];
					string optionsStart = keta[3];
					string programEnd = keta[4];
					string optionsEnd = keta[5];

					itemHolder.Add(id, new Item(id, name, programStart, optionsStart, programEnd, optionsEnd));

					if(listViewId.Items.Count == 1 && listViewId.Items[0].SubItems[0].Text=="")
					{
						string[] added = { id, "" };
						listViewId.Items[0] = new ListViewItem(added);
					}else{
						string[] added = { id, name };
						listViewId.Items.Add(new ListViewItem(added));
					}
				}
			}
			catch(Exception e)
			{
				PrintError(e.ToString());
			}
			sr.Close();
		}
		/// <summary>
		/// Windows Forms needs the UI thread to run in a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
