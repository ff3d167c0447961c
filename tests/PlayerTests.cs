/*
 * Runs the player's form against a loopback HTTP server that stands in for the cloud, records each
 * request's raw URL and answers 503 while _failures stays non-negative. Every form access goes
 * through Invoke on a control created on one STA thread that runs a message loop. Each test gets
 * its own data folder through XDG_DATA_HOME and an empty request queue, starts a PlayerForm, and
 * then polls for an outcome. Clicks and keys are sent to the screen with xdotool. Dispose closes
 * the last form and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace DallaLia.Win.Tests;

// The player as Program starts it, on one UI thread, against a cloud on 127.0.0.1.
public sealed class PlayerTests : IDisposable
{
    private static readonly ConcurrentQueue<string> Requests = new();
    private static int _failures;
    /// <summary>
    /// Static fields are initialized in textual order, so Requests must already exist before this
    /// initializer starts the cloud thread that fills it.
    /// </summary>
    private static readonly Control Ui = StartCloudAndUiThread();

    private readonly string _data = Path.Combine(Path.GetTempPath(), "player-tests-" + Guid.NewGuid().ToString("N"));
    private PlayerForm? _form;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    public PlayerTests()
    {
        Directory.CreateDirectory(_data);
        // The tests expect the player's files, such as Ixriza/Player/device_hash.txt, under this
        // folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        // Drops any request left over from the previous test's player, so the counts below start
        // at zero.
        while (Requests.TryDequeue(out _)) { }
    }

    public void Dispose()
    {
        // Forms belong to the UI thread, so they are closed there.
        if (_form != null) OnUi(_form.Close);
        Directory.Delete(_data, true);
    }

    [Fact]
    public void Start_IsBorderlessTopMostAndCoversTheScreen()
    {
        var form = Start();
        Until(() => Requests.Count == 1);
        // A brightness below 0.1 means a near-black background.
        Assert.True(OnUi(() => form.FormBorderStyle == FormBorderStyle.None && form.TopMost && !form.ShowInTaskbar
            && form.BackColor.GetBrightness() < 0.1f));
        Assert.Equal(Screen.PrimaryScreen.Bounds, OnUi(() => form.Bounds));
    }

    [Fact]
    public void KeepAwake_IsHeldWhileRunningAndReleasedOnClose()
    {
        // The flag 0x80000000 alone is ES_CONTINUOUS with no requirement, which clears any
        // keep-awake state held before this test.
        SetThreadExecutionState(0x80000000);
        var form = Start();
        Until(() => Requests.Count == 1);
        // SetThreadExecutionState returns the previous state, so setting continuous system and
        // display required and getting those same flags back shows that the player held them.
        Assert.Equal(0x80000003u, OnUi(() => SetThreadExecutionState(0x80000003)));
        OnUi(form.Close);
        Assert.Equal(0x80000000u, OnUi(() => SetThreadExecutionState(0x80000000)));
    }

    [Fact]
    public void DeviceId_IsMadeOnceReplacesABlankFileAndIsReusedTrimmed()
    {
        var file = Path.Combine(_data, "Ixriza", "Player", "device_hash.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // A whitespace-only file counts as blank and must be replaced with a new id.
        File.WriteAllText(file, " \n");
        Start();
        var made = Hash();
        Assert.Matches("^win-[0-9a-f]{32}$", made);
        Assert.Equal(made, File.ReadAllText(file));

        File.WriteAllText(file, " my id\n");
        // Start closes the first form, and Hash has already dequeued its request, so the next
        // request comes from this player.
        Start();
        Assert.Equal("my id", Hash());
    }

    [Fact]
    public void Load_RequestsThePlayerPageAndShowsIt()
    {
        UntilShown(Start());
        var id = File.ReadAllText(Path.Combine(_data, "Ixriza", "Player", "device_hash.txt"));
        Assert.Matches($"^/player\\?hash={id}&cb=[0-9]+$", Requests.Single());
    }

    [Fact]
    public void Retry_AFailedLoadTriesAgainWithANewCb()
    {
        // With 1 the first request decrements to 0 and gets 503, and the next decrements to -1 and
        // gets 200.
        _failures = 1;
        Start();
        Until(() => Requests.Count == 2, 9000);
        Assert.Equal(2, Requests.Select(r => Regex.Match(r, "cb=([0-9]+)").Groups[1].Value).Distinct().Count());
        // Once a load succeeds, no further retries may come.
        Thread.Sleep(6000);
        Assert.Equal(2, Requests.Count);
    }

    [Fact]
    public void Exit_SecondRequestInsideTheWindowCloses()
    {
        var form = Start();
        UntilShown(form);
        Xdotool("mousemove 100 100 click 3");
        Until(() => OnUi(() => Application.OpenForms.OfType<ToastForm>().Any(t => t.Visible)));
        Thread.Sleep(3000);
        Xdotool("key Escape");
        Thread.Sleep(500);
        Assert.True(OnUi(() => form.Visible));
        Xdotool("key ctrl+shift+q");
        Until(() => OnUi(() => form.IsDisposed));
    }

    [Fact]
    public void Reload_F5RequestsThePageAgain()
    {
        UntilShown(Start());
        Xdotool("mousemove 100 100 key F5");
        Until(() => Requests.Count == 2);
    }

    [Fact]
    public void Recover_ARendererFailureLoadsThePageAgain()
    {
        Start();
        Until(() => Requests.Count == 1);
        // This kills the stub's renderer child. Its Exited handler raises ProcessFailed, which the
        // player must answer with a new load.
        Process.Start("pkill", "-f webview2-renderer").WaitForExit();
        Until(() => Requests.Count == 2);
    }

    [Fact]
    public void EngineFailure_ShowsWhyAndCtrlShiftQQuits()
    {
        // A file named Ixriza where a folder is needed makes creating the data folder throw, so
        // the engine cannot start.
        File.WriteAllText(Path.Combine(_data, "Ixriza"), "");
        var form = Start();
        Until(() => OnUi(() => form.Controls.OfType<Label>().Any(l => l.Text.Contains("Could not start the web engine"))));
        Xdotool("mousemove 100 100 key ctrl+shift+q");
        Until(() => OnUi(() => form.IsDisposed));
    }

    private PlayerForm Start()
    {
        // Only one player runs at a time, and Dispose closes whichever one is last.
        if (_form != null) OnUi(_form.Close);
        return _form = OnUi(() => { var form = new PlayerForm(); form.Show(); return form; });
    }

    // The page's listeners exist once its document is loaded, not when the cloud gets the request.
    private static void UntilShown(PlayerForm form) =>
        Until(() => OnUi(() => form.Controls.OfType<WebView2>().Single().Text) == "Cloud page");

    private static string Hash()
    {
        Until(() => Requests.Count > 0);
        Requests.TryDequeue(out var request);
        return Uri.UnescapeDataString(Regex.Match(request, "hash=([^&]*)").Groups[1].Value);
    }

    /// <summary>
    /// Invoke runs the delegate on the UI thread, waits for it, and returns its result as object.
    /// </summary>
    private static T OnUi<T>(Func<T> action) => (T)Ui.Invoke(action);

    private static void OnUi(Action action) => Ui.Invoke(action);

    /// <summary>
    /// Polls every 50 ms and fails the test once ms milliseconds pass without done returning true.
    /// </summary>
    private static void Until(Func<bool> done, int ms = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(50);
        }
    }

    private static void Xdotool(string args) => Process.Start("xdotool", args).WaitForExit();

    private static Control StartCloudAndUiThread()
    {
        // Port 0 lets the system pick a free port. The listener is stopped right away so that
        // HttpListener can take that port.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        var cloud = new HttpListener();
        cloud.Prefixes.Add(url);
        cloud.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = cloud.GetContext();
                Requests.Enqueue(context.Request.RawUrl);
                // The body is sent even with a 503. When _failures is 0, it decrements to -1 and
                // the request succeeds, and the value keeps falling after that.
                context.Response.StatusCode = Interlocked.Decrement(ref _failures) >= 0 ? 503 : 200;
                var page = Encoding.UTF8.GetBytes("<html><body><p>Cloud page</p></body></html>");
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        // The player reads the cloud's address from this variable, so it is set before any form
        // starts.
        Environment.SetEnvironmentVariable("PLAYER_CLOUD_URL", url);

        Control? ui = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            ApplicationConfiguration.Initialize();
            ui = new Control();
            // Creating the handle here ties the control to this thread, and only then is ready
            // set, so Invoke has a target.
            ui.CreateControl();
            ready.Set();
            // Running with no form keeps the message loop alive for every test.
            Application.Run();
        }) { IsBackground = true };
        // WinForms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ui!;
    }
}
