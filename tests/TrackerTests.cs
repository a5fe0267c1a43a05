/*
 * Drives one shared Form1 through the same file handshake as the run software. Each command's
 * fields are joined with D and written to NewTask.txt between creating and deleting venus_io.txt.
 * A command counts as handled once NewTask.txt is gone and a no-op has run on the UI thread. The
 * static constructor starts HxRun and the UI thread only once, and tests reach the form only
 * through Invoke. xUnit calls Dispose after each test, so every test starts with no timers, no
 * status files and no button file.
 */
namespace Venus_Step_Tracker.Tests {
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using AxShockwaveFlashObjects;
    using Xunit;

    /// <summary>
    /// Drives one Form1 for the whole run, as the run software does: the HxRun stand-in runs, and
    /// each command is written into NewTask.txt beside the executable with the handshake.
    /// </summary>
    public class TrackerTests: IDisposable {
        /// <summary>
        /// Separates the fields of a command, and also the fields of a status row and of
        /// buttonPressed.txt.
        /// </summary>
        const string D = "#!@!#";
        const string FirstCommand = "trace" + D + "on" + D + "Tests" + D + "1";
        /// <summary>
        /// The exchange folder for NewTask.txt, gui_io.txt, reset.txt, buttonPressed.txt and the
        /// .timer files.
        /// </summary>
        static readonly string folder = Path.GetDirectoryName(Application.ExecutablePath);
        /// <summary>
        /// Static, because xUnit builds a new TrackerTests for every test while the process and
        /// form must last the whole run.
        /// </summary>
        static Process hxRun;
        static Form1 form;

        static TrackerTests() {
            string testDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            // For a BaseDirectory of /r/tests/bin/Debug/net10.0/, the trimmed path's parent is
            // named Debug, and the four ".." steps lead back to /r. That gives
            // /r/stubs/HxRun/bin/Debug/net10.0/HxRun. Without the TrimEnd, Parent would be net10.0
            // rather than Debug.
            string hxRunPath = Path.GetFullPath(Path.Combine(testDir, "../../../../stubs/HxRun/bin", new DirectoryInfo(testDir).Parent.Name, "net10.0/HxRun"));
            // Held with its input open, so it runs until the test process ends.
            hxRun = Process.Start(new ProcessStartInfo(hxRunPath, "\"" + folder + "\"") { UseShellExecute = false, RedirectStandardInput = true });
            // Written directly, without Send, because the first command must already be waiting
            // when Form1's constructor reads it, and there is no form yet to wait on.
            Write(FirstCommand);
            // The UI thread must not touch this class's fields while this initializer waits for it.
            Form1 created = null;
            Thread ui = new Thread(() => { created = new Form1(); Application.Run(created); });
            // A background thread, so its message loop does not keep the test process alive.
            ui.IsBackground = true;
            // WinForms controls and Application.Run need a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Invoke needs a created window handle, so Ui cannot be used before this point.
            WaitFor(() => created != null && created.IsHandleCreated);
            form = created;
        }

        public void Dispose() {
            // Kill stops every timer and hides the activity, as
            // KillStopsEveryTimerAndHidesTheActivity checks, so the next test starts from that
            // state.
            Send("kill");
            // Also removes the _finished.timer files, so Finished and StatusRow read only what the
            // current test produced.
            foreach (string file in Directory.GetFiles(folder, "*.timer").Concat(Directory.GetFiles(folder, "buttonPressed.txt"))) {
                File.Delete(file);
            }
        }

        static void Write(string command) {
            File.WriteAllText(Path.Combine(folder, "venus_io.txt"), "");
            File.WriteAllText(Path.Combine(folder, "NewTask.txt"), command);
            File.Delete(Path.Combine(folder, "venus_io.txt"));
        }

        /// <summary>
        /// Returns once Form1 has read the command and finished the pass that read it.
        /// </summary>
        static void Send(params string[] fields) {
            Write(String.Join(D, fields));
            // Form1 deleting NewTask.txt shows it has taken the command.
            WaitFor(() => !File.Exists(Path.Combine(folder, "NewTask.txt")));
            // Invoke returns only after the UI thread has run this no-op, which happens only after
            // the handler that read the command has returned.
            Ui(() => 0);
        }

