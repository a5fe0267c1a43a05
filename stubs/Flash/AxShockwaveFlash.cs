// Stand-in for the Shockwave Flash ActiveX control, which cannot run here. It plays no movie:
// it shows the loaded movie's path and the last call it received, and, as the timer movie does,
// calls the host's Finish(ID, 0) once a started timer has run out.
namespace AxShockwaveFlashObjects {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class AxShockwaveFlash: Control, ISupportInitialize {
        private string movie = "";
        private Timer countdown;
        public List<string> Calls = new List<string>();
        public AxHost.State OcxState;
        public int ScaleMode;
        public int AlignMode;

        /// <summary>
        /// Raised when the movie calls a function of the host; the handler returns the answer.
        /// </summary>
        internal event Func<string, object[], object> FlashCall;

        public void BeginInit() {
        }

        public void EndInit() {
        }

        public void LoadMovie(int layer, string url) {
            this.movie = url;
            this.Invalidate();
        }

        /// <summary>
        /// The movie's side: calls the host's function, as the movie does when one of its buttons
        /// is pressed, and returns the host's answer.
        /// </summary>
        public object CallHost(string functionName, params object[] arguments) {
            return this.FlashCall == null ? null : this.FlashCall(functionName, arguments);
        }

        /// <summary>
        /// A call from the host to a function of the movie.
        /// </summary>
        internal object CallFunction(string functionName, object[] arguments) {
            this.Calls.Add(functionName + "(" + String.Join(", ", arguments) + ")");
            this.Invalidate();
            if (functionName == "startTimer") {
                // startTimer(ID, hours, minutes, seconds, ...)
                double seconds = Convert.ToDouble(arguments[1]) * 3600 + Convert.ToDouble(arguments[2]) * 60 + Convert.ToDouble(arguments[3]);
                this.countdown = new Timer();
                this.countdown.Interval = Math.Max(1, (int)(seconds * 1000));
                this.countdown.Tick += delegate {
                    this.countdown.Stop();
                    // A movie taken off the form has stopped playing.
                    if (this.Parent != null) {
                        this.CallHost("Finish", arguments[0], 0);
                    }
                };
                this.countdown.Start();
            }
            return null;
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            string lastCall = this.Calls.Count > 0 ? this.Calls[this.Calls.Count - 1] : "";
            e.Graphics.DrawString(this.movie + Environment.NewLine + lastCall, this.Font, Brushes.Black, this.ClientRectangle);
        }
    }
}
