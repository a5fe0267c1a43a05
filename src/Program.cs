namespace Venus_Step_Tracker {
    using System;
    using System.Windows.Forms;

    static class Program {
        /// <summary>
        /// Form1 shows itself and reads the first command from NewTask.txt in its constructor.
        /// </summary>
        [STAThread]
        static void Main() {
            Application.Run(new Form1());
        }
    }
}
