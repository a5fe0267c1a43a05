// Stand-in for the run software: its process is named HxRun, as the tracker expects, and it sends
// each line of its input to the tracker as a command, with the tracker's file handshake.
namespace HxRun {
    using System;
    using System.IO;
    using System.Threading;

    static class Program {
        /// <summary>
        /// The argument is the tracker's folder. Ends when the input ends.
        /// </summary>
        static void Main(string[] args) {
            string folder = args[0];
            string newTaskFile = Path.Combine(folder, "NewTask.txt");
            string GUIioFile = Path.Combine(folder, "gui_io.txt");
            string venus_ioFile = Path.Combine(folder, "venus_io.txt");
            string line;
            while ((line = Console.ReadLine()) != null) {
                // The tracker is busy, or has not read the last command yet.
                while (File.Exists(GUIioFile) || File.Exists(newTaskFile)) {
                    Thread.Sleep(50);
                }
                File.WriteAllText(venus_ioFile, "");
                File.WriteAllText(newTaskFile, line + Environment.NewLine);
                File.Delete(venus_ioFile);
            }
        }
    }
}
