namespace Venus_Step_Tracker {
    using System.Diagnostics;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// The trace window. Form1 owns it, sets its colours, font and sizes, and shows, hides and
    /// places it.
    /// </summary>
    public class Form2: Form {
        public RichTextBox rtb;
        public RichTextBox rtb_back;

        public Form2() {
            InitializeComponent();
        }

        private void InitializeComponent() {
            this.rtb = new RichTextBox();
            this.rtb_back = new RichTextBox();
            this.SuspendLayout();
            // 
            // rtb
            // 
            this.rtb.BorderStyle = BorderStyle.None;
            this.rtb.Location = new Point(10, 10);
            this.rtb.Name = "rtb";
            this.rtb.TabIndex = 0;
            this.rtb.LinkClicked += new LinkClickedEventHandler(this.rtb_LinkClicked);
            // 
            // rtb_back
            // 
            this.rtb_back.BorderStyle = BorderStyle.FixedSingle;
            this.rtb_back.Location = new Point(0, 0);
            this.rtb_back.Name = "rtb_back";
            this.rtb_back.TabStop = false;
            // 
            // Form2
            // 
            this.Controls.Add(this.rtb);
            this.Controls.Add(this.rtb_back);
            this.Name = "Form2";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "Trace";
            this.ResumeLayout(false);
        }

        private void rtb_LinkClicked(object sender, LinkClickedEventArgs e) {
            // customtracefile writes the path with its spaces as U+00A0 so the link is not cut.
            Process.Start(e.LinkText.Replace("file://", "").Replace('\u00A0', ' '));
        }
    }
}