        /// <summary>
        /// Minutes are always 0 and the group, plate and fifth field are fixed.
        /// TimerStartsItsMovieAndWritesItsStatusEachPass shows where each one lands among
        /// startTimer's arguments.
        /// </summary>
        static void SendTimer(string icon, string id, string hours, string seconds, string size) {
            Send("timer", icon, "Heating", "Plate A", "1", id, hours, "0", seconds, "Title " + id, size);
        }

        static void WaitFor(Func<bool> condition) {
            // Polls for at most 500 × 20 ms, about 10 s.
            for (int i = 0; i < 500 && !condition(); i++) {
                Thread.Sleep(20);
            }
            // Checks once more, so a timeout fails the test instead of letting it go on.
            Assert.True(condition());
        }

        static T Ui<T>(Func<T> f) {
            // Control.Invoke runs f on the UI thread, blocks until it returns, and rethrows what
            // it throws. The boxed result is cast back to T.
            return (T)form.Invoke(f);
        }

        static AxShockwaveFlash[] Timers() {
            // All timer movies, in Controls order. In the asserts, index 0 is the first timer
            // started that is still shown, for example I1 before I2.
            return Ui(() => form.Controls.OfType<AxShockwaveFlash>().Where(c => c.Name != "swfActivity").ToArray());
        }

        static AxShockwaveFlash Activity() {
            return Ui(() => (AxShockwaveFlash)form.Controls["swfActivity"]);
        }

        static Form2 TraceWindow() {
            // The trace window is the only form owned by Form1.
            return Ui(() => (Form2)form.OwnedForms[0]);
        }

        static string[] TraceLines() {
            return Ui(() => TraceWindow().rtb.Lines);
        }

        static string[] StatusRow(string id) {
            // Read on the UI thread, which rewrites the file on every pass.
            return Ui(() => File.ReadAllLines(Path.Combine(folder, id + ".timer")))[1].Split(new[] { D }, StringSplitOptions.None);
        }

        static string Finished(string id) {
            // Starts with the end code: 0 for a normal finish, 1 for a stop by the user, 2 for a
            // stop by command.
            return File.ReadAllText(Path.Combine(folder, id + "_finished.timer"));
        }

        static int Scaled(double factor, int designSize) {
            // Gives the expected pixel size. For example, a working width of 1920 at factor 0.8
            // gives 1536, and 1536 × 140 / 500 = 430 in integer division.
            return (ushort)(Screen.PrimaryScreen.WorkingArea.Width * factor) * designSize / 500;
        }

