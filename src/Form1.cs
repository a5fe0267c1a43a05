/*
 * Shows countdown timers and one activity panel, each a Flash movie, stacked in this form, with a
 * trace log in an owned borderless window kept directly beneath it; all of it is driven by files
 * in the executable's folder. A half-second Windows Forms timer runs checkNewTasks, which stops
 * that timer, honours reset.txt, reads one delimited command from NewTask.txt, dispatches it and
 * restarts polling through InitTimer. Flash callbacks reach proxy_ExternalInterfaceCall and feed
 * UpdateTimer, ChangeView and ActivityButtonPressed, which write .timer files and
 * buttonPressed.txt under the gui_io.txt and venus_io.txt flag-file handshake. Sizes come from
 * resizeWindowDialog and vertical placement from SortTimers. The process exits when no process
 * named HxRun runs, or when no activity, timer or active trace remains.
 */
namespace Venus_Step_Tracker {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Text.RegularExpressions;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows.Forms;
    using AxShockwaveFlashObjects;
    using Flash.External;

    public class Form1: Form {
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;
        const int SW_MINIMIZE = 6;
        const int SW_RESTORE = 9;
        private IContainer components;
        private Button btn_Expand;
        private Button btn_Collapse;
        private AxShockwaveFlash swfActivity;

        /// <summary>
        /// IsIconic returns nonzero when the window is minimized; IsMinimized turns that into a
        /// bool.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int IsIconic(int hWnd);
        [DllImport("user32.dll")]
        static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// proxyActivity bridges the activity movie and is created once in the constructor; it
        /// shares proxy_ExternalInterfaceCall with the per-timer proxies.
        /// </summary>
        private static ExternalInterfaceProxy proxy, proxyActivity;
        /// <summary>
        /// Set by resizeWindowDialog: height is the cap SortTimers applies before turning on
        /// scrolling, width is the base form width before any scrollbar allowance.
        /// </summary>
        private ushort NormalFormHeight;
        private ushort NormalFormWidth;
        /// <summary>
        /// Keeps the process alive in CheckActiveElementsAndExit while the trace window is on, even
        /// with no timers and no activity.
        /// </summary>
        private bool TraceWindowActive;
        /// <summary>
        /// Fraction of the working-area width used for the form; size codes 1 and 2 overwrite it,
        /// while the window command sets it directly and passes code "0" so it is kept.
        /// </summary>
        private double wFactor;
        private string[] newTaskParams;
        private int hWnd;
        private int firstCharInLineIndex;
        private int currentLineIndex;
        private System.Windows.Forms.Timer timer1;
        /// <summary>
        /// Stays false until the first InitTimer, so the constructor's direct call to checkNewTasks
        /// skips Stop on a timer that does not exist yet.
        /// </summary>
        private bool timer1_init;

