// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core) off Windows: fetches pages over
// HTTP, runs the document-created scripts in Jint, and keeps a real child process for the browser
// and one for the renderer.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Jint.Native;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

public class CoreWebView2EnvironmentOptions
{
    // The stand-in's browser takes no command-line flags.
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
}

public class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(
        string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
    {
        // A null userDataFolder throws here, unlike WebView2, which then uses a default folder
        // next to the executable.
        Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsSwipeNavigationEnabled { get; set; }
}

public class CoreWebView2
{
    // Just the part of the DOM that the player's scripts touch.
    private const string Dom = """
        var window = this, __listeners = [];
        window.chrome = { webview: { postMessage: function (m) { __post(m); } } };
        var document = { addEventListener: function (type, listener) { __listeners.push([type, listener]); } };
        function __dispatch(type, key, ctrlKey, shiftKey) {
          var e = { type: type, key: key, ctrlKey: ctrlKey, shiftKey: shiftKey, preventDefault: function () {} };
          __listeners.forEach(function (l) { if (l[0] === type) l[1](e); });
        }
        """;

    private readonly Control _host;
    private readonly List<string> _scripts = new();
    private readonly Process _browser;
    private Process _renderer;
    private Engine _document;
    private string _source;

    internal CoreWebView2(Control host)
    {
        _host = host;
        _browser = Child("browser", CoreWebView2ProcessFailedKind.BrowserProcessExited);
    }

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        _scripts.Add(javaScript);
        return Task.FromResult(_scripts.Count.ToString());
    }

    public async void Navigate(string uri)
    {
        _source = uri;
        if (_renderer == null || _renderer.HasExited)
            _renderer = Child("renderer", CoreWebView2ProcessFailedKind.RenderProcessExited);
        string html = null;
        try { html = await Task.Run(() => new WebClient().DownloadString(uri)); }
        catch (WebException) { }
        if (html != null) Load(html);
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(html != null));
    }

    public void Reload() => Navigate(_source);

    internal void Dispatch(string type, string key, bool ctrlKey, bool shiftKey) =>
        _document?.Invoke("__dispatch", type, key, ctrlKey, shiftKey);

    // A new document: new listeners, the page's text on the control.
    private void Load(string html)
    {
        _document = new Engine().SetValue("__post", new Action<JsValue>(Post));
        _document.Execute(Dom);
        foreach (var script in _scripts) _document.Execute(script);
        _host.Text = Regex.Replace(html, "<[^>]*>", "").Trim();
        _host.Invalidate();
    }

    private void Post(JsValue message) => _host.BeginInvoke(new Action(() =>
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message))));

    // The child waits on its standard input, so it ends when the player ends.
    private Process Child(string name, CoreWebView2ProcessFailedKind kind)
    {
        var child = Process.Start(new ProcessStartInfo("sh", "-c \"read _\" webview2-" + name)
        {
            UseShellExecute = false,
            RedirectStandardInput = true
        });
        child.EnableRaisingEvents = true;
        child.Exited += (_, _) =>
        {
            if (_host.IsHandleCreated && !_host.IsDisposed)
                _host.BeginInvoke(new Action(() =>
                    ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(kind))));
        };
        return child;
    }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

    public bool IsSuccess { get; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly JsValue _message;

    internal CoreWebView2WebMessageReceivedEventArgs(JsValue message) => _message = message;

    public string TryGetWebMessageAsString() =>
        _message.IsString() ? _message.AsString() : throw new ArgumentException("The message is not a string.");
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) => ProcessFailedKind = kind;

    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}
