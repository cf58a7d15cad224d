/*
 * Stand-in for the WebView2 browser, compiled in place of the NuGet package Microsoft.Web.WebView2
 * where the WebView2 runtime can't run (Mono on Linux: the package's Core loads the Windows-only
 * WebView2Loader.dll). It is no renderer and holds only what src/Program.cs uses. Navigate fetches
 * the address for real in the background and raises NavigationCompleted on the control's UI thread;
 * the control paints the text of the page it holds, tags left out. There is no script engine, so
 * ExecuteScriptAsync answers "null", and no browser process, so ProcessFailed is never raised.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus { Unknown, HostNameNotResolved, CannotConnect, ErrorHttpInvalidServerResponse }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited }

    public enum CoreWebView2CapturePreviewImageFormat { Png }

    public sealed class CoreWebView2EnvironmentOptions
    {
    }

    public sealed class CoreWebView2Environment
    {
        public string BrowserVersionString
        {
            // A fixed text here, where the real property gives the installed runtime's version.
            get { return "stand-in"; }
        }

        /// <summary>
        /// All three arguments are ignored and nothing is made on disk, so this never fails, unlike
        /// the real method, which uses them to find the runtime and user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        /// <summary>
        /// Both start false and change nothing here, whereas the real settings start true and
        /// govern the status bar and script dialogs.
        /// </summary>
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public sealed class CoreWebView2
    {
        private readonly WinForms.WebView2 _owner;

        internal CoreWebView2(WinForms.WebView2 owner, CoreWebView2Environment environment)
        {
            _owner = owner;
            Environment = environment;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Environment Environment { get; private set; }
        public string Source { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable 67
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67

        public void Navigate(string uri)
        {
            Task.Run(delegate
            {
                var args = new CoreWebView2NavigationCompletedEventArgs();
                string html = null;
                try
                {
                    // No timeout of its own: a server that never answers leaves the navigation
                    // pending, as in a browser.
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Timeout = Timeout.Infinite;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        html = reader.ReadToEnd();
                    args.IsSuccess = true;
                }
                catch (WebException ex)
                {
                    args.WebErrorStatus =
                        ex.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved :
                        ex.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect :
                        ex.Status == WebExceptionStatus.ProtocolError ? CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse :
                        CoreWebView2WebErrorStatus.Unknown;
                }
                catch (Exception) { args.WebErrorStatus = CoreWebView2WebErrorStatus.Unknown; }
                Complete(uri, html, args);
            });
        }

        public void NavigateToString(string htmlContent)
        {
            Complete(Source, htmlContent, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult("null");
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var bmp = new Bitmap(Math.Max(1, _owner.Width), Math.Max(1, _owner.Height)))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    _owner.PaintPage(g);
                bmp.Save(imageStream, ImageFormat.Png);
            }
            return Task.FromResult(0);
        }

        private void Complete(string uri, string html, CoreWebView2NavigationCompletedEventArgs args)
        {
            // Raised later on the UI thread, as the real control does; a control that is gone by
            // then (its form closed) gets nothing.
            try
            {
                _owner.BeginInvoke((MethodInvoker)delegate
                {
                    Source = uri;
                    if (html != null) _owner.ShowPage(html);
                    var handler = NavigationCompleted;
                    if (handler != null) handler(this, args);
                });
            }
            catch (InvalidOperationException) { }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private string _pageText = "";

        public WebView2()
        {
            BackColor = Color.White;
            ForeColor = Color.Black;
        }

        /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Completes at once and never fails in this stub, while the real call starts a browser
        /// process and can fail.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.FromResult(0);
        }

        internal void ShowPage(string html)
        {
            string text = Regex.Replace(html, @"<(script|style|head)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(br|/p|/div|/h\d|/li|/tr|/button|/header|/section)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
            _pageText = Regex.Replace(Regex.Replace(text, @"[ \t\r]+", " "), @"\s*\n\s*", "\n").Trim();
            Invalidate();
        }

        internal void PaintPage(Graphics g)
        {
            g.Clear(BackColor);
            using (var brush = new SolidBrush(ForeColor))
                g.DrawString(_pageText, Font, brush, new RectangleF(12, 12, Width - 24, Height - 24));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            PaintPage(e.Graphics);
            base.OnPaint(e);
        }
    }
}
