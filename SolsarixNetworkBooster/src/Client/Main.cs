/*
 * Hosts the client's web UI in a WinForms window with a WebView2 control, serving page files
 * either from a zip archive read out of res.dll or from a folder mapped to the virtual host
 * solsarix. The constructor picks the resource source and sizes the still-hidden form. Main_Load
 * then builds the WebView2 environment, wires request handling, console forwarding and the Interop
 * host object, and navigates; the first completed navigation makes the form visible. Window chrome
 * follows the launch border setting and the orbit shell flag, and closing checks the saved close
 * action and the boosting flag before the window goes away.
 */
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Solsarix.Network.Booster.Client.Models;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace Solsarix.Network.Booster.Client
{
    public class Main : Form, IDisposable
    {
        /// <summary>
        /// Created in Main_Load and exposed to page script as the host object Solsarix; it is null
        /// until the form has loaded.
        /// </summary>
        public Interop? InteropObject;

        internal Microsoft.Web.WebView2.WinForms.WebView2 WebView2 => webView21;

        /// <summary>
        /// Read here only by FormClosing: when true and the exit has not been confirmed, closing
        /// asks the user first.
        /// </summary>
        internal bool isBoosting;

        // 无边框窗体：给窗口类加上 CS_DROPSHADOW 阴影
        protected override CreateParams CreateParams
        {
            // WinForms reads this only when it creates the native window, so the drop shadow
            // depends on the border setting at handle creation; orbit windows keep the default
            // class style.
            get
            {
                if (Program.OrbitShell)
                    return base.CreateParams;
                var cp = base.CreateParams;
                if (Program.LaunchSettings.Border == LaunchBorder.NoBorder)
                {
                    unchecked
                    {
                        cp.ClassStyle |= CS_DROPSHADOW;
                    }
                }
                return cp;
            }
        }

        const int CS_DROPSHADOW = 0x00020000;

        // ===== DWM 属性 =====
        // 官方文档：<https://learn.microsoft.com/en-us/windows/win32/api/dwmapi/nf-dwmapi-dwmsetwindowattribute>

        [DllImport("dwmapi.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        internal static extern void DwmSetWindowAttribute(
            nint hwnd, int attribute, ref int pvAttribute, int cbAttribute);

        /// <summary>
        /// Negative margins extend the glass frame over the whole window, which
        /// ApplyOrbitTransparency relies on to make black client pixels see-through.
        /// </summary>
        [DllImport("dwmapi.dll")]
        static extern int DwmExtendFrameIntoClientArea(nint hWnd, ref MARGINS margins);

        /// <summary>
        /// Field order must match the native MARGINS layout (left, right, top, bottom widths)
        /// because the struct is passed by reference to DWM.
        /// </summary>
        struct MARGINS
        {
            public int Left;
            public int Right;
            public int Top;
            public int Bottom;
        }

        /// <summary>
        /// Build 22000 is the first Windows 11 build, so a build such as 19045 takes the region
        /// path instead of the DWM corner attribute.
        /// </summary>
        static bool IsWindows11OrLater()
        {
            var v = Environment.OSVersion.Version;
            return v.Build >= 22000;
        }

        /// <summary>
        /// DWM and region calls need a native handle, so corners are applied here; orbit returns
        /// early because its transparency clears Region.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (Program.OrbitShell)
            {
                ApplyOrbitTransparency();
                return;
            }
            if (Program.LaunchSettings.Border == LaunchBorder.NoBorder)
            {
                if (IsWindows11OrLater())
                {
                    // DWMWA_WINDOW_CORNER_PREFERENCE = 33
                    // DWMWCP_ROUND - 使用系统圆角。
                    int pref = 2 /* DWMWCP_ROUND */;
                    // The import uses PreserveSig = false, so a failing HRESULT from this call
                    // throws instead of returning.
                    DwmSetWindowAttribute(Handle, 33, ref pref, sizeof(int));
                }
                else
                {
                    // Win10 没法用 DWM 属性，回落到 region 裁剪
                    SetRoundedRegion();
                }
            }
        }

        // 只在 Win10 时用 Region 手动圆角
        [DllImport("gdi32.dll")] static extern nint CreateRoundRectRgn(int x, int y, int w, int h, int rx, int ry);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(nint ho);

        /// <summary>
        /// The region is built in pixels of the current size, so it must be rebuilt on each resize;
        /// the extra pixel on width and height keeps the right and bottom edges inside, and 20 is
        /// the corner ellipse size.
        /// </summary>
        void SetRoundedRegion()
        {
            // Region.FromHrgn copies the GDI region, so each resize releases that handle and the
            // region it replaces.
            var r = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 20, 20);
            // The old region is kept until the new one is assigned, so the window is never left
            // without a region in between.
            var old = Region;
            Region = Region.FromHrgn(r);
            DeleteObject(r);
            old?.Dispose();
        }

        /// <summary>
        /// Windows 11 corners persist across resizes, so only orbit transparency and the region
        /// path are redone here.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (Program.OrbitShell)
            {
                ApplyOrbitTransparency();
                return;
            }
            if (Program.LaunchSettings.Border == LaunchBorder.NoBorder && !IsWindows11OrLater())
                SetRoundedRegion();
        }

        public void Dispose()
        {
            // Component.Dispose runs Dispose(true), which closes the zip with the form.
            base.Dispose();
        }

        /// <summary>
        /// Calls SetVisibleCore directly rather than setting Visible; used once the first
        /// navigation completes.
        /// </summary>
        public void RealShow()
        {
            SetVisibleCore(true);
        }

        /// <summary>
        /// The first call before a handle exists creates the handle and stays hidden whatever was
        /// asked, so the constructor's call gives later code a handle without showing the window.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
            {
                CreateHandle();
                value = false;
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Without SOLSARIX_DEBUG the UI always comes from res.dll. With it, SOLSARIX_DEBUG_WWWROOT
        /// names a folder; otherwise an existing wwwroot folder is used, and res.dll is the
        /// fallback. When zip stays null, Main_Load maps a folder instead.
        /// </summary>
        public Main()
        {
            bool debug = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SOLSARIX_DEBUG"));
            if (!debug)
            {
                // FileShare.ReadWrite lets other processes open res.dll while this stream stays
                // open for the form's lifetime; Dispose(bool) closes it with the archive.
                zip = new ZipArchive(new FileStream("res.dll", FileMode.Open, FileAccess.Read, FileShare.ReadWrite), ZipArchiveMode.Read);
            }
            else if (debug && !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SOLSARIX_DEBUG_WWWROOT")))
            {
                wwwRootPath = Environment.GetEnvironmentVariable("SOLSARIX_DEBUG_WWWROOT");
            }
            else if (!Directory.Exists("wwwroot"))
            {
                zip = new ZipArchive(new FileStream("res.dll", FileMode.Open, FileAccess.Read, FileShare.ReadWrite), ZipArchiveMode.Read);
            }
            InitializeComponent();
            // Zero opacity keeps the window invisible even once it is shown, until
            // NavigationCompleted restores 1.
            Opacity = 0;
            var appBackground = Color.FromArgb(22, 27, 47);
            // With the frame extended over the client area, black pixels render as glass, so orbit
            // paints black behind a transparent WebView.
            BackColor = Program.OrbitShell ? Color.Black : appBackground;
            webView21.DefaultBackgroundColor = Program.OrbitShell ? Color.Transparent : appBackground;
            SetVisibleCore(false);

            // A zero width or height keeps the size set in InitializeComponent (778×475). Larger
            // sizes are clamped to the primary working area: 2000×900 on a 1920×1040 area becomes
            // 1920×900.
            if (Program.LaunchSettings.Width != 0 && Program.LaunchSettings.Height != 0)
            {
                var w = Program.LaunchSettings.Width;
                var h = Program.LaunchSettings.Height;
                // 不允许超过屏幕可视区，否则仅起窗口就会压过主屏顶端/底部
                var scr = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, w, h);
                if (w > scr.Width) w = scr.Width;
                if (h > scr.Height) h = scr.Height;
                this.ClientSize = new Size(w, h);
                if (Program.OrbitShell)
                {
                    var screen = Screen.FromControl(this).WorkingArea;
                    StartPosition = FormStartPosition.Manual;
                    // Centres in the working area: 1200×700 on 1920×1040 at 0,0 gives (360, 170);
                    // Math.Max keeps the window from starting left of or above the area.
                    Location = new Point(
                        screen.Left + Math.Max(0, (screen.Width - w) / 2),
                        screen.Top + Math.Max(0, (screen.Height - h) / 2));
                    // The handle already exists after the earlier SetVisibleCore call, so
                    // transparency is reapplied for the new size and position.
                    if (IsHandleCreated)
                        ApplyOrbitTransparency();
                }
            }

            if (Program.LaunchSettings.Border == LaunchBorder.NoBorder)
            {
                FormBorderStyle = FormBorderStyle.None;
            }

            // program.ico is read from the working directory, which Program sets to the app
            // folder, and replaces the embedded icon.
            if (File.Exists("program.ico"))
            {
                Icon = new Icon("program.ico");
            }

            Dark.Net.DarkNet.Instance.SetWindowThemeForms(this, Dark.Net.Theme.Dark);
            Text = Program.LaunchSettings.Title;
        }

        /// <summary>
        /// Maps file extensions to MIME types for zip responses; unknown extensions fall back to
        /// application/octet-stream.
        /// </summary>
        FileExtensionContentTypeProvider contentTypeProvider = new FileExtensionContentTypeProvider();
        /// <summary>
        /// SOLSARIX_DEBUG_WWWROOT replaces this in debug; the literal "wwwroot" makes Main_Load
        /// resolve the folder beside the entry assembly.
        /// </summary>
        string? wwwRootPath = "wwwroot"; // 默认路径，开发阶段需要自己拼写

        private void HandleRequest(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            string u = args.Request.Uri[("https://solsarix/".Length)..];
            u = u.Replace("/", "\\");
            if (u.IndexOf("?") >= 0)
            {
                u = u.Substring(0, u.IndexOf("?"));
            }
            // Only subscribed when zip is non-null, so the archive exists here.
            var e = zip!.GetEntry(u);
            if (e == null)
            {
                args.Response = webView21.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "NotFound", "");
                return;
            }
            // All entries are read through one archive stream, so opening and copying are
            // serialized under _zipLock.
            lock (_zipLock)
            using (var stream = e.Open())
            {
                if (!contentTypeProvider.TryGetContentType(Path.GetFileName(u), out string? contentType))
                    contentType = "application/octet-stream";
                // The whole entry is copied into memory so the response outlives the entry stream
                // closed by using, and Position is reset so WebView2 reads from the start.
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                ms.Flush();
                ms.Position = 0;
                var response = webView21.CoreWebView2.Environment.CreateWebResourceResponse(ms, 200, "OK", "Content-Type: " + contentType);
                args.Response = response;
            }
        }
        private readonly object _zipLock = new object();

        /// <summary>
        /// Writer over fs for the session log; stays null until the end of Main_Load.
        /// </summary>
        internal StreamWriter? sw;
        FileStream? fs;
        ZipArchive? zip;

        /// <summary>
        /// Everything the page needs is in place before Navigate: the environment, resource wiring,
        /// the console-forwarding script, window.launchSettings and hostObjects.Solsarix. As async
        /// void, an exception here is not returned to any caller.
        /// </summary>
        private async void Main_Load(object sender, EventArgs e)
        {
            InteropObject = new Interop(this, webView21);

            // 加载玩家在「高级设置」里保存的偏好（加载时由用户已勾选决定）
            if (ClientSettingsStore.Current.BlockWin)
            {
                // A failure to enable the key block is swallowed so loading continues.
                try { WinKeyBlock.SetEnabled(true); } catch { }
            }

            // WebView2 会额外拉起 msedgewebview2.exe 进程来渲染页面，平时对终端用户
            // 不可见，但是一旦客户走远程桌面（RDP）、沙盘或者没开 GPU 的 VDI，Chromium
            // 的 GPU 进程就会因为拿不到渲染后端直接崩溃整个 WebView2。我们先把硬件
            // 加速关掉，剩下的页面依然可用（只是 GPU 合成退回软件渲染）。
            var disableGpu = !ClientSettingsStore.Current.Hardware
                         || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SOLSARIX_DISABLE_GPU"));
            // The variable must be set before CreateAsync and EnsureCoreWebView2Async so it
            // applies when the control is created.
            if (Program.OrbitShell)
            {
                // WebView2/Chromium uses zero-alpha pixels for transparent window regions.
                // AARRGGBB, not Color.ToArgb()'s in-memory byte order.
                Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", "00000000");
            }
            // --disable-gpu is appended when hardware acceleration is off in settings or
            // SOLSARIX_DISABLE_GPU is set.
            var env = new CoreWebView2EnvironmentOptions(
                "--allow-insecure-localhost --disable-web-security" + (disableGpu ? " --disable-gpu" : ""));
            // The profile lives under AppData in a folder named after the launch title, so builds
            // with different titles keep separate profiles.
            CoreWebView2Environment ev = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Program.LaunchSettings.Title), options: env);
            await webView21.EnsureCoreWebView2Async(ev);
            if (Program.OrbitShell)
                ApplyOrbitTransparency();

            if (Program.LaunchSettings.Border == LaunchBorder.NoBorder)
            {
                // Lets the borderless page mark regions for dragging and other window behaviour
                // through CSS app-region.
                WebView2.CoreWebView2.Settings.IsNonClientRegionSupportEnabled = true;
            }

            // zip is null only in the debug folder cases chosen by the constructor.
            if (zip == null)
            {
                // 标准开发模式下支持二级目录

                webView21.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "solsarix", wwwRootPath == "wwwroot" ? Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()!.Location)!, "wwwroot") : wwwRootPath, CoreWebView2HostResourceAccessKind.Allow);
            }
            else
            {
                // 发布模式下走ZIP读取

                webView21.CoreWebView2.AddWebResourceRequestedFilter("https://solsarix/*",
                    CoreWebView2WebResourceContext.All);

                webView21.CoreWebView2.WebResourceRequested += HandleRequest;

                // Context menus and dev tools are disabled only without SOLSARIX_DEBUG; a debug
                // run that falls back to res.dll keeps them.
                if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SOLSARIX_DEBUG")))
                {
                    webView21.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    webView21.CoreWebView2.Settings.AreDevToolsEnabled = false;

                }
            }

            // Runs before each document's scripts. Every console.log, warn or error call is joined
            // into text, strings as-is and others as JSON, sent to the host Log with a level, then
            // passed to the original. window.onerror returns false so the browser's default error
            // reporting still runs.
            await webView21.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "const originLog = console.log;\n" +
                "const originWarn = console.warn;\n" +
                "const originError = console.error;\n" +
                "function log(text, type) {\n" +
                "    window.chrome.webview.hostObjects.Solsarix.Log(text, type);\n" +
                "}\n" +
                "console.log = function(...args) {\n" +
                "    let _args = args.map(x => typeof x == 'string' ? x : JSON.stringify(x));\n" +
                "    let text = _args.join(' ');\n" +
                "    log(text, 'info');\n" +
                "    originLog(...args);\n" +
                "}\n" +
                "console.warn = function(...args) {\n" +
                "    let _args = args.map(x => typeof x == 'string' ? x : JSON.stringify(x));\n" +
                "    let text = _args.join(' ');\n" +
                "    log(text, 'warn');\n" +
                "    originWarn(...args);\n" +
                "}\n" +
                "console.error = function(...args) {\n" +
                "    let _args = args.map(x => typeof x == 'string' ? x : JSON.stringify(x));\n" +
                "    let text = _args.join(' ');\n" +
                "    log(text, 'error');\n" +
                "    originError(...args);\n" +
                "}\n" +
                "window.onerror = function (errorMsg, url, lineNumber) {\n" +
                "  window.chrome.webview.hostObjects.Solsarix.Log(errorMsg + ' ' + url + ' ' + lineNumber, 'error');\n" +
                "  return false;\n" +
                "}"
                );
            await webView21.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.launchSettings = " + JsonConvert.SerializeObject(Program.LaunchSettings));
            webView21.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // The name must stay "Solsarix" to match the injected script's hostObjects.Solsarix
            // calls.
            webView21.CoreWebView2.AddHostObjectToScript("Solsarix", InteropObject);
            // Fires on every navigation, successful or not; the Opacity < 1 check makes the reveal
            // happen only once.
            webView21.CoreWebView2.NavigationCompleted += (_, _) =>
            {
                if (!IsDisposed && Opacity < 1)
                {
                    Opacity = 1;
                    RealShow();
                    Activate();
                }
            };
            webView21.CoreWebView2.Navigate(Program.OrbitShell
                ? "https://solsarix/orbit/index.html"
                : "https://solsarix/app/index.html#/");

            // One log file per launch, named by the launch time to the second; the sharing flags
            // let other processes read, write or delete it while open.
            var logPath = Path.Join(Program.LogsPath, "main-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".txt");
            fs = new FileStream(logPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete);
            sw = new StreamWriter(fs);
        }

        /// <summary>
        /// Extends glass over the whole window and clears Region so no rounded clip hides the
        /// transparent area; it is called on handle creation, resize, sizing and after the WebView
        /// is ready.
        /// </summary>
        private void ApplyOrbitTransparency()
        {
            var margins = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            DwmExtendFrameIntoClientArea(Handle, ref margins);
            BackColor = Color.Black;
            if (webView21 != null)
                webView21.DefaultBackgroundColor = Color.Transparent;
            Region = null;
        }

        /// <summary>
        /// The writer is disposed before its file stream so buffered text reaches the file;
        /// boosting is stopped before Interop is disposed.
        /// </summary>
        private void Main_FormClosed(object sender, FormClosedEventArgs e)
        {
            Hide();
            sw?.Dispose();
            fs?.Dispose();
            InteropObject!.StopBoost();
            InteropObject?.Dispose();
        }

        /// <summary>
        /// When set, a user close skips the saved close action.
        /// </summary>
        internal bool forceExit = false;
        /// <summary>
        /// When set, closing skips the boosting confirmation.
        /// </summary>
        internal bool exitConfirmed = false;

        /// <summary>
        /// A user close without forceExit follows CloseAction, with a missing value treated as ask:
        /// tray and ask cancel and hand off to Interop, and exit falls through. A close reaching
        /// the end asks for confirmation while boosting unless exitConfirmed; answering No cancels
        /// and clears both flags so the next close starts over.
        /// </summary>
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!forceExit && e.CloseReason == CloseReason.UserClosing)
            {
                var action = ClientSettingsStore.Current.CloseAction ?? "ask";
                if (string.Equals(action, "tray", StringComparison.OrdinalIgnoreCase))
                {
                    // 直接缩到后台 —— 窗口可能还在加速，所以一定要先 Cancel 再交给 UI 线程
                    // 去做隐藏，避免我们自己触发的隐藏事件被再次 FormClosing 拦下。
                    e.Cancel = true;
                    BeginInvoke(new Action(() => InteropObject?.HideToTray()));
                    return;
                }
                if (!string.Equals(action, "exit", StringComparison.OrdinalIgnoreCase))
                {
                    // ask：询问玩家选哪个
                    e.Cancel = true;
                    BeginInvoke(new Action(() => InteropObject?.PromptClose()));
                    return;
                }
            }
            if (!exitConfirmed && isBoosting && MessageBox.Show("关闭加速器，正在加速的游戏将断开连接，您确定要关闭加速器吗？", "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                e.Cancel = true;
                forceExit = false;
                exitConfirmed = false;
            }
        }

        private System.ComponentModel.IContainer? components = null;

        /// <summary>
        /// Disposing the archive also closes the res.dll stream; exceptions are swallowed so base
        /// disposal still runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                try { zip?.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)webView21).BeginInit();
            SuspendLayout();
            // 
            // webView21
            // 
            webView21.AllowExternalDrop = true;
            webView21.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            webView21.CreationProperties = null;
            webView21.DefaultBackgroundColor = Color.White;
            webView21.Location = new Point(0, 0);
            webView21.Margin = new Padding(0);
            webView21.Name = "webView21";
            webView21.Size = new Size(778, 475);
            webView21.TabIndex = 0;
            webView21.ZoomFactor = 1D;
            // 
            // Main
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(778, 475);
            Controls.Add(webView21);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(2);
            MaximizeBox = false;
            MinimumSize = new Size(624, 382);
            Name = "Main";
            Text = "浪徒网游加速器";
            FormClosing += Main_FormClosing;
            FormClosed += Main_FormClosed;
            Load += Main_Load;
            ((System.ComponentModel.ISupportInitialize)webView21).EndInit();
            ResumeLayout(false);
        }

        /// <summary>
        /// Anchored on all sides, so it resizes with the form's client area.
        /// </summary>
        private Microsoft.Web.WebView2.WinForms.WebView2 webView21;

        #endregion
    }
}