        [Fact]
        public void StartShowsTheWindowAndReadsTheFirstCommand() {
            Assert.True(Ui(() => form.Visible && TraceWindow().Visible));
            Assert.Equal("***** Tests ******", TraceLines()[1]);
            Assert.False(File.Exists(Path.Combine(folder, "NewTask.txt")));
            // A command file that is still empty is left for a later pass.
            File.WriteAllText(Path.Combine(folder, "NewTask.txt"), "");
            Thread.Sleep(1200);
            Assert.True(File.Exists(Path.Combine(folder, "NewTask.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "gui_io.txt")));
            // Send overwrites the empty file left above.
            Send("customtrace", "Written late");
            Assert.EndsWith("] Written late", TraceLines().Last());
        }

        [Fact]
        public void TimerStartsItsMovieAndWritesItsStatusEachPass() {
            SendTimer("1", "T2", "1", "0", "2");
            // Arguments run ID, hours, minutes, seconds, then three values that depend on the
            // icon, then title, group, plate and the fifth field.
            Assert.Equal("startTimer(T2, 1, 0, 0, 1, 1, 0, Title T2, Heating, Plate A, 1)", Timers().Single().Calls[0]);
            Assert.EndsWith("Start Title T2 (Duration:1h:0m:0s) - Plate A", TraceLines().Last());
            string[] row = StatusRow("T2");
            Assert.Equal(new[] { "Title T2", "T2", "3600" }, new[] { row[0], row[1], row[4] });
            // The file comes back because each pass rewrites it.
            File.Delete(Path.Combine(folder, "T2.timer"));
            WaitFor(() => File.Exists(Path.Combine(folder, "T2.timer")));
        }

        [Fact]
        public void TimerEndsFromItsMovie() {
            SendTimer("1", "T3", "0", "1", "2");
            // The stub's countdown calls Finish(T3, 0) after 1000 ms.
            WaitFor(() => File.Exists(Path.Combine(folder, "T3_finished.timer")));
            // Finish is raised by a UI-thread tick, so this waits for its handler to end before
            // the trace is read.
            Ui(() => 0);
            Assert.StartsWith("0: Timer finished OK", Finished("T3"));
            Assert.EndsWith("Finish Title T3 (Elapsed:00h:00m:01s,   Remaining:00h:00m:00s)", TraceLines().Last());
            Assert.Empty(Timers());
            SendTimer("1", "T3b", "1", "0", "2");
            // CallHost runs on the UI thread because the handler removes controls. Code 1 is a
            // stop by the user.
            Ui(() => Timers()[0].CallHost("Finish", "T3b", 1));
            Assert.StartsWith("1: Stopped By the user", Finished("T3b"));
            Assert.Empty(Timers());
        }

        [Fact]
        public void TimerMinusOneStopsTheTimerWhateverTheCase() {
            // Started as t4 but stopped as T4: the stop must find the timer regardless of case,
            // and the finished file takes the ID from the stop command.
            SendTimer("1", "t4", "1", "0", "2");
            Send("timer", "-1", "", "", "", "T4");
            Assert.StartsWith("2: Stopped with a library command", Finished("T4"));
            Assert.Empty(Timers());
        }

        [Fact]
        public void ActivityShowsWithOrWithoutButtonsAndHides() {
            // With any button text the activity uses startActivityWithButtons; with all four
            // empty, startActivity.
            Send("activity", "1", "Load plate", "Put it on the deck", "OK", "Cancel", "", "", "2");
            Assert.True(Ui(() => Activity().Visible));
            Assert.Equal("startActivityWithButtons(1, 1, 0, Load plate, Put it on the deck, OK, Cancel, , )", Activity().Calls.Last());
            Send("activity", "1", "Wait", "Heating", "", "", "", "", "2");
            Assert.Equal("startActivity(1, 1, 0, Wait, Heating)", Activity().Calls.Last());
            Send("activity", "-1");
            Assert.False(Ui(() => Activity().Visible));
        }

        [Fact]
        public void ActivityButtonPressedIsWrittenAndTraced() {
            Send("activity", "1", "Load plate", "", "OK", "Cancel", "", "", "2");
            // The movie passes title, button number and label. The file holds number D label, and
            // the trace line uses the label.
            Ui(() => Activity().CallHost("ActivityButtonPressed", "Load plate", "2", "Cancel"));
            Assert.Equal("2" + D + "Cancel", File.ReadAllText(Path.Combine(folder, "buttonPressed.txt")));
            Assert.EndsWith("Load plate - User pressed:Cancel", TraceLines().Last());
        }

        [Fact]
        public void TraceOnShowsTheTitleAndTraceOffHides() {
            Send("trace", "on", "Run 7", "2");
            Assert.True(Ui(() => TraceWindow().Visible));
            Assert.Equal("***** Run 7 ******", TraceLines()[1]);
            // Size 2 sets the trace zoom to 1.5.
            Assert.Equal(1.5f, Ui(() => TraceWindow().rtb.ZoomFactor));
            // With nothing else shown, trace off would end the program.
            Send("activity", "1", "Wait", "", "", "", "", "", "2");
            Send("trace", "off");
            Assert.False(Ui(() => TraceWindow().Visible));
            Send(FirstCommand);
        }

        [Fact]
        public void CustomTraceAddsLinesAndFileLinksOpen() {
            Send("customtrace", "Plate loaded");
            Assert.EndsWith("] Plate loaded", TraceLines().Last());
            string dir = Path.Combine(Path.GetTempPath(), "trace link");
            string script = Path.Combine(dir, "open.sh");
            Directory.CreateDirectory(dir);
            // Placed in a folder with a space so the U+00A0 substitution is tested. The script
            // records its run by touching a file named after itself.
            File.WriteAllText(script, "#!/bin/sh\ntouch \"$0.opened\"\n");
            // Process.Start on .NET defaults to UseShellExecute false and runs the file directly,
            // so the script needs its shebang and execute bit.
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            Send("customtracefile", "Log: ", script);
            string line = TraceLines().Last();
            Assert.EndsWith("Log: file://" + script.Replace(' ', '\u00A0'), line);
            string link = line.Substring(line.IndexOf("file://"));
            // OnLinkClicked is protected, so reflection raises LinkClicked as a click would, and
            // Form2's handler then starts the script.
            Ui(() => typeof(RichTextBox).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(TraceWindow().rtb, new object[] { new LinkClickedEventArgs(link) }));
            WaitFor(() => File.Exists(script + ".opened"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SaveTraceWritesPlainTextUnderACleanedName() {
            Send("customtrace", "Saved line");
            // A target ending in ".." is saved as "trace_", as plain text rather than RTF.
            Send("savetrace", Path.Combine(folder, "trace.."));
            string saved = Path.Combine(folder, "trace_");
            Assert.Contains("Saved line", File.ReadAllText(saved));
            Assert.DoesNotContain("{\\rtf", File.ReadAllText(saved));
            File.Delete(saved);
        }

        [Fact]
        public void WindowMovesAndResizes() {
            Send("activity", "1", "Wait", "", "", "", "", "", "2");
            Send("window", "100", "50", "60");
            Assert.Equal(new Point(100, 50), Ui(() => form.Location));
            Assert.Equal(Scaled(0.6, 500), Ui(() => form.Width));
            // The trace window is placed directly under the form, at the same left edge.
            Assert.Equal(new Point(100, 50 + Ui(() => form.Height)), Ui(() => TraceWindow().Location));
        }

        [Fact]
        public void KillStopsEveryTimerAndHidesTheActivity() {
            SendTimer("1", "K1", "1", "0", "2");
            SendTimer("1", "K2", "1", "0", "2");
            Send("activity", "1", "Wait", "", "", "", "", "", "2");
            Send("kill");
            Assert.StartsWith("2:", Finished("K1"));
            Assert.StartsWith("2:", Finished("K2"));
            Assert.Empty(Timers());
            Assert.False(Ui(() => Activity().Visible));
        }

        [Fact]
        public void ResetFileClearsEverything() {
            SendTimer("1", "R1", "1", "0", "2");
            Send("activity", "1", "Wait", "", "", "", "", "", "2");
            Send("customtrace", "Before reset");
            string reset = Path.Combine(folder, "reset.txt");
            File.WriteAllText(reset, "");
            // Form1 deletes reset.txt when it handles it; the no-op that follows waits for that
            // pass to end.
            WaitFor(() => !File.Exists(reset));
            Ui(() => 0);
            Assert.StartsWith("2:", Finished("R1"));
            Assert.Empty(Timers());
            Assert.False(Ui(() => Activity().Visible || TraceWindow().Visible));
            Assert.Equal(new[] { "***** StepTracker *****" }, TraceLines().Skip(1));
            Send(FirstCommand);
        }

        [Fact]
        public void ExpandCollapseButtonsAndChangeViewResizeTimers() {
            // Heights 140 and 37 at the size-2 factor of 0.8.
            int big = Scaled(0.8, 140), small = Scaled(0.8, 37);
            SendTimer("1", "L1", "1", "0", "2");
            SendTimer("1", "L2", "1", "0", "2");
            Assert.True(Ui(() => form.Controls["btn_Collapse"].Visible));
            Ui(() => { ((Button)form.Controls["btn_Collapse"]).PerformClick(); return 0; });
            Assert.Equal(new[] { small, small }, Timers().Select(t => t.Height));
            // Only L1 grows back, so ChangeView acts on the named timer alone.
            Ui(() => Timers()[0].CallHost("ChangeView", "L1", "big"));
            Assert.Equal(new[] { big, small }, Timers().Select(t => t.Height));
            // The newest timer is on top; the next one follows 16 pixels below it.
            Assert.Equal(Timers()[1].Bottom + 16, Timers()[0].Top);
            Ui(() => { ((Button)form.Controls["btn_Expand"]).PerformClick(); return 0; });
            Assert.Equal(new[] { big, big }, Timers().Select(t => t.Height));
        }

        [Fact]
        public void SayHelloAnswersTrue() {
            // sayHello gets true, and a function the host does not know gets null.
            Assert.Equal(true, Ui(() => Activity().CallHost("sayHello")));
            Assert.Null(Ui(() => Activity().CallHost("ConnectNimbus")));
        }

        [Fact]
        public void StatusRowReportsElapsedAndRemaining() {
            SendTimer("1", "S1", "1", "0", "2");
            string[] row = StatusRow("S1");
            // Ranges allow for a second or two passing between the start and the read.
            Assert.InRange(int.Parse(row[5]), 0, 2);
            Assert.InRange(int.Parse(row[6]), 3598, 3600);
            // A normal end reports the full duration, even when the movie ends early.
            Ui(() => Timers()[0].CallHost("Finish", "S1", 0));
            Assert.Equal(new[] { "3600", "3600", "0" }, StatusRow("S1").Skip(4));
            // Stopped after its finish time, the remaining time is 0, not negative.
            SendTimer("1", "S2", "0", "1", "2");
            // The 2 s sleep on the UI thread delays the 1 s countdown tick, so Finish(S2, 1)
            // arrives first. The late tick then finds the movie off the form and stays silent. The
            // row reads duration 1, elapsed 2, remaining 0.
            Ui(() => { Thread.Sleep(2000); return Timers()[0].CallHost("Finish", "S2", 1); });
            Assert.Equal(new[] { "1", "2", "0" }, StatusRow("S2").Skip(4));
        }

        [Fact]
        public void IconsMapDifferentlyForTimersAndActivities() {
            SendTimer("2", "I1", "1", "0", "2");
            SendTimer("4", "I2", "1", "0", "2");
            // Timer icon 2 gives the values 1, 0, 1, and icon 4 gives 4, 0, 0. For an activity,
            // icon 4 gives 4, 1, 0 instead.
            Assert.StartsWith("startTimer(I1, 1, 0, 0, 1, 0, 1,", Timers()[0].Calls[0]);
            Assert.StartsWith("startTimer(I2, 1, 0, 0, 4, 0, 0,", Timers()[1].Calls[0]);
            Send("activity", "4", "Wait", "", "", "", "", "", "2");
            Assert.StartsWith("startActivity(4, 1, 0,", Activity().Calls.Last());
        }

        [Fact]
        public void TimersCollapseWithAnActivityAndTwoTimersOrWithThree() {
            int big = Scaled(0.8, 140), small = Scaled(0.8, 37);
            Send("activity", "1", "Wait", "", "", "", "", "", "2");
            SendTimer("1", "C1", "1", "0", "2");
            // With an activity shown, one timer stays big; a second one makes both small.
            Assert.Equal(new[] { big }, Timers().Select(t => t.Height));
            SendTimer("1", "C2", "1", "0", "2");
            Assert.Equal(new[] { small, small }, Timers().Select(t => t.Height));
            Send("activity", "-1");
            SendTimer("1", "C3", "1", "0", "2");
            Assert.Equal(new[] { small, small, small }, Timers().Select(t => t.Height));
            // Down to two timers with no activity, both are big again.
            Send("timer", "-1", "", "", "", "C3");
            Assert.Equal(new[] { big, big }, Timers().Select(t => t.Height));
        }

        [Fact]
        public void DialogSizeSetsTheWidthOrKeepsTheLastPercentage() {
            SendTimer("1", "W1", "1", "0", "1");
            // Size 1 gives 0.5 and size 2 gives 0.8. Size 3 keeps the 65 percent set by the window
            // command.
            Assert.Equal(Scaled(0.5, 500), Timers()[0].Width);
            SendTimer("1", "W2", "1", "0", "2");
            Assert.Equal(Scaled(0.8, 500), Timers()[0].Width);
            Send("window", "0", "0", "65");
            SendTimer("1", "W3", "1", "0", "3");
            Assert.Equal(Scaled(0.65, 500), Timers()[0].Width);
        }

        [Fact]
        public void HarmlessMistakesChangeNothing() {
            int lines = TraceLines().Length;
            Send("customtrace", "");
            Assert.Equal(lines, TraceLines().Length);
            // Size 3 gives zoom 2.0, and size 7 then leaves it unchanged.
            Send("trace", "on", "Tests", "3");
            Send("trace", "on", "Tests", "7");
            Assert.Equal(2.0f, Ui(() => TraceWindow().rtb.ZoomFactor));
            Send("window", "120", "70", "0");
            Point location = Ui(() => form.Location);
            int width = Ui(() => form.Width);
            // A window command with percentage 0 leaves both location and width as they were.
            Send("window", "0", "0", "0");
            Assert.Equal(location, Ui(() => form.Location));
            Assert.Equal(width, Ui(() => form.Width));
            Send(FirstCommand);
        }
    }
}
