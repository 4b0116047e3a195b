/*
 * WinForms window that hosts the panel page in a WebView2 control and gives the page's scripts a
 * ZaldaliaHostBridge. The constructor sets the owner, icon and bounds. WebView2 setup waits until
 * OnLoad and can be retried from an error panel when the runtime is missing or setup fails. A user
 * close only hides the window, so the page and its session survive. ForceClose sets a flag that
 * lets the next close go through, then disposes the window. Editor changes reach the page as a DOM
 * event, and only after the core is ready.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using B3.PluginAPIKit;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Drawing = System.Drawing;

namespace Zaldalia.Flare
{
    /// <summary>
    /// Non-modal floating host window for the Zaldalia panel. Hides on user close and stays
    /// authenticated between open/close cycles.
    /// </summary>
    public class ZaldaliaWindow : Form
    {
        private readonly WebView2 _webView;
        private readonly ZaldaliaHostBridge _bridge;
        private Panel _errorPanel;
        /// <summary>
        /// Set only by ForceClose; while it is false, a user close is turned into Hide.
        /// </summary>
        private bool _reallyClosing;
        /// <summary>
        /// True once navigation has been requested; NotifyEditorChanged does nothing before that.
        /// </summary>
        private bool _coreReady;
        /// <summary>
        /// Blocks a second InitWebViewAsync, such as a Retry click, while one is still awaiting.
        /// </summary>
        private bool _initializing;

        private const string RuntimeDownloadUrl =
            "https://developer.microsoft.com/en-us/microsoft-edge/webview2/";

        public ZaldaliaWindow(IEditorContext editor, Form owner)
        {
            _bridge = new ZaldaliaHostBridge(editor);
            Text = "Zaldalia";
            // With an owner set, the window stays above the host's main window and minimizes with
            // it, and it gets no taskbar entry of its own.
            ShowInTaskbar = false;
            Owner = owner;
            ApplyWindowIcon();
            ApplyInitialBounds();

            // Fills the client area; when needed, the error panel is docked on top of it.
            _webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);
        }

        /// <summary>Frees the native icon handle created by Bitmap.GetHicon.</summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr handle);

        private void ApplyWindowIcon()
        {
            try
            {
                var path = Path.Combine(CyraRen.PluginDirectory, "Icons", "zaldalia16.png");
                using (var bitmap = new Drawing.Bitmap(path))
                {
                    // GetHicon creates a native icon that the Bitmap does not own, so the finally
                    // destroys it whether or not cloning succeeds.
                    var handle = bitmap.GetHicon();
                    try
                    {
                        using (var native = Drawing.Icon.FromHandle(handle))
                        {
                            // The clone owns its own copy, so the native handle can be destroyed.
                            Icon = (Drawing.Icon)native.Clone();
                        }
                    }
                    finally
                    {
                        DestroyIcon(handle); // the Icon we hold is a clone, not the native handle
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Setting the window icon failed", ex);
                // When the icon cannot be built, the caption shows no icon at all.
                ShowIcon = false;
            }
        }

        /// <summary>
        /// Restore the last user-chosen bounds when they still fit a screen; otherwise open
        /// centered at normal size — large enough to read and without hiding the window on
        /// high-DPI displays.
        /// </summary>
        private void ApplyInitialBounds()
        {
            var saved = WindowBounds.Load();
            if (saved != null)
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = saved.Value;
                // Restored bounds were validated on load.
                MinimumSize = new Drawing.Size(360, 480);
                return;
            }

            float dpiScale;
            using (var graphics = CreateGraphics())
            {
                // Scale is relative to 96 DPI; for example, at 144 DPI the factor is 1.5, which
                // gives 720 by 1290 before the screen cap.
                dpiScale = graphics.DpiX / 96f;
            }
            var screen = Screen.FromControl(Owner ?? this).WorkingArea;
            // Each side is capped at the working area minus 40 pixels, so on a working area 1080
            // pixels high the 1290 height becomes 1040.
            var width = Math.Min((int)(480 * dpiScale), screen.Width - 40);
            var height = Math.Min((int)(860 * dpiScale), screen.Height - 40);
            ClientSize = new Drawing.Size(width, height);
            MinimumSize = new Drawing.Size(360, 480);
            StartPosition = FormStartPosition.CenterScreen;
        }

        /// <summary>
        /// The override requires async void; InitWebViewAsync catches its own exceptions, so none
        /// reach the message loop.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Deferred until the window loads.
            await InitWebViewAsync();
        }

        /// <summary>
        /// Dispatches the editor-changed event to the live panel.
        /// </summary>
        public void NotifyEditorChanged()
        {
            // Skipped while the core is not ready, after disposal, or before a handle exists,
            // because BeginInvoke needs a window handle.
            if (!_coreReady || IsDisposed || !IsHandleCreated) return;
            try
            {
                // The event object's COM wrapper is not safely callable from a foreign
                // thread, so dispatch only a plain DOM event that the panel listens for.
                this.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The returned task is not awaited, so script errors never come back here.
                        _webView.CoreWebView2?.ExecuteScriptAsync(EditorChangedScript);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Dispatching zaldalia-editor-changed failed", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                Log.Error("NotifyEditorChanged failed", ex);
            }
        }

        private const string EditorChangedScript =
            "window.dispatchEvent(new CustomEvent('zaldalia-editor-changed'))";

        /// <summary>Closes the window for real (plugin Stop), bypassing the Hide-on-close override.</summary>
        public void ForceClose()
        {
            // The flag is set before Close so that OnFormClosing lets this close through; Dispose
            // then releases the WebView. On an already disposed window only the flag is set.
            _reallyClosing = true;
            if (!IsDisposed)
            {
                Close();
                Dispose();
            }
        }

        /// <summary>
        /// RestoreBounds also covers a maximized window, so the normal-state rectangle is saved
        /// instead of the maximized one.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Persist on every close path. Never persist a minimized
            // window's bounds (Windows parks it off-screen at -32000,-32000): keep the
            // restored rect so the next open centers at the last known good size.
            WindowBounds.Save(WindowState == FormWindowState.Normal ? Bounds : RestoreBounds);

            // MadCap-style Hide-on-close: a user X-close only hides the window so the panel
            // session survives. The plugin's Stop() sets _reallyClosing to really close.
            if (!_reallyClosing && e.CloseReason == CloseReason.UserClosing)
            {
                // Only a user close is cancelled; closes caused by the owner closing or by
                // shutdown fall through to base.
                e.Cancel = true;
                Hide();
                return;
            }

            base.OnFormClosing(e);
        }

        private async System.Threading.Tasks.Task InitWebViewAsync()
        {
            // A call made after setup is ready, or while setup is still running, returns at once.
            if (_coreReady || _initializing) return;
            _initializing = true;
            try
            {
                try
                {
                    // This only checks for an installed runtime; it throws
                    // WebView2RuntimeNotFoundException when none is present, which lets that case
                    // show its own message and download link.
                    CoreWebView2Environment.GetAvailableBrowserVersionString();
                }
                catch (WebView2RuntimeNotFoundException)
                {
                    Log.Error("WebView2 Evergreen Runtime not installed");
                    ShowErrorPanel(
                        "The Microsoft Edge WebView2 Runtime is required to show the Zaldalia panel.\nPlease install it and click Retry.",
                        showRuntimeLink: true);
                    // The finally still runs, so the Retry button can start setup again.
                    return;
                }

                var core = _webView.CoreWebView2;
                // On Retry after a failed navigation the core is already set up: only navigate again.
                if (core == null)
                {
                    // The loader folder has to be set before the first environment is created,
                    // which is why this comes first and runs only once per process.
                    SetLoaderDllFolderPathOnce();

                    // Browser data such as cookies and storage persists in this folder between
                    // sessions.
                    var userDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Zaldalia", "FlareWebView2");

                    var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                    await _webView.EnsureCoreWebView2Async(environment);

                    core = _webView.CoreWebView2;
                    // Scripts reach the bridge under this name through chrome.webview.hostObjects;
                    // the next script uses the synchronous proxy, so the page blocks until each
                    // bridge method returns.
                    core.AddHostObjectToScript("zaldaliaHost", _bridge);
                    // Alias for the single bridge object.
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(
                        "window.ZaldaliaHost = chrome.webview.hostObjects.sync.zaldaliaHost;");
                    core.NewWindowRequested += OnNewWindowRequested;
                    core.Settings.AreDevToolsEnabled = true;
                }

                HideErrorPanel();
                var url = PluginUrl.Resolve();
                core.Navigate(url);
                // Set once Navigate has been called; the page load itself is not awaited.
                _coreReady = true;
                Log.Info($"WebView2 initialized (runtime {core.Environment.BrowserVersionString}), url={url}");
            }
            catch (Exception ex)
            {
                Log.Error("WebView2 initialization failed", ex);
                ShowErrorPanel(
                    "The Zaldalia panel could not be initialized.\nDetails: see %LOCALAPPDATA%\\Zaldalia\\FlarePlugin.log",
                    showRuntimeLink: false);
            }
            finally
            {
                _initializing = false;
            }
        }

        /// <summary>
        /// Static, so the loader path is set at most once per process, even across recreated
        /// windows; the flag is set even after a failed call, so that call is not retried.
        /// </summary>
        private static bool _loaderPathSet;

        private static void SetLoaderDllFolderPathOnce()
        {
            if (_loaderPathSet) return;
            try
            {
                CoreWebView2Environment.SetLoaderDllFolderPath(CyraRen.PluginDirectory);
            }
            catch (Exception ex)
            {
                Log.Error("SetLoaderDllFolderPath failed (continuing with default loader probing)", ex);
            }
            _loaderPathSet = true;
        }

        /// <summary>
        /// Links that try to open a new window are handed to the system browser instead.
        /// </summary>
        private static void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Handled is set first, so even a refused or failing URL never opens a WebView2 popup
            // window.
            e.Handled = true;
            try
            {
                var uri = e.Uri ?? "";
                if (!uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Info("Opening new-window url refused (non-http(s)): " + uri);
                    return;
                }
                Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Error("Opening new-window url failed: " + e.Uri, ex);
            }
        }

        private void ShowErrorPanel(string message, bool showRuntimeLink)
        {
            // Any earlier panel is disposed first, so repeated failures never stack panels.
            HideErrorPanel();
            _errorPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };

            var label = new Label
            {
                Text = message,
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 90
            };
            _errorPanel.Controls.Add(label);

            if (showRuntimeLink)
            {
                var link = new LinkLabel
                {
                    Text = "Download the WebView2 Runtime",
                    Dock = DockStyle.Top,
                    Height = 24
                };
                link.LinkClicked += (s, e) =>
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(RuntimeDownloadUrl) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Opening runtime download page failed", ex);
                    }
                };
                _errorPanel.Controls.Add(link);
                // Top-docked controls are laid out in reverse z-order, so the label docks first at
                // the top, the link below it, and Retry, brought to the front last, below the
                // link.
                link.BringToFront();
            }

            var retry = new Button { Text = "Retry", Dock = DockStyle.Top, Height = 32 };
            // Retry runs the whole setup again; an existing core is reused, and only navigation
            // repeats.
            retry.Click += async (s, e) => await InitWebViewAsync();
            _errorPanel.Controls.Add(retry);
            retry.BringToFront();

            Controls.Add(_errorPanel);
            // Brought in front of the WebView so that it covers the page while shown.
            _errorPanel.BringToFront();
        }

        private void HideErrorPanel()
        {
            if (_errorPanel == null) return;
            Controls.Remove(_errorPanel);
            // Disposing the panel also disposes the label, link and button it contains.
            _errorPanel.Dispose();
            _errorPanel = null;
        }
    }
}
