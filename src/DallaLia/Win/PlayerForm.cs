/*
 * Runs a borderless, always-on-top, full-screen window that hosts a WebView2 page from a cloud
 * URL, and keeps the machine and display awake while the window is open. When the form loads,
 * InitAsync creates a browser environment in a per-user data folder and locks down browser
 * settings. It then injects a script that forwards exit and reload keys as web messages, and
 * navigates with a device identifier that persists between runs. Failed navigations retry every
 * five seconds, and browser process failures lead to either a reload or an application restart.
 * Exiting takes two exit gestures within a short window, and a toast prompts for the second one.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DallaLia.Win;

internal sealed class PlayerForm : Form
{
    /// <summary>
    /// Base address of the cloud page. The environment variable overrides the built-in default, and
    /// a trailing slash is trimmed when the page URL is built.
    /// </summary>
    private static readonly string CloudUrl =
        Environment.GetEnvironmentVariable("PLAYER_CLOUD_URL") ?? "https://manage.player-cloud.example";

    // Block the page's default context menu and report right-click, Esc,
    // Ctrl+Shift+Q (exit) and F5 (reload) to the host window.
    private const string InputBridge = """
        (function () {
          function send(m) { try { window.chrome.webview.postMessage(m); } catch (e) {} }
          document.addEventListener('contextmenu', function (e) { e.preventDefault(); send('qm-exit'); }, true);
          document.addEventListener('keydown', function (e) {
            if (e.key === 'Escape') send('qm-exit');
            else if (e.ctrlKey && e.shiftKey && (e.key === 'Q' || e.key === 'q')) send('qm-exit');
            else if (e.key === 'F5') send('qm-reload');
          }, true);
        })();
        """;

    private static readonly Color Bg = ColorTranslator.FromHtml("#0B1220");
    /// <summary>
    /// Sets how long the first exit gesture stays armed, and also how long the hint toast stays
    /// visible.
    /// </summary>
    private static readonly TimeSpan ExitWindow = TimeSpan.FromSeconds(2.5);

    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    private readonly WebView2 _web = new();
    private DateTime _exitArmedUntil = DateTime.MinValue;
    private bool _loaded;
    private ToastForm? _toast;

    public PlayerForm()
    {
        Text = "Ixriza Signage";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Bg;

        _web.Dock = DockStyle.Fill;
        _web.DefaultBackgroundColor = Bg;
        Controls.Add(_web);

        Load += async (_, _) => await InitAsync();
        FormClosed += (_, _) =>
        {
            // Let the machine sleep again on the way out (we held the system awake
            // for the whole session via SetThreadExecutionState).
            SetThreadExecutionState(ES_CONTINUOUS);
            _toast?.Dispose();
        };
    }

    protected override void OnLoad(EventArgs e)
    {
        // base.OnLoad raises Load, so InitAsync runs up to its first await before the bounds below
        // are set.
        base.OnLoad(e);
        // Kiosk: cover the window's display edge-to-edge (no taskbar strip).
        Bounds = Screen.FromHandle(Handle).Bounds;
    }

    private async System.Threading.Tasks.Task InitAsync()
    {
        KeepAwake();

        try
        {
            // Autoplay policy (no .NET API for it) goes on the browser-process
            // command line; per-profile data dir so each install is isolated.
            var options = new CoreWebView2EnvironmentOptions(
                additionalBrowserArguments:
                    "--autoplay-policy=no-user-gesture-required " +
                    "--disable-background-timer-throttling " +
                    "--disable-renderer-backgrounding " +
                    "--disable-backgrounding-occluded-windows");

            // The data folder and browser arguments only take effect because this environment is
            // passed to EnsureCoreWebView2Async, which starts the browser process with them.
            var env = await CoreWebView2Environment.CreateAsync(
                userDataFolder: ProfileDir(), options: options);
            await _web.EnsureCoreWebView2Async(env);

            var cfg = _web.CoreWebView2.Settings;
            cfg.AreDefaultContextMenusEnabled = false;
            cfg.IsStatusBarEnabled = false;
            cfg.AreBrowserAcceleratorKeysEnabled = false;
            cfg.IsGeneralAutofillEnabled = false;
            cfg.IsPasswordAutosaveEnabled = false;
            cfg.IsSwipeNavigationEnabled = false;

            // The script and the handlers are registered before the first Navigate, so the first
            // page already gets the bridge and its completion or failure is handled.
            await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(InputBridge);
            _web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;
            _web.CoreWebView2.ProcessFailed += OnProcessFailed;

            Navigate();
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void Navigate()
    {
        var hash = DeviceHash();
        // cb carries the current tick count, so each attempt, retries included, requests a
        // distinct URL. The hash is escaped because it is read from a file that may hold any text.
        var url = $"{CloudUrl.TrimEnd('/')}/player?hash={Uri.EscapeDataString(hash)}&cb={DateTime.UtcNow.Ticks}";
        _web.CoreWebView2.Navigate(url);
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess) { _loaded = true; return; }
        RunAfter(5000, Navigate); // loops until the cloud page is reachable
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string msg;
        // TryGetWebMessageAsString throws when the message is not a string; such messages are
        // ignored.
        try { msg = e.TryGetWebMessageAsString(); } catch { return; }
        if (msg == "qm-exit") TryExit("Right-click (or press Esc) again to exit");
        else if (msg == "qm-reload") _web.CoreWebView2?.Reload();
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        _loaded = false;
        // A browser process that has exited cannot be navigated again, so the whole application
        // restarts; for any other failure the existing control requests the page again. Both paths
        // wait 1.5 s and swallow errors.
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            RunAfter(1500, () => { try { Application.Restart(); } catch { } });
        else
            RunAfter(1500, () => { try { Navigate(); } catch { } });
    }

    private void TryExit(string hint)
    {
        var now = DateTime.UtcNow;
        // First gesture arms the exit and shows the hint, and a second gesture before the deadline
        // closes the form. For example, presses at t=0 and t=1 s close the form, while presses at
        // t=0 and t=3 s only re-arm it.
        if (now < _exitArmedUntil)
        {
            Close();
            return;
        }
        _exitArmedUntil = now + ExitWindow;
        (_toast ??= new ToastForm()).Display(this, hint, (int)ExitWindow.TotalMilliseconds);
    }

    private void RunAfter(int ms, Action action)
    {
        // One-shot delay on the UI thread. The WinForms timer ticks on the message loop, stops and
        // disposes itself on its first tick, and then runs the action, so actions can touch
        // controls directly.
        var t = new System.Windows.Forms.Timer { Interval = ms };
        t.Tick += (_, _) => { t.Stop(); t.Dispose(); action(); };
        t.Start();
    }

    private void ShowError(Exception ex)
    {
        // Fallback screen for when the web engine cannot start; the label fills the form and is
        // brought in front of the WebView.
        var label = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            BackColor = Bg,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 14f),
            Text = "Ixriza Signage\n\nCould not start the web engine:\n" + ex.Message +
                   "\n\nInstall the Microsoft Edge WebView2 Runtime, then reopen.\n\n" +
                   "(Ctrl+Shift+Q to quit)"
        };
        Controls.Add(label);
        label.BringToFront();
        // With no page there is no input bridge, so the window itself takes the quit keys it offers.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.Control && e.Shift && e.KeyCode == Keys.Q) Close(); };
    }

    private static string ProfileDir()
    {
        // Per-user folder under local application data, created if it does not exist. It serves as
        // the WebView2 user data folder and also holds the device identifier file.
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixriza", "Player");
        Directory.CreateDirectory(root);
        return root;
    }

    private static string DeviceHash()
    {
        // A saved value that is not blank is reused. A missing, empty or whitespace-only file
        // instead gets a new value, "win-" plus 32 hex digits, written over it.
        var path = Path.Combine(ProfileDir(), "device_hash.txt");
        if (File.Exists(path))
        {
            var existing = File.ReadAllText(path).Trim();
            if (existing.Length > 0) return existing;
        }
        var generated = "win-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(path, generated);
        return generated;
    }

    /// <summary>
    /// ES_CONTINUOUS keeps these flags in force until they are changed, so this one call holds the
    /// system and display awake for the whole session.
    /// </summary>
    private static void KeepAwake() =>
        SetThreadExecutionState(ES_CONTINUOUS | ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED);
}
