/*
 * Starts the app only when a per-user registry value and a marker file both point at the
 * executable's own folder, then hosts a web interface in a WebView2 form. Main runs CheckInstall
 * first; any non-null reason is logged and, outside self-test, shown as a warning before exiting.
 * MainForm creates the browser on Load, navigates to the local address, falls back once to the
 * remote address after a failed navigation, and shows an inline error page if both fail. A
 * 30-second timer and the shared _done flag let only one of timeout, failure or success finish the
 * run. In self-test mode the form logs the page state, saves a PNG and closes itself.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace MiriTro
{
    internal static class Program
    {
        public const string REG_PATH   = @"Software\MiriTro";
        public const string MARKER     = "install.marker";
        public const string MARKER_SIG = "CYNEZO_INSTALL_V1";
        public const string LOCAL_URL  = "http://127.0.0.1:8000";
        public const string REMOTE_URL = "https://music-server.example";
        public const string APP_TITLE  = "ralrelor";

        /// <summary>
        /// Rejections, failures and self-test results all go to this one file in the temp folder,
        /// so a run that never opens a window still leaves a record.
        /// </summary>
        public static string LogPath
        {
            get { return Path.Combine(Path.GetTempPath(), "cynezo_client_selftest.log"); }
        }

        public static void WriteLog(string line)
        {
            // Any write error is swallowed, so a locked or unwritable log never stops startup or
            // the UI.
            try { File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine); }
            catch { }
        }

        /// <summary>
        /// Builds a comparison key for a directory. Null becomes empty; whitespace and quotes are
        /// trimmed; the path is made absolute when possible; trailing separators are dropped; the
        /// result is lower-cased. Example: " \"C:\\App\\\" " becomes "c:\\app". If GetFullPath
        /// throws, the trimmed text is kept as it is.
        /// </summary>
        public static string Normalize(string dir)
        {
            if (dir == null) return "";
            string d = dir.Trim().Trim('"');
            try { d = Path.GetFullPath(d); } catch { }
            return d.TrimEnd('\\', '/').ToLowerInvariant();
        }

        /// <summary>安装合法性校验：注册表 InstallPath == 当前目录 且 标记文件存在且签名匹配。</summary>
        public static string CheckInstall(string dir)
        {
            string self = Normalize(dir);
            string reg = null;
            try
            {
                // OpenSubKey returns null for a missing key, which leaves reg null; that is
                // reported below as a missing record rather than as an exception.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REG_PATH))
                    if (k != null) reg = k.GetValue("InstallPath") as string;
            }
            catch (Exception e) { return "读取安装记录失败：" + e.Message; }

            if (string.IsNullOrEmpty(reg)) return "未找到安装记录（HKCU\\" + REG_PATH + "）";
            // Both sides go through Normalize, so differences in case, quoting or a trailing
            // backslash do not cause a mismatch.
            if (Normalize(reg) != self)    return "当前目录 \"" + self + "\" 与安装位置 \"" + Normalize(reg) + "\" 不一致";

            string mk = Path.Combine(self, MARKER);
            if (!File.Exists(mk))          return "缺少安装标记文件 " + MARKER;
            string[] lines;
            try { lines = File.ReadAllLines(mk); }
            catch (Exception e) { return "读取安装标记失败：" + e.Message; }
            // The trimmed first line must equal MARKER_SIG exactly. An empty file fails here,
            // before lines[1] is ever read.
            if (lines.Length == 0 || lines[0].Trim() != MARKER_SIG) return "安装标记无效";
            // The length test guards the index, so a one-line marker is rejected the same way as a
            // marker that names another folder.
            if (lines.Length < 2 || Normalize(lines[1]) != self)    return "安装标记与当前目录不匹配";
            return null; // 校验通过
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Any argument equal to --selftest, ignoring case, turns self-test on; all other
            // arguments are ignored.
            bool selftest = false;
            foreach (string a in args)
                if (a.Equals("--selftest", StringComparison.OrdinalIgnoreCase)) selftest = true;

            // BaseDirectory is the folder of the running executable, not the working directory, so
            // a shortcut's start-in folder has no effect on the check.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string err = CheckInstall(dir);
            if (err != null)
            {
                WriteLog("REJECTED | dir=" + dir + " | reason=" + err);
                // In self-test a rejection is only logged, so automated runs never block on a
                // dialog.
                if (!selftest)
                    MessageBox.Show("请通过安装程序安装后从桌面快捷方式启动", APP_TITLE,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Exceptions thrown from the form constructor or out of the message loop end here and
            // are logged as FATAL.
            try { Application.Run(new MainForm(selftest)); }
            catch (Exception e)
            {
                WriteLog("FATAL | " + e);
                if (!selftest) MessageBox.Show("启动失败：" + e.Message, APP_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    internal sealed class MainForm : Form
    {
        private readonly bool _selftest;
        private readonly WebView2 _web;
        private readonly Label _hint;
        /// <summary>
        /// Makes the fallback to the remote address happen at most once per run.
        /// </summary>
        private bool _triedRemote;
        /// <summary>
        /// Set by whichever path ends the run first: timeout, init failure, final navigation
        /// failure or success. After that, timer ticks and navigation events return at once.
        /// </summary>
        private bool _done;
        private readonly Timer _timeout;

        public MainForm(bool selftest)
        {
            _selftest = selftest;
            Text = Program.APP_TITLE;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1240, 820);
            MinimumSize = new Size(900, 620);
            BackColor = Color.FromArgb(8, 12, 20);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _hint = new Label();
            _hint.Dock = DockStyle.Fill;
            _hint.TextAlign = ContentAlignment.MiddleCenter;
            _hint.ForeColor = Color.FromArgb(160, 190, 215);
            _hint.Font = new Font("Microsoft YaHei UI", 11f);
            _hint.Text = "正在启动红枫音乐…";
            Controls.Add(_hint);

            _web = new WebView2();
            _web.Dock = DockStyle.Fill;
            // The browser stays hidden until its core is ready, so the hint label underneath it
            // can be seen.
            _web.Visible = false;
            Controls.Add(_web);
            _web.BringToFront();

            Load += OnLoaded;
            _timeout = new Timer();
            // The 30-second limit starts in OnLoaded and covers creating the environment plus both
            // navigation attempts.
            _timeout.Interval = 30000;
            _timeout.Tick += delegate
            {
                // The timer is not stopped here, so it keeps ticking; this check turns every later
                // tick into a no-op.
                if (_done) return;
                _done = true;
                Program.WriteLog("TIMEOUT | 30 秒内未完成页面加载 | url=" + SafeUrl());
                if (_selftest)
                {
                    Close();
                }
                else
                {
                    _hint.Text = "加载超时，请确认电脑端服务已启动（127.0.0.1:8000）后重新打开。";
                    _hint.Visible = true;
                    // The browser was brought to the front on creation and already shown, so the
                    // hint must come in front of it to be seen.
                    _hint.BringToFront();
                }
            };
        }

        private string SafeUrl()
        {
            // Reading Source before the core exists throws; the catch turns that into an empty
            // string in the log.
            try { return _web.CoreWebView2.Source; } catch { return ""; }
        }

        private async void OnLoaded(object sender, EventArgs e)
        {
            _timeout.Start();
            try
            {
                // Browser data lives under local app data rather than the install folder, so
                // cookies and cache persist across runs.
                string userData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MiriTro", "WebViewData");
                Directory.CreateDirectory(userData);
                // A null browser folder selects the installed WebView2 runtime. The environment
                // must be ready before EnsureCoreWebView2Async uses it.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData, null);
                await _web.EnsureCoreWebView2Async(env);

                var s = _web.CoreWebView2.Settings;
                s.IsStatusBarEnabled = false;
                s.AreDefaultScriptDialogsEnabled = true;

                // Both handlers are attached before the first Navigate, so the first completion
                // event cannot be missed.
                _web.CoreWebView2.NavigationCompleted += OnNavCompleted;
                _web.CoreWebView2.ProcessFailed += delegate(object o, CoreWebView2ProcessFailedEventArgs ev)
                {
                    Program.WriteLog("PROCESS_FAILED | " + ev.ProcessFailedKind);
                };

                _web.Visible = true;
                _hint.Visible = false;
                _web.CoreWebView2.Navigate(Program.LOCAL_URL + "/");
                Program.WriteLog("NAVIGATE | " + Program.LOCAL_URL + "/");
            }
            catch (Exception ex)
            {
                Program.WriteLog("INIT_FAIL | " + ex.Message);
                // The timer is stopped so a later tick cannot overwrite this error with the
                // timeout message.
                _timeout.Stop();
                _hint.Visible = true;
                _hint.Text = "初始化浏览器内核失败：" + ex.Message;
                if (_selftest) { _done = true; Close(); }
            }
        }

        private async void OnNavCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Once any path has finished, navigation events are ignored, including the completion
            // of the error page loaded with NavigateToString.
            if (_done) return;
            string url = SafeUrl();
            if (!e.IsSuccess)
            {
                Program.WriteLog("NAV_FAIL | " + url + " | " + e.WebErrorStatus);
                // The timer is not restarted, so both attempts share the original 30 seconds.
                if (!_triedRemote)
                {
                    _triedRemote = true;
                    _hint.Visible = true;
                    _hint.Text = "本地服务未响应，正在连接远程服务…";
                    _web.CoreWebView2.Navigate(Program.REMOTE_URL + "/");
                    Program.WriteLog("NAVIGATE_FALLBACK | " + Program.REMOTE_URL + "/");
                }
                else
                {
                    _timeout.Stop();
                    // _done is set before NavigateToString, so the error page's own completion
                    // event returns early.
                    _done = true;
                    const string ERRPAGE = @"<html><head><meta charset='utf-8'></head><body style='background:#080c14;color:#9fb6cd;font-family:Microsoft YaHei UI;display:flex;align-items:center;justify-content:center;height:100vh;margin:0;text-align:center'><div><h2 style='color:#7fd4ff'>暂时连不上红枫音乐服务</h2><p>请确认电脑端服务已启动，然后重新打开本程序。</p></div></body></html>";
                    _web.CoreWebView2.NavigateToString(ERRPAGE);
                    if (_selftest)
                    {
                        Program.WriteLog("FAIL | 两种地址均加载失败");
                        Close();
                    }
                }
                return;
            }

            _timeout.Stop();
            Program.WriteLog("NAV_OK | " + url);

            // 登录页可见时自动点击跳过按钮
            try
            {
                // The script is queued, not awaited. It waits 700 ms inside the page, then clicks
                // lgSkip only if loginPage has the show class. Script errors are swallowed in the
                // page.
                _web.CoreWebView2.ExecuteScriptAsync(
                    "setTimeout(function(){try{var lp=document.getElementById('loginPage');" +
                    "if(lp&&lp.classList.contains('show')){var k=document.getElementById('lgSkip');" +
                    "if(k)k.click();}}catch(e){}},700);");
            }
            catch { }

            // Normal runs end here and leave the page open.
            if (!_selftest) { _done = true; return; }

            try
            {
                // The 4.5-second wait lets the page and the 700 ms skip settle before the state is
                // sampled and captured.
                await Task.Delay(4500);
                // 检查登录页/主界面是否都渲染出来
                string info = await _web.CoreWebView2.ExecuteScriptAsync(@"(function(){function d(id){var e=document.getElementById(id);return e?getComputedStyle(e).display:'-'}return JSON.stringify({t:document.title,h:location.href,login:d('loginPage'),app:d('app'),play:d('playBtn'),cache:!!document.getElementById('cacheBtn'),now:(document.getElementById('nowTitle')||{}).textContent||'',rows:document.querySelectorAll('[data-id],.song,.item').length,body:(document.body.innerText||'').replace(/\s+/g,' ').slice(0,120)});})()");
                string png = Path.Combine(Path.GetTempPath(), "cynezo_selftest.png");
                try
                {
                    // A capture error replaces png with a capture_fail message, so the result line
                    // is still written.
                    using (FileStream fs = new FileStream(png, FileMode.Create, FileAccess.Write))
                        await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                }
                catch (Exception ex) { png = "capture_fail:" + ex.Message; }
                // ExecuteScriptAsync returns its result JSON-encoded, so the stringified object
                // shows up in the log as one quoted, escaped string.
                Program.WriteLog("SELFTEST_OK | " + info + " | png=" + png + " | core=" + _web.CoreWebView2.Environment.BrowserVersionString);
            }
            catch (Exception ex2)
            {
                Program.WriteLog("SELFTEST_SCRIPT_FAIL | " + ex2.Message);
            }
            _done = true;
            // Close runs from a separate 800 ms timer that stops itself on its first tick, so the
            // form closes only once, after this handler has returned.
            var quit = new Timer();
            quit.Interval = 800;
            quit.Tick += delegate { quit.Stop(); Close(); };
            quit.Start();
        }
    }
}