        /// <summary>
        /// Disposes designer components only on an explicit dispose; the Flash controls added at
        /// run time live in Controls and are disposed there or in UpdateTimer.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (this.components != null)) {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout; the constructor later moves and resizes swfActivity, and the two
        /// handlers wired here cancel every close request and keep the trace window attached when
        /// the form moves.
        /// </summary>
        private void InitializeComponent() {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
            this.btn_Expand = new Button();
            this.btn_Collapse = new Button();
            this.swfActivity = new AxShockwaveFlash();
            ((ISupportInitialize)(this.swfActivity)).BeginInit();
            this.SuspendLayout();
            // 
            // btn_Expand
            // 
            this.btn_Expand.BackColor = Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(255)))));
            this.btn_Expand.FlatAppearance.BorderColor = Color.LightSkyBlue;
            this.btn_Expand.FlatAppearance.BorderSize = 0;
            this.btn_Expand.FlatAppearance.MouseDownBackColor = Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.btn_Expand.FlatAppearance.MouseOverBackColor = Color.White;
            this.btn_Expand.FlatStyle = FlatStyle.Flat;
            this.btn_Expand.Location = new Point(12, 10);
            this.btn_Expand.Name = "btn_Expand";
            this.btn_Expand.Size = new Size(87, 23);
            this.btn_Expand.TabIndex = 3;
            this.btn_Expand.Text = "Expand All";
            this.btn_Expand.UseVisualStyleBackColor = false;
            this.btn_Expand.Click += new System.EventHandler(this.btn_Expand_Click_1);
            // 
            // btn_Collapse
            // 
            this.btn_Collapse.BackColor = Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(255)))));
            this.btn_Collapse.FlatAppearance.BorderColor = Color.LightSkyBlue;
            this.btn_Collapse.FlatAppearance.BorderSize = 0;
            this.btn_Collapse.FlatAppearance.MouseDownBackColor = Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.btn_Collapse.FlatAppearance.MouseOverBackColor = Color.White;
            this.btn_Collapse.FlatStyle = FlatStyle.Flat;
            this.btn_Collapse.Location = new Point(105, 10);
            this.btn_Collapse.Name = "btn_Collapse";
            this.btn_Collapse.Size = new Size(87, 23);
            this.btn_Collapse.TabIndex = 4;
            this.btn_Collapse.Text = "Collapse All";
            this.btn_Collapse.UseVisualStyleBackColor = false;
            this.btn_Collapse.Click += new System.EventHandler(this.btn_Collapse_Click_1);
            // 
            // swfActivity
            // 
            this.swfActivity.Enabled = true;
            this.swfActivity.Location = new Point(2, 2);
            this.swfActivity.Name = "swfActivity";
            this.swfActivity.OcxState = ((AxHost.State)(resources.GetObject("swfActivity.OcxState")));
            this.swfActivity.Size = new Size(427, 124);
            this.swfActivity.TabIndex = 6;
            this.swfActivity.TabStop = false;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(((int)(((byte)(205)))), ((int)(((byte)(220)))), ((int)(((byte)(235)))));
            this.ClientSize = new Size(842, 445);
            this.Controls.Add(this.btn_Collapse);
            this.Controls.Add(this.btn_Expand);
            this.Controls.Add(this.swfActivity);
            this.Name = "Form1";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Venus Step Tracker";
            this.TopMost = true;
            this.FormClosing += new FormClosingEventHandler(this.App_FormClosing);
            this.LocationChanged += new System.EventHandler(this.MoveChildForm);
            ((ISupportInitialize)(this.swfActivity)).EndInit();
            this.ResumeLayout(false);
        }
        /// <summary>
        /// Current pixel sizes, recomputed by resizeWindowDialog from the g_ reference values
        /// below.
        /// </summary>
        ushort timerHeight_big = 140;
        ushort timerHeight_small = 37;
        ushort timerWidth = 500;
        ushort activitySWFHeight = 114;
        ushort activityMsgHeight = 102;
        /// <summary>
        /// Reference sizes for a 500-pixel-wide layout; resizeWindowDialog scales each by vWidth /
        /// g_timerWidth and leaves these unchanged.
        /// </summary>
        ushort g_timerHeight_big = 140;
        ushort g_timerHeight_small = 37;
        ushort g_timerWidth = 500;
        ushort g_activitySWFHeight = 114;
        ushort g_activityMsgHeight = 102;
        /// <summary>
        /// True while the activity movie takes the top of the form; read by SortTimers and by the
        /// rule that picks small or big timer views.
        /// </summary>
        bool g_showingActivity = true;
        /// <summary>
        /// Serves both as the top margin and as the gap between stacked timers.
        /// </summary>
        ushort starting_Y_pos = 16;
        /// <summary>
        /// Last size code given to resizeWindowDialog; showTraceWindow re-applies it.
        /// </summary>
        string theDialogSize = "1";
        /// <summary>
        /// If reset.txt exists at the start of a pass, every timer is stopped, the activity hidden
        /// and the trace cleared, then the file is deleted.
        /// </summary>
        string resetFile = Path.GetDirectoryName(Application.ExecutablePath) + "\\reset.txt";
        string newTaskFile = Path.GetDirectoryName(Application.ExecutablePath) + "\\NewTask.txt";
        /// <summary>
        /// gui_io.txt exists while this side reads or writes exchange files; while venus_io.txt
        /// exists, no command is read and file writers here spin and wait.
        /// </summary>
        string GUIioFile = Path.GetDirectoryName(Application.ExecutablePath) + "\\gui_io.txt";
        string venus_ioFile = Path.GetDirectoryName(Application.ExecutablePath) + "\\venus_io.txt";
        string swfPath = Path.GetDirectoryName(Application.ExecutablePath) + "\\StepTracker_Timers.swf";
        string swfActivityPath = Path.GetDirectoryName(Application.ExecutablePath) + "\\StepTracker_Activity.swf";
        /// <summary>
        /// Captured once, so all sizing and centering follow the primary screen's working area at
        /// start-up.
        /// </summary>
        Rectangle workingRectangle = Screen.PrimaryScreen.WorkingArea;
        /// <summary>
        /// Kept in order of addition; SortTimers places the last entry highest, so the newest timer
        /// sits on top.
        /// </summary>
        List<FlashTimer> myTimers = new List<FlashTimer>();
        Form2 myFormTrace = new Form2();
        Color ColorTraceBg = Color.Lavender;
        Color ColorTraceBgHighlight = Color.LightSteelBlue;
        Color ColorTraceTime = Color.DimGray;
        Color ColorTraceText = Color.Black;
        string traceTitle = "StepTracker";
        /// <summary>
        /// Separates fields both in incoming command lines and in the files written back.
        /// </summary>
        string CustomDelimiter = "#!@!#";

        /// <summary>
        /// Order matters: resizeWindowDialog must set timerWidth and activitySWFHeight before the
        /// activity movie is sized, and the trace header must exist before any command can replace
        /// its title line.
        /// </summary>
        public Form1() {
            InitializeComponent();
            // Code "2" gives wFactor 0.8 and fills the scaled sizes used just below.
            resizeWindowDialog("2");
            this.swfActivity.Enabled = true;
            this.swfActivity.Location = new System.Drawing.Point(0, 0);
            this.swfActivity.Size = new System.Drawing.Size(timerWidth, activitySWFHeight);
            this.swfActivity.LoadMovie(0, swfActivityPath);
            // to match Flash movie settings
            this.swfActivity.ScaleMode = 1;
            this.swfActivity.AlignMode = 4;
            this.swfActivity.Visible = true;
            // Attached after LoadMovie so calls from the loaded activity movie reach the shared
            // handler.
            proxyActivity = new ExternalInterfaceProxy(this.swfActivity);
            proxyActivity.ExternalInterfaceCall += new ExternalInterfaceCallEventHandler(proxy_ExternalInterfaceCall);
            this.btn_Collapse.Visible = false;
            this.btn_Expand.Visible = false;
            Show();
            // Form2 stuff
            this.myFormTrace.FormBorderStyle = FormBorderStyle.None;
            // Making the trace window owned by this form keeps it with the form's window instead
            // of standing alone.
            this.myFormTrace.Owner = this;
            this.myFormTrace.rtb.BackColor = ColorTraceBg;
            this.myFormTrace.rtb_back.BackColor = ColorTraceBg;
            this.myFormTrace.rtb.Font = new Font("Calibri", 10);
            this.myFormTrace.Hide();
            string TimeFormat = "yyyy'-'MM'-'dd HH':'mm':'ss";
            // The header is two lines, a timestamp and a title; showTraceWindow replaces line
            // index 1, so this layout must hold.
            AppendColoredText(this.myFormTrace.rtb, ColorTraceText, String.Format("{0:" + TimeFormat + "}", DateTime.Now));
            this.myFormTrace.rtb.AppendText(Environment.NewLine);
            AppendColoredText(this.myFormTrace.rtb, ColorTraceText, "***** " + traceTitle + " *****");
            this.firstCharInLineIndex = this.myFormTrace.rtb.GetFirstCharIndexOfCurrentLine();
            this.currentLineIndex = this.myFormTrace.rtb.GetLineFromCharIndex(this.firstCharInLineIndex);
            // Starts with the activity hidden; HideActivity also runs SortTimers, giving the form
            // its initial stacked size.
            this.HideActivity();
            // The first pass runs synchronously; it ends in InitTimer, which starts the
            // half-second polling.
            checkNewTasks();
        }

        public static bool IsMinimized(int hWnd) {
            if (IsIconic(hWnd) == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Code "1" gives 50% of the working width, "2" gives 80%, and any other code keeps the
        /// current wFactor. Example with a 1920x1040 area and "2": vWidth 1536, activity height
        /// 1536*114/500 = 350, big timer 430, small timer 113, with integer division truncating
        /// each.
        /// </summary>
        void resizeWindowDialog(string newSize) {
            this.theDialogSize = newSize;
            if (newSize == "2") {
                this.wFactor = 0.8;
            }
            if (newSize == "1") {
                this.wFactor = 0.5;
            }
            ushort vWidth = (ushort)(this.workingRectangle.Width * this.wFactor);

            this.activitySWFHeight = (ushort)((vWidth * this.g_activitySWFHeight) / this.g_timerWidth);
            this.activityMsgHeight = (ushort)((vWidth * this.g_activityMsgHeight) / this.g_timerWidth);
            this.timerHeight_big = (ushort)((vWidth * this.g_timerHeight_big) / this.g_timerWidth);
            this.timerHeight_small = (ushort)((vWidth * this.g_timerHeight_small) / this.g_timerWidth);
            this.timerWidth = vWidth;

            // The form may grow to 80% of the working height; SortTimers shrinks it to its content
            // or caps it here and scrolls.
            ushort newHeight = (ushort)(this.workingRectangle.Height * 0.8);
            ushort newWidth = this.timerWidth;
            this.NormalFormHeight = newHeight;
            this.NormalFormWidth = newWidth;
            // Applies the new size and clears TopMost, which the designer had set.
            this.normalWindow();
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            // Centers horizontally, and vertically centers the form plus the 15% trace strip, then
            // shifts down by 5%. With a 1920x1040 area: x = (1920-1536)/2 = 192, y =
            // (1040-832-156)/2 + 52 = 78.
            this.DesktopLocation = new Point((this.workingRectangle.Width - newWidth) / 2, ((this.workingRectangle.Height - newHeight) - ((ushort)(this.workingRectangle.Height * 0.15))) / 2 + ((ushort)(this.workingRectangle.Height * 0.05)));
            this.LocateTraceWindow();
            // The trace window takes 15% of the working height at the form's width; rtb is inset
            // 21 by 22 pixels and rtb_back 1 by 2, so the back box frames the text box.
            this.myFormTrace.Height = (ushort)(this.workingRectangle.Height * 0.15);
            this.myFormTrace.Width = vWidth;
            this.myFormTrace.rtb.Width = vWidth - 21;
            this.myFormTrace.rtb.Height = this.myFormTrace.Height - 22;
            this.myFormTrace.rtb_back.Width = vWidth - 1;
            this.myFormTrace.rtb_back.Height = this.myFormTrace.Height - 2;
            this.swfActivity.Size = new System.Drawing.Size(timerWidth, activitySWFHeight);
            // Every timer goes back to the big height; callers re-stack afterwards through
            // SortTimers or toggleExpand.
            for (int i = myTimers.Count - 1; i >= 0; i--) {
                myTimers[i].flashInstance.Size = new System.Drawing.Size(timerWidth, timerHeight_big);
            }
        }

        // Initializes the Timer instance, sets its interval, 
        // and creates a tick event-handler method. The timer's 
        // Start method is called to begin the counter.
        public void InitTimer() {
            // A new Timer is made on every pass, since checkNewTasks ends with InitTimer after
            // stopping the previous one at its start.
            this.timer1 = new System.Windows.Forms.Timer();
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            this.timer1.Interval = 500; // 1/2 sec
            // Ticks run on the UI thread and the timer is stopped for the length of each pass, so
            // passes never overlap.
            this.timer1.Start();
            this.timer1_init = true;
        }

        private void timer1_Tick(object sender, EventArgs e) {
            this.checkNewTasks();
        }

        /// <summary>
        /// One polling pass: exit check, reset file, at most one command from NewTask.txt, then
        /// refresh of every timer's file and the exit check, and polling restarted.
        /// </summary>
        private void checkNewTasks() {
            if (this.timer1_init) {
                this.timer1.Stop();
            }
            // Ends the process at once when no process named HxRun is found, before any file is
            // touched.
            this.CheckRunControlWndState();
            if (File.Exists(this.resetFile)) {
                // IDs are copied first because UpdateTimer(..., false, ...) removes each entry
                // from myTimers while the loop runs.
                ArrayList myKeys = new ArrayList();
                for (int i = 0; i < this.myTimers.Count; i++) {
                    myKeys.Add(myTimers[i].timerID);
                }
                foreach (string i in myKeys) {
                    // Code 2 records "Stopped with a library command" in each timer's _finished
                    // file.
                    this.UpdateTimer(i, false, 2);
                }
                this.HideActivity();
                // The header is rebuilt exactly as in the constructor so the title line stays at
                // index 1.
                this.myFormTrace.rtb.Clear();
                this.myFormTrace.Hide();
                string TimeFormat = "yyyy'-'MM'-'dd HH':'mm':'ss";
                AppendColoredText(this.myFormTrace.rtb, ColorTraceText, String.Format("{0:" + TimeFormat + "}", DateTime.Now));
                this.myFormTrace.rtb.AppendText(Environment.NewLine);
                this.traceTitle = "StepTracker";
                AppendColoredText(this.myFormTrace.rtb, ColorTraceText, "***** " + this.traceTitle + " *****");
                // Deleted only after the reset finishes, so a failure partway leaves the file for
                // the next pass.
                File.Delete(resetFile);
            }
            // A command is read only when venus_io.txt is absent and NewTask.txt exists and is not
            // empty; an empty file is still being written and is left for a later pass.
            // gui_io.txt is created for the duration of the read and deleted once the command file
            // is gone, so the run software can tell this side is busy.
            if (!(File.Exists(this.venus_ioFile)) && (File.Exists(this.newTaskFile)) && new FileInfo(this.newTaskFile).Length > 0) {
                // Writing an empty string creates or truncates gui_io.txt, marking this side busy.
                using (StreamWriter sw = new StreamWriter(this.GUIioFile)) {
                    sw.Write("");
                }
                using (TextReader tr = new StreamReader(this.newTaskFile, Encoding.Default)) {
                    // Only the first line is used, split on the shared delimiter; none of its
                    // characters is special in a regex, so it splits literally. A command with
                    // fewer fields than its branch indexes throws IndexOutOfRangeException.
                    this.newTaskParams = Regex.Split(tr.ReadLine(), this.CustomDelimiter);
                }
                // Both files are removed right after reading, before the command runs, so a
                // failing command is not read again.
                File.Delete(this.newTaskFile);
                File.Delete(this.GUIioFile);
                // savetrace: field 1 is the target path for the plain-text trace.
                if (this.newTaskParams[0].ToLower() == "savetrace") {
                    this.SaveTraceText(this.newTaskParams[1]);
                }
                // trace: field 1 "on" shows the window with title field 2 and zoom code field 3;
                // any other value hides it.
                if (this.newTaskParams[0].ToLower() == "trace") {
                    if (this.newTaskParams[1].ToLower() == "on") {
                        this.TraceWindowActive = true;
                        this.showTraceWindow(true, this.NotNullString(this.newTaskParams[2]), Convert.ToInt32(this.newTaskParams[3]));
                    }
                    else {
                        this.TraceWindowActive = false;
                        this.showTraceWindow(false, "", 0);
                    }
                }
                if (this.newTaskParams[0].ToLower() == "customtrace") {
                    this.addToTrace(this.newTaskParams[1]);
                }
                if (this.newTaskParams[0].ToLower() == "customtracefile") {
                    FileInfo file = new FileInfo(this.newTaskParams[2]);
                    this.addToTrace(this.NotNullString(this.newTaskParams[1]) + "file://" + file.FullName.Replace(' ', '\u00A0'));
                }
                // activity: field 1 "-1" hides the panel; otherwise field 8 is the size code and
                // fields 1-7 are the icon code, two texts and four button labels.
                if (this.newTaskParams[0].ToLower() == "activity") {
                    if (this.newTaskParams[1] == "-1") {
                        this.g_showingActivity = false;
                        this.HideActivity();
                    }
                    else {
                        this.resizeWindowDialog(this.newTaskParams[8]);
                        this.g_showingActivity = true;
                        this.AddNewActivity(this.newTaskParams[1], this.newTaskParams[2], this.newTaskParams[3], this.newTaskParams[4], this.newTaskParams[5], this.newTaskParams[6], this.newTaskParams[7]);
                    }
                }
                // timer: field 1 "-1" stops the timer whose ID is field 5 with code 2; otherwise
                // field 10 is the size code and fields 1-9 are icon, two texts, stoppable flag,
                // ID, hours, minutes, seconds and title.
                if (this.newTaskParams[0].ToLower() == "timer") {
                    if (this.newTaskParams[1] == "-1") {
                        this.UpdateTimer(this.newTaskParams[5], false, 2);
                    }
                    else {
                        this.resizeWindowDialog(this.newTaskParams[10]);
                        this.AddNewTimer(this.newTaskParams[1], this.NotNullString(this.newTaskParams[2]), this.NotNullString(this.newTaskParams[3]), this.newTaskParams[4], this.newTaskParams[5], this.newTaskParams[6], this.newTaskParams[7], this.newTaskParams[8], this.newTaskParams[9]);
                    }
                }
                // window: fields 1-3 are x, y and width percent. "60" gives wFactor 0.6, kept
                // because code "0" matches neither branch in resizeWindowDialog; "0" keeps the
                // size, and an x or y of 0 keeps the current coordinate.
                if (this.newTaskParams[0].ToLower() == "window") {
                    if (this.newTaskParams[3] != "0") {
                        this.wFactor = Convert.ToDouble(this.newTaskParams[3]) / 100.0;
                        this.resizeWindowDialog("0");
                    }
                    this.SortTimers(); // os procedimentos de sizing e coordinates foram re-calculados na resizeWindowDialog
                    int x = Convert.ToInt32(this.newTaskParams[1]);
                    int y = Convert.ToInt32(this.newTaskParams[2]);
                    x = x == 0 ? this.Left : x;
                    y = y == 0 ? this.Top : y;
                    this.DesktopLocation = new Point(x, y);
                    this.LocateTraceWindow();
                }
                // kill: stops all timers and hides the activity like a reset, but leaves the trace
                // and its window as they are.
                if (this.newTaskParams[0].ToLower() == "kill") {
                    ArrayList myKeys = new ArrayList();
                    for (int i = 0; i < this.myTimers.Count; i++) {
                        myKeys.Add(myTimers[i].timerID);
                    }
                    foreach (string i in myKeys) {
                        this.UpdateTimer(i, false, 2);
                    }
                    this.HideActivity();
                }
                // Returns the form's scroll to the top after any command.
                this.VerticalScroll.Value = 0;
            }
            // check how many active timers are still there...
            this.CheckActiveElementsAndExit();
            this.InitTimer();
        }

        /// <summary>
        /// Calls UpdateTimer with TimerIsRunning true for each timer, which only rewrites its
        /// .timer file with fresh elapsed and remaining seconds, so these files refresh on every
        /// pass. Afterwards the process exits when no activity, no timer and no active trace
        /// remain.
        /// </summary>
        private void CheckActiveElementsAndExit() {
            for (int i = myTimers.Count - 1; i >= 0; i--) {
                this.UpdateTimer(myTimers[i].timerID, true, 0);
            }
            if (this.g_showingActivity == false && myTimers.Count == 0 && TraceWindowActive == false) {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Exits once no process named HxRun exists; the form cannot close itself otherwise, since
        /// every close request is cancelled.
        /// </summary>
        private void CheckRunControlWndState() {
            Process[] processArr = Process.GetProcessesByName("HxRun");
            if (processArr.Length > 0) return;
            Environment.Exit(0);
        }

        /// <summary>
        /// Shared by the activity movie and every timer movie. Finish carries a timer ID and end
        /// code (0 normal, 1 user); ChangeView carries an ID and "small" or other;
        /// ActivityButtonPressed carries name, index and text. Arguments are cast straight to
        /// string, and null is returned except for sayHello.
        /// </summary>
        private object proxy_ExternalInterfaceCall(object sender, ExternalInterfaceCallEventArgs e) {
            switch (e.FunctionCall.FunctionName) {
                case "sayHello": return true;
                case "ConnectNimbus":
                    return null;
                case "Finish":
                    // Stopped by user = 1
                    // Ended normally  = 0 
                    this.UpdateTimer((string)e.FunctionCall.Arguments[0], false, Convert.ToInt32(e.FunctionCall.Arguments[1]));
                    break;
                case "ChangeView":
                    this.ChangeView((string)e.FunctionCall.Arguments[0], (string)e.FunctionCall.Arguments[1]);
                    this.SortTimers();
                    break;
                case "ActivityButtonPressed":
                    this.ActivityButtonPressed((string)e.FunctionCall.Arguments[0], (string)e.FunctionCall.Arguments[1], (string)e.FunctionCall.Arguments[2]);
                    this.SortTimers();
                    break;
            }
            return null;
        }

        /// <summary>
        /// Finds the timer by case-insensitive ID and sets its height: "small" gives
        /// timerHeight_small, any other value the big height. It neither tells the movie nor
        /// re-stacks; callers do.
        /// </summary>
        private void ChangeView(string sTimerID, string ViewState) {
            int index = -1;
            for (int i = 0; i < this.myTimers.Count; i++) {
                if (String.Equals(myTimers[i].timerID, sTimerID, StringComparison.OrdinalIgnoreCase)) {
                    index = i;
                    break;
                }
            }
            if (ViewState == "small") {
                this.myTimers[index].flashInstance.Size = new System.Drawing.Size(timerWidth, timerHeight_small);
            }
            else {
                this.myTimers[index].flashInstance.Size = new System.Drawing.Size(timerWidth, timerHeight_big);
            }
        }

        /// <summary>
        /// Stacks the activity, the buttons (only with two or more timers) and the timers, then
        /// sizes the form. Example: margin 16 plus activity 350 gives 366; buttons at 366, then
        /// 366+23+25 = 414; minus 16 for the first timer gives 398, so the newest 113-high timer
        /// sits at 398, the next at 398+113+16 = 527.
        /// </summary>
        private void SortTimers() {
            this.AutoScroll = false;
            int curH = this.starting_Y_pos;
            bool overflow = false;
            ushort numberOfTimers = 0;
            if (this.g_showingActivity) {
                curH = curH + this.swfActivity.Height;
            }
            numberOfTimers = (ushort)this.myTimers.Count;
            if (numberOfTimers > 1) {
                this.btn_Expand.Visible = this.btn_Collapse.Visible = true;
                this.btn_Expand.Top = this.btn_Collapse.Top = curH;
                curH = curH + this.btn_Expand.Height + 25;
            }
            else {
                this.btn_Expand.Visible = this.btn_Collapse.Visible = false;
            }
            // The margin is subtracted once, and only when at least one timer exists.
            bool firstTimer = false;
            for (int i = myTimers.Count - 1; i >= 0; i--) {
                if (!firstTimer) {
                    curH = curH - this.starting_Y_pos;
                    firstTimer = true;
                }
                this.myTimers[i].flashInstance.Top = curH;
                curH = curH + myTimers[i].flashInstance.Height + this.starting_Y_pos;
            }
            Rectangle clientRectangle = this.RectangleToScreen(this.ClientRectangle);
            // Distance from the window's top edge to its client area, meaning title bar and
            // border; half of it is added to the content height.
            int borderWidth = clientRectangle.Top - this.Top;
            int vHeight = curH + (int)(borderWidth * 0.5);
            int vWidth = this.NormalFormWidth;
            // Content taller than NormalFormHeight caps the height, widens the form by the
            // scrollbar width plus 7 pixels and turns on AutoScroll.
            if (vHeight > this.NormalFormHeight) {
                vHeight = this.NormalFormHeight;
                vWidth = vWidth + SystemInformation.VerticalScrollBarWidth + 7;
                overflow = true;
            }
            this.Size = new System.Drawing.Size(vWidth, vHeight);
            if (overflow) {
                this.AutoScroll = true;
            }
            else {
                this.AutoScroll = false;
                overflow = false;
            }
            // The trace window follows the form's final width, scrollbar allowance included.
            this.myFormTrace.Width = vWidth;
            this.myFormTrace.rtb.Width = vWidth - 21;
            this.myFormTrace.rtb_back.Width = vWidth - 1;
            this.LocateTraceWindow();
            // apply changes to scroll
            this.VerticalScroll.Value = 0;
        }

        private void normalWindow() {
            this.Size = new System.Drawing.Size(this.NormalFormWidth, this.NormalFormHeight);
            this.TopMost = false;
        }

        /// <summary>
        /// Centers a form of the given size in the primary screen's working area.
        /// </summary>
        private void centerInDesktop(int formWidth, int formHeight) {
            this.DesktopLocation = new Point((this.workingRectangle.Width - formWidth) / 2, (this.workingRectangle.Height - formHeight) / 2);
        }

        /// <summary>
        /// Cancels every close request, so the window cannot be closed from its frame; the process
        /// ends only through Environment.Exit.
        /// </summary>
        private void App_FormClosing(object sender, FormClosingEventArgs e) {
            e.Cancel = true;
        }

        private void AddNewTimer(string iconIndex, string txt1, string txt2, string isStoppable, string sTimerID, string sHour, string sMin, string sSec, string title) {
            AxShockwaveFlash axSWF = new AxShockwaveFlash();
            ExternalInterfaceProxy myProxy = new ExternalInterfaceProxy(axSWF);
            myProxy.ExternalInterfaceCall += new ExternalInterfaceCallEventHandler(proxy_ExternalInterfaceCall);
            DateTime thisMoment = DateTime.Now;
            DateTime finishDate = thisMoment;
            finishDate = finishDate.AddSeconds(Convert.ToDouble(sSec));
            finishDate = finishDate.AddMinutes(Convert.ToDouble(sMin));
            finishDate = finishDate.AddHours(Convert.ToDouble(sHour));
            this.myTimers.Add(new FlashTimer {
                timerTitle = title,
                startDate = thisMoment,
                finishDate = finishDate,
                timerID = sTimerID,
                proxy = myProxy,
                flashInstance = axSWF
            });
            this.Controls.Add(axSWF);
            axSWF.Enabled = true;
            axSWF.Location = new System.Drawing.Point(0, 0);
            axSWF.Size = new System.Drawing.Size(timerWidth, timerHeight_big);
            axSWF.LoadMovie(0, swfPath);
            // to match Flash movie settings
            axSWF.ScaleMode = 1;
            axSWF.AlignMode = 4;
            string showBatt = "0";
            string showPuck = "0";
            // Codes 2 and 3 set showPuck and reduce iconIndex to "1"; code 1 sets showBatt only,
            // and any other code passes through with both flags "0".
            switch (iconIndex) {
                case "1": showBatt = "1"; showPuck = "0"; break;
                case "2": showBatt = "0"; showPuck = "1"; iconIndex = "1"; break;
                case "3": showBatt = "1"; showPuck = "1"; iconIndex = "1"; break;
            }
            // Called after LoadMovie with the ID of the entry just added.
            myProxy.Call("startTimer", this.myTimers[this.myTimers.Count - 1].timerID, sHour, sMin, sSec, iconIndex, showBatt, showPuck, title, txt1, txt2, isStoppable);
            // Small views are used with the activity plus two or more timers, or with three or
            // more timers: activity shown and 2 timers gives small, no activity and 2 timers gives
            // big.
            if ((this.g_showingActivity && this.myTimers.Count > 1) || (this.myTimers.Count > 2)) {
                this.toggleExpand("small");
            }
            else {
                this.toggleExpand("big");
            }
            this.SortTimers();
            this.addToTrace("Start " + title + " (Duration:" + sHour + "h:" + sMin + "m:" + sSec + "s) - " + txt2);
        }

        /// <summary>
        /// Finds the timer by case-insensitive ID; if none matches, dates are now and the title
        /// "title", and files are still written. With TimerIsRunning false it also removes and
        /// disposes the movie, re-lays out and writes &lt;ID&gt;_finished.timer with code 0, 1 or
        /// 2.
        /// </summary>
        private void UpdateTimer(string sTimerID, bool TimerIsRunning, int StoppedByUser) {
            string title = "title";
            int index = -1;
            for (int i = 0; i < this.myTimers.Count; i++) {
                if (String.Equals(myTimers[i].timerID, sTimerID, StringComparison.OrdinalIgnoreCase)) {
                    index = i;
                    break;
                }
            }
            DateTime thisMoment = DateTime.Now;
            DateTime startDate = DateTime.Now;
            DateTime finishDate = DateTime.Now;
            if (index != -1) {
                startDate = myTimers[index].startDate;
                finishDate = myTimers[index].finishDate;
                title = myTimers[index].timerTitle;
                if (!TimerIsRunning) {
                    this.Controls.Remove(this.myTimers[index].flashInstance);
                    this.myTimers[index].flashInstance.Dispose();
                    this.myTimers.RemoveAt(index);
                    if ((this.g_showingActivity && this.myTimers.Count > 1) || (this.myTimers.Count > 2)) {
                        this.toggleExpand("small");
                    }
                    else {
                        this.toggleExpand("big");
                    }
                    this.SortTimers();
                }
            }
            // Example for a 90-second timer stopped by the user after 30 s: elapsed 30, remaining
            // 60; ended normally (code 0): elapsed 90, remaining 0. Convert.ToInt32 rounds the
            // double seconds.
            TimeSpan t = thisMoment - startDate;
            int secondsElapsed = Convert.ToInt32(t.TotalSeconds);
            t = finishDate - thisMoment;
            int secondsRemaining = Convert.ToInt32(t.TotalSeconds);
            if (!TimerIsRunning && StoppedByUser == 0) {
                t = finishDate - startDate;
                secondsElapsed = Convert.ToInt32(t.TotalSeconds);
                secondsRemaining = 0;
            }
            if (secondsRemaining < 0) {
                secondsRemaining = 0;
            }
            while (File.Exists(this.venus_ioFile)) {};
            while (File.Exists(this.GUIioFile)) {};
            using (StreamWriter sw = new StreamWriter(this.GUIioFile)) {
                sw.Write("");
            }
            // Two lines: field names, then values joined with CustomDelimiter; secondsDuration is
            // the whole span from start to finish.
            using (StreamWriter sw2 = new StreamWriter(Path.GetDirectoryName(Application.ExecutablePath) + "\\" + sTimerID + ".timer")) {
                string TimeFormat = "yyyy'-'MM'-'dd HH':'mm':'ss";
                string newLine = "timerTitle" + this.CustomDelimiter +
                        "timerID" + this.CustomDelimiter +
                        "startDateTime" + this.CustomDelimiter +
                        "finishDateTime" + this.CustomDelimiter +
                        "secondsDuration" + this.CustomDelimiter +
                        "secondsElapsed" + this.CustomDelimiter +
                        "secondsRemaining";
                sw2.WriteLine(newLine);
                newLine = title + this.CustomDelimiter +
                        sTimerID + this.CustomDelimiter +
                        String.Format("{0:" + TimeFormat + "}", startDate) + this.CustomDelimiter +
                        String.Format("{0:" + TimeFormat + "}", finishDate) + this.CustomDelimiter +
                        Convert.ToInt32((finishDate - startDate).TotalSeconds) + this.CustomDelimiter +
                        secondsElapsed + this.CustomDelimiter +
                        secondsRemaining;
                sw2.WriteLine(newLine);
                sw2.Close();
            }
            if (!TimerIsRunning) {
                using (StreamWriter sw3 = new StreamWriter(Path.GetDirectoryName(Application.ExecutablePath) + "\\" + sTimerID + "_finished.timer")) {
                    String endMethod = " at " + String.Format("{0:u}", thisMoment);
                    String endedStatus = "0: Timer finished OK" + endMethod;
                    if (StoppedByUser == 1) {
                        endedStatus = "1: Stopped By the user" + endMethod;
                    }
                    if (StoppedByUser == 2) {
                        endedStatus = "2: Stopped with a library command" + endMethod;
                    }
                    sw3.WriteLine(endedStatus);
                    sw3.Close();
                }
                // Formats as hours, minutes and seconds, e.g. 3725 s gives 01h:02m:05s.
                TimeSpan ts = TimeSpan.FromSeconds(secondsElapsed);
                string elapsed = String.Format("{0:D2}h:{1:D2}m:{2:D2}s", ts.Hours, ts.Minutes, ts.Seconds);
                ts = TimeSpan.FromSeconds(secondsRemaining);
                string remaining = String.Format("{0:D2}h:{1:D2}m:{2:D2}s", ts.Hours, ts.Minutes, ts.Seconds);
                this.addToTrace("Finish " + title + " (Elapsed:" + elapsed + ",   Remaining:" + remaining + ")");
                this.VerticalScroll.Value = 0;
            }
            // Releasing the flag last tells the other side both files are complete.
            File.Delete(this.GUIioFile);
        }

        /// <summary>
        /// Resizes each timer, tells its movie through ExpandCollapse, then re-stacks once.
        /// </summary>
        private void toggleExpand(string ViewState) {
            for (int i = 0; i < this.myTimers.Count; i++) {
                this.ChangeView(myTimers[i].timerID, ViewState);
                this.myTimers[i].proxy.Call("ExpandCollapse", ViewState);
            }
            this.SortTimers();
        }

        private void btn_Expand_Click_1(object sender, EventArgs e) {
            this.toggleExpand("big");
        }

        private void btn_Collapse_Click_1(object sender, EventArgs e) {
            this.toggleExpand("small");
        }

        /// <summary>
        /// Hiding the activity frees its space at the top; SortTimers moves everything up.
        /// </summary>
        private void HideActivity() {
            this.g_showingActivity = false;
            this.swfActivity.Visible = false;
            this.SortTimers();
        }

        /// <summary>
        /// Unlike timers, an unknown icon code here shows with showBatt "1". Any non-empty label
        /// selects startActivityWithButtons; four empty labels give startActivity.
        /// </summary>
        private void AddNewActivity(string iconIndex, string txt1, string txt2, string btn1, string btn2, string btn3, string btn4) {
            this.g_showingActivity = true;
            this.swfActivity.Visible = true;
            string showBatt = "1";
            string showPuck = "0";
            switch (iconIndex) {
                case "1": showBatt = "1"; showPuck = "0"; break;
                case "2": showBatt = "0"; showPuck = "1"; iconIndex = "1"; break;
                case "3": showBatt = "1"; showPuck = "1"; iconIndex = "1"; break;
            }
            string btnTxt = btn1 + btn2 + btn3 + btn4;
            if (btnTxt.Length > 0) {
                proxyActivity.Call("startActivityWithButtons", iconIndex, showBatt, showPuck, txt1, txt2, btn1, btn2, btn3, btn4);
            }
            else {
                proxyActivity.Call("startActivity", iconIndex, showBatt, showPuck, txt1, txt2);
            }
            // g_showingActivity is true at this point, so small views follow from two or more
            // timers.
            if ((this.g_showingActivity && this.myTimers.Count > 1) || (this.myTimers.Count > 2)) {
                this.toggleExpand("small");
            }
            else {
                this.toggleExpand("big");
            }
            this.SortTimers();
            this.addToTrace(txt1);
        }

        /// <summary>
        /// Writes "index + delimiter + text" to buttonPressed.txt without a newline, replacing any
        /// earlier press, under the same flag handshake as UpdateTimer.
        /// </summary>
        private void ActivityButtonPressed(string activityName, string buttonIndex, string buttonText) {
            this.addToTrace(activityName + " - User pressed:" + buttonText);
            while (File.Exists(this.venus_ioFile)) {};
            while (File.Exists(this.GUIioFile)) { };
            using (StreamWriter sw = new StreamWriter(this.GUIioFile)) {
                sw.Write("");
            }
            using (StreamWriter sw2 = new StreamWriter(Path.GetDirectoryName(Application.ExecutablePath) + "\\buttonPressed.txt")) {
                string newLine = buttonIndex + this.CustomDelimiter + buttonText;
                sw2.Write(newLine);
                sw2.Close();
            }
            File.Delete(this.GUIioFile);
        }

        private void MoveChildForm(object sender, EventArgs e) {
            this.LocateTraceWindow();
        }

        /// <summary>
        /// Places the trace window directly below the form using its current height; called after
        /// every move or resize.
        /// </summary>
        private void LocateTraceWindow() {
            this.myFormTrace.DesktopLocation = new Point(this.Left, this.Top + this.Height);
        }

        /// <summary>
        /// Empty text is ignored; each entry goes on a new line as a gray [HH:mm:ss] stamp, then
        /// black text, then the last line is highlighted.
        /// </summary>
        private void addToTrace(string str) {
            if (str != "") {
                this.myFormTrace.rtb.AppendText(Environment.NewLine);
                AppendColoredText(this.myFormTrace.rtb, ColorTraceTime, "[" + DateTime.Now.ToString("HH:mm:ss") + "] ");
                AppendColoredText(this.myFormTrace.rtb, ColorTraceText, str);
                HighlightLastLine(this.myFormTrace.rtb, ColorTraceBgHighlight);
            }
        }

        /// <summary>
        /// Zoom codes 1-4 map to 1.0, 1.5, 2.0 and 3.0; other codes keep the current zoom. When no
        /// activity or timer is shown, the size is re-applied and the form re-stacked.
        /// </summary>
        private void showTraceWindow(bool showIt, string title, int zoomFactor) {
            if (showIt) {
                switch (zoomFactor) {
                    case 1: this.myFormTrace.rtb.ZoomFactor = 1.0f; break;
                    case 2: this.myFormTrace.rtb.ZoomFactor = 1.5f; break;
                    case 3: this.myFormTrace.rtb.ZoomFactor = 2.0f; break;
                    case 4: this.myFormTrace.rtb.ZoomFactor = 3.0f; break;
                }
                string[] lines = this.myFormTrace.rtb.Lines;
                // Replaces header line index 1 with the new title.
                lines[1] = "***** " + title + " ******";
                this.myFormTrace.rtb.Lines = lines;
                this.myFormTrace.Show();
                this.LocateTraceWindow();
            }
            else {
                this.myFormTrace.Hide();
            }
            if (!this.g_showingActivity && this.myTimers.Count == 0) {
                this.resizeWindowDialog(this.theDialogSize);
                this.SortTimers();
            }
        }

        /// <summary>
        /// Appends the text.
        /// </summary>
        /// <param name="box">The box.</param>
        /// <param name="color">The color.</param>
        /// <param name="text">The text.</param>
        private void AppendColoredText(RichTextBox box, Color color, string text) {
            // Offsets are read around AppendText so the color covers exactly the appended run.
            int start = box.TextLength;
            box.AppendText(text);
            int end = box.TextLength;
            // Textbox may transform chars, so (end-start) != text.Length
            box.Select(start, end - start);
            {
                box.SelectionColor = color;
            }
             box.SelectionLength = 0; // clear
        }

        /// <summary>
        /// Highlights last line of text on rich text box
        /// </summary>
        /// <param name="TextControl">Textbox</param>
        /// <param name="HighlightColor">Color to use to hightlight text</param>
        public void HighlightLastLine(RichTextBox TextControl, Color HighlightColor) {
            //Remove the empty lines at the end, keeping the colours of the text
            TextControl.Select(TextControl.Text.TrimEnd().Length, TextControl.TextLength);
            TextControl.SelectedText = "";

            //Set the selection start to zero
            TextControl.SelectionStart = 0;

            //Select all the text so no earlier line stays highlighted
            TextControl.SelectionLength = TextControl.TextLength;

            //Reset the background color so nothing is highlighted
            TextControl.SelectionBackColor = ColorTraceBg;

            //Get the last (non empty line)
            string LastLine = TextControl.Lines[TextControl.Lines.Count() - 1];

            //Get the start position of the last line
            int LastLineStart = TextControl.Text.LastIndexOf(LastLine);

            //Set the start of the selection to the start of the last line
            TextControl.SelectionStart = LastLineStart;

            //Extend the selection to the end of the text
            TextControl.SelectionLength = TextControl.Text.Length - 1;

            //Set the background color of the selection to the highlight color so the line will be highlighted
            TextControl.SelectionBackColor = HighlightColor;
            // Scrolls so the highlighted line is visible.
            this.myFormTrace.rtb.ScrollToCaret();
            //Clear the selection and highlighting
            TextControl.SelectionLength = 0;
        }

        /// <summary>
        /// The first alternative replaces a trailing run of dots, with any invalid characters
        /// before it, by one "_"; the second replaces each run of invalid characters by one "_".
        /// "a:b?.txt" becomes "a_b_.txt" and "name..." becomes "name_".
        /// </summary>
        static string MakeValidFileName(string name) {
            string invalidChars = Regex.Escape(new String(Path.GetInvalidFileNameChars()));
            string invalidRegStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalidChars);
            return Regex.Replace(name, invalidRegStr, "_");
        }

        /// <summary>
        /// Only the file-name part is sanitized; the directory is used as given, and saving as
        /// plain text drops the colors.
        /// </summary>
        private void SaveTraceText(string targetFile) {
            this.myFormTrace.rtb.SaveFile(Path.GetDirectoryName(targetFile) + "\\" + MakeValidFileName(Path.GetFileName(targetFile)), RichTextBoxStreamType.PlainText);
        }

        private string NotNullString(string str) {
            return Convert.ToString(str);
        }
    }
}
