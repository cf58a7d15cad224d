/*
 * Tests Program's install check and MainForm against the current user's registry record, a
 * per-test temporary folder, the shared log and port 8000 on the loopback address. Each test
 * instance saves the InstallPath value when it is built and puts it back in Dispose, so a test may
 * set or delete it freely. Log checks read only the bytes appended after an offset taken before
 * the run. Every form runs on one shared STA thread fed through a queue, and RunForm waits up to
 * 60 s for the form to close.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share the registry record, the log and port 8000, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiriTro.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Null when the key or the value is absent, in which case Dispose deletes the value rather
        /// than writing one.
        /// </summary>
        private readonly string _savedRecord;
        /// <summary>
        /// The GUID in "N" form makes the folder unique to this test instance.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "miritro-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Program.REG_PATH))
                if (k != null) _savedRecord = k.GetValue("InstallPath") as string;
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            SetRecord(_savedRecord);
            Directory.Delete(_dir, true);
        }

        private static void SetRecord(string installPath)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Program.REG_PATH))
            {
                // Passing false makes deleting a value that is already absent a no-op instead of
                // an error.
                if (installPath == null) k.DeleteValue("InstallPath", false);
                else k.SetValue("InstallPath", installPath);
                // Flush commits the change to the store right away, before the check or a child
                // process reads it.
                k.Flush();
            }
        }

        private static long LogLength()
        {
            // Gives 0 while no log exists, so LogSince then reads from the start.
            return File.Exists(Program.LogPath) ? new FileInfo(Program.LogPath).Length : 0;
        }

        private static string LogSince(long start)
        {
            // FileShare.ReadWrite lets the log be read while a writer may still hold it open.
            using (var fs = new FileStream(Program.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Skips what earlier runs wrote: with 1200 bytes before and 300 appended, only
                // those 300 are read.
                fs.Seek(start, SeekOrigin.Begin);
                return new StreamReader(fs).ReadToEnd();
            }
        }

        /// <summary>
        /// Mono's Windows Forms hands async continuations to the first thread that ran a form, so
        /// every form of the run goes on this one thread, as in the program.
        /// </summary>
        private static readonly BlockingCollection<Action> UiThread = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            // Runs queued actions one at a time in order, and blocks while the queue is empty.
            var ui = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); });
            // A background thread does not keep the test process alive once the tests end.
            ui.IsBackground = true;
            // Windows Forms needs an STA thread, and the apartment must be set before Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return work;
        }

        /// <summary>
        /// Runs MainForm as Main does behind the install check and returns the lines it logged: in
        /// self-test, or, given <paramref name="after35s"/>, outside it, where that looks at the
        /// form after 35 s and the test then closes it.
        /// </summary>
        private static string RunForm(Action<MainForm> after35s = null)
        {
            long start = LogLength();
            var run = new TaskCompletionSource<bool>();
            UiThread.Add(() =>
            {
                try
                {
                    // A null callback means self-test, where the form has to close itself.
                    var form = new MainForm(after35s == null);
                    // This timer ticks on the UI thread's message loop, which Application.Run
                    // below drives; 35 s is past the 30 s limit the timeout test relies on.
                    var look = new System.Windows.Forms.Timer { Interval = 35000 };
                    // Stopping first keeps the look to one tick; Close then lets Application.Run
                    // return.
                    look.Tick += delegate { look.Stop(); after35s(form); form.Close(); };
                    if (after35s != null) look.Start();
                    Application.Run(form);
                    run.SetResult(true);
                }
                catch (Exception e) { run.SetException(e); }
            });
            Assert.True(run.Task.Wait(TimeSpan.FromSeconds(60)), "the form did not close");
            return LogSince(start);
        }

        [Fact]
        public void Start_FromUninstalledFolder_LogsRejectedAndEnds()
        {
            SetRecord(null);
            long start = LogLength();
            // Runs the built program under mono as its own process, so Main's own install check
            // decides.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MiriTro.exe");
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --SelfTest") { UseShellExecute = false }))
                Assert.True(p.WaitForExit(60000), "the program did not end by itself");
            string log = LogSince(start);
            Assert.Contains("REJECTED | dir=" + Path.GetDirectoryName(exe), log);
            Assert.Contains("reason=未找到安装记录", log);
        }

        [Fact]
        public void CheckInstall_GivesEachReason_AndPassesAGoodRecord()
        {
            // Each step below clears one problem so the next reason shows; the marker's first line
            // is the signature and its second the folder.
            string marker = Path.Combine(_dir, Program.MARKER);
            string other = Path.Combine(Path.GetTempPath(), "elsewhere");

            SetRecord(null);
            Assert.StartsWith("未找到安装记录", Program.CheckInstall(_dir));
            SetRecord(other);
            Assert.StartsWith("当前目录", Program.CheckInstall(_dir));

            SetRecord(_dir);
            Assert.StartsWith("缺少安装标记文件", Program.CheckInstall(_dir));
            File.WriteAllLines(marker, new[] { "OTHER_SIG", _dir });
            Assert.Equal("安装标记无效", Program.CheckInstall(_dir));
            File.WriteAllLines(marker, new[] { Program.MARKER_SIG });
            Assert.Equal("安装标记与当前目录不匹配", Program.CheckInstall(_dir));
            File.WriteAllLines(marker, new[] { Program.MARKER_SIG, other });
            Assert.Equal("安装标记与当前目录不匹配", Program.CheckInstall(_dir));

            // Wrapped in spaces and quotes, upper-cased and with a trailing separator: for
            // /tmp/miritro-ab12 this writes " "/TMP/MIRITRO-AB12/" ", and the check must still
            // pass it.
            string written = " \"" + _dir.ToUpperInvariant() + Path.DirectorySeparatorChar + "\" ";
            SetRecord(written);
            File.WriteAllLines(marker, new[] { " " + Program.MARKER_SIG + " ", written });
            Assert.Null(Program.CheckInstall(_dir + Path.DirectorySeparatorChar));
        }

        [Fact]
        public void MainForm_ShowsLocalPage_AndReportsSelfTest()
        {
            // Answers exactly one request, with index.html from the test output folder.
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:8000/");
            server.Start();
            Task.Run(() =>
            {
                HttpListenerContext c = server.GetContext();
                byte[] page = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "index.html"));
                c.Response.OutputStream.Write(page, 0, page.Length);
                c.Response.Close();
            });
            string log;
            try { log = RunForm(); }
            finally { server.Close(); }

            Assert.Contains("NAVIGATE | http://127.0.0.1:8000/", log);
            Assert.Contains("NAV_OK | http://127.0.0.1:8000/", log);
            string png = Path.Combine(Path.GetTempPath(), "cynezo_selftest.png");
            Assert.Contains("SELFTEST_OK | null | png=" + png + " | core=", log);
            Assert.True(File.Exists(png));
        }

        [Fact]
        public void MainForm_FallsBackOnce_ThenShowsErrorPage()
        {
            // Nothing listens on port 8000 here, and the fallback host lies under the reserved
            // .example domain, so both loads fail.
            string log = RunForm();

            int fail = log.IndexOf("NAV_FAIL | http://127.0.0.1:8000/");
            int fallback = log.IndexOf("NAVIGATE_FALLBACK | https://music-server.example/");
            int remoteFail = log.IndexOf("NAV_FAIL | https://music-server.example/");
            int end = log.IndexOf("FAIL | 两种地址均加载失败");
            // The whole log is the failure message, so a wrong order shows every logged line.
            Assert.True(fail >= 0 && fail < fallback && fallback < remoteFail && remoteFail < end, log);
            // Equal first and last positions mean the fallback happened only once.
            Assert.Equal(fallback, log.LastIndexOf("NAVIGATE_FALLBACK"));
            Assert.DoesNotContain("NAV_OK", log);
        }

        [Fact]
        public void MainForm_GivesUpAfter30Seconds_WhenTheServiceNeverAnswers()
        {
            // Connections are queued by the listener but never accepted or answered, so the load
            // hangs until the program's own limit ends it.
            var silent = new TcpListener(IPAddress.Loopback, 8000);
            silent.Start();
            string log, shown;
            Control front = null;
            try
            {
                log = RunForm();
                // Controls[0] is the topmost control, read at 35 s, after the program has given
                // up.
                shown = RunForm(form => front = form.Controls[0]);
            }
            finally { silent.Stop(); }

            Assert.Contains("TIMEOUT | ", log);
            Assert.DoesNotContain("NAV_OK", log);
            // Outside self-test the timeout hint must stand in front of the browser to be seen.
            Assert.Contains("TIMEOUT | ", shown);
            Assert.IsType<Label>(front);
            Assert.StartsWith("加载超时", front.Text);
        }

        [Fact]
        public void MainForm_LogsInitFail_WhenTheBrowserDataFolderCannotBeMade()
        {
            string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string file = Path.Combine(_dir, "not-a-folder");
            File.WriteAllText(file, "");
            // Pointing the variable at a plain file means no folder can be created beneath it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", file);
            string log;
            try { log = RunForm(); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved); }

            Assert.Contains("INIT_FAIL | ", log);
            // This also rules out NAVIGATE_FALLBACK, which contains the same text.
            Assert.DoesNotContain("NAVIGATE", log);
        }
    }
}
