/*
 * Plugin entry object that the host drives through IPlugin. Initialize only stores the host, so it
 * must come before Execute, which reads it. Execute gets the editor and navigation contexts,
 * builds a ribbon tab and an optional tool-strip menu that share one RelayCommand for opening the
 * panel window, and subscribes to document switches. Stop undoes the subscription, force-closes
 * the window and disables the ribbon button but leaves the ribbon in place, so a later Execute
 * only re-enables the button. A static constructor hooks assembly resolution so that plugin-local
 * dependencies load from the plugin's own folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using B3.PluginAPIKit;
using Button = System.Windows.Controls.Button;

namespace Zaldalia.Flare
{
    /// <summary>
    /// MadCap Flare plugin entry point.
    /// </summary>
    public class CyraRen : IPlugin
    {
        /// <summary>
        /// A static constructor runs once, before the first instance or static member of this type
        /// is used, so the handler is registered before Execute runs.
        /// </summary>
        static CyraRen()
        {
            // Resolve the plugin's own references from the plugin folder when the host's
            // probing does not find them.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPluginDirectory;
        }
        private IHost _host;
        private IEditorContext _editor;
        private INavContext _nav;
        /// <summary>
        /// Created on the first open and recreated once disposed; a user close only hides it, so
        /// the same instance lives across open and close cycles until Stop.
        /// </summary>
        private ZaldaliaWindow _window;
        private RelayCommand _openCommand;
        private Button _ribbonButton;
        /// <summary>
        /// Set once the ribbon exists and never reset, so a Stop/Execute cycle re-enables the
        /// existing button instead of adding a second tab.
        /// </summary>
        private bool _uiBuilt;

        /// <summary>
        /// Stop always clears this, even when its cleanup throws, so a later Execute activates
        /// again.
        /// </summary>
        public bool IsActivated { get; private set; }

        /// <summary>
        /// The folder of this assembly's file; icons, the WebView2 loader and dependent DLLs are
        /// all looked up relative to it.
        /// </summary>
        internal static string PluginDirectory =>
            Path.GetDirectoryName(typeof(CyraRen).Assembly.Location);

        public string GetName() => "Zaldalia";
        public string GetVersion() => PluginVersion.Current;
        public string GetAuthor() => "Zaldalia";
        public string GetDescription() =>
            "Checks the active topic against your Zaldalia termbase: find term matches, preview and apply replacements, and extract terms.";

        public void Initialize(IHost host)
        {
            _host = host;
            Log.Info($"Initialize (plugin {GetVersion()}, dir {PluginDirectory})");
        }

        public void Execute()
        {
            try
            {
                // A repeated Execute without a Stop does nothing, which keeps DocumentSwitched
                // from gaining a second handler.
                if (IsActivated) return;

                _editor = _host.GetEditorContext();
                _nav = _host.GetNavContext();
                // One command instance backs both the ribbon button and the menu item.
                _openCommand = new RelayCommand(OpenWindow);

                BuildUi();
                // Subscribed only after BuildUi succeeds; if BuildUi throws, the catch leaves the
                // plugin inactive and unsubscribed.
                _editor.DocumentSwitched += OnDocumentSwitched;

                IsActivated = true;
                Log.Info("Execute: plugin activated");
            }
            catch (Exception ex)
            {
                Log.Error("Execute failed", ex);
                IsActivated = false;
            }
        }

        public void Stop()
        {
            try
            {
                if (_editor != null)
                    _editor.DocumentSwitched -= OnDocumentSwitched;

                _window?.ForceClose();
                _window = null;

                // The ribbon tab stays after Stop; only the button is disabled, and BuildUi
                // re-enables it on the next Execute.
                if (_ribbonButton != null) _ribbonButton.IsEnabled = false;

                Log.Info("Stop: plugin deactivated");
            }
            catch (Exception ex)
            {
                Log.Error("Stop failed", ex);
            }
            finally
            {
                IsActivated = false;
            }
        }

        private void BuildUi()
        {
            // This is the reactivation path after Stop: the UI already exists, so the only step
            // left is to enable the button again.
            if (_uiBuilt)
            {
                if (_ribbonButton != null) _ribbonButton.IsEnabled = true;
                return;
            }

            IRibbonGroup group = _nav.GetRibbon()
                .AddNewRibbonTab("Zaldalia")
                .AddNewRibbonGroup("Zaldalia");

            _ribbonButton = group.AddRibbonButton(new RibbonControlData
            {
                Label = "Zaldalia",
                Command = _openCommand,
                LargeImage = LoadIcon("zaldalia32.png"),
                SmallImage = LoadIcon("zaldalia16.png"),
                ToolTipTitle = "Zaldalia",
                ToolTipDescription = "Open the Zaldalia terminology panel for the active topic."
            });

            try
            {
                // If the host returns no menu, nothing is added; a failure here is logged and
                // activation still completes, because the ribbon button alone can open the panel.
                _nav.CreateToolStripMenu("Zaldalia")?.AddMenuItem("Show Zaldalia", _openCommand);
            }
            catch (Exception ex)
            {
                Log.Error("Tool Strip menu creation failed (non-fatal)", ex);
            }

            _uiBuilt = true;
        }

        private void OpenWindow()
        {
            try
            {
                // IsDisposed covers a window torn down by ForceClose. A user close only hides the
                // window, so the existing instance and its page are reused.
                if (_window == null || _window.IsDisposed)
                    _window = new ZaldaliaWindow(_editor, _nav.GetParentForm());

                _window.Show();
                // Show keeps a minimized window minimized, so the state is reset before Activate
                // brings the window to the front.
                if (_window.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                    _window.WindowState = System.Windows.Forms.FormWindowState.Normal;
                _window.Activate();
            }
            catch (Exception ex)
            {
                Log.Error("Opening the Zaldalia window failed", ex);
            }
        }

        private void OnDocumentSwitched(object sender, EventArgs e)
        {
            // Does nothing until a window has been opened at least once.
            _window?.NotifyEditorChanged();
        }

        private static System.Windows.Media.ImageSource LoadIcon(string fileName)
        {
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit so that no file handle stays open;
                // Freeze then makes the image usable from any thread.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(Path.Combine(PluginDirectory, "Icons", fileName));
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception ex)
            {
                Log.Error("Loading icon " + fileName + " failed", ex);
                // A missing or unreadable icon yields null, so BuildUi still creates the button,
                // only without an image.
                return null;
            }
        }

        /// <summary>
        /// Loads a referenced assembly from the plugin folder when the host's probing
        /// does not find it.
        /// </summary>
        private static Assembly ResolveFromPluginDirectory(object sender, ResolveEventArgs args)
        {
            try
            {
                // Only the simple name is kept, so the lookup ignores the requested version; a
                // request for any version of "Foo" loads Foo.dll from the plugin folder.
                var name = new AssemblyName(args.Name).Name;
                if (name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                    return null; // culture satellites stay on the host's default probing
                var path = Path.Combine(PluginDirectory, name + ".dll");
                // Returning null leaves the request to any other resolver, or lets the load fail
                // as it would have without this handler.
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
