using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EdgeBrokerNMHostInProc;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Background;
using Windows.Foundation.Collections;
using Xunit;

/// <summary>
/// Drives the real App through the Windows stand-in. App keeps its pairs in static fields, so its tests
/// stay in this one class, which xunit runs one test at a time, and each test connects as many helpers
/// as browsers.
/// </summary>
public class AppTests
{
    /// <summary>
    /// The text App logs to a helper when it connects, wrapped by LogEntry into the helper's first
    /// log line.
    /// </summary>
    private const string Connected = "OnBackgroundActivated: connection established between EdgeBroker and UWP";

    private readonly App app = new App();

    public AppTests() => FullTrustProcessLauncher.FullTrustProcess = null;

    /// <summary>A program that connects to the app: it logs what it receives, and answers with its reply if it has one.</summary>
    private sealed class Peer
    {
        public readonly AppServiceConnection Connection = new AppServiceConnection();
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// Set by Open: the task App received for this connection, whose Deferrals the tests count.
        /// </summary>
        public BackgroundTaskInstance BackgroundTask;

        public Peer(string reply)
        {
            Connection.RequestReceived += async (sender, args) =>
            {
                // A message such as { message = ping } is logged as "message=ping".
                Log.Add(string.Join(",", args.Request.Message.Select(pair => pair.Key + "=" + pair.Value)));
                if (reply != null)
                {
                    await args.Request.SendResponseAsync(new ValueSet { ["reply"] = reply });
                }
            };
            // Raised when App's end of the connection is disposed.
            Connection.ServiceClosed += (sender, args) => Log.Add("closed");
        }
    }

    private Peer Open(Peer peer, string callerPackageFamilyName)
    {
        peer.BackgroundTask = app.OpenAppService(peer.Connection, callerPackageFamilyName);
        return peer;
    }

    private Peer Browser(string reply = null) => Open(new Peer(reply), "BrowserExtension_madeup");

    /// <summary>
    /// A helper connects under the package's own family name, while a browser uses any other name.
    /// </summary>
    private Peer Helper(string reply = null) => Open(new Peer(reply), Package.Current.Id.FamilyName);

    /// <summary>
    /// LogEntry("x") gives logmessage={"type":"log","payload":{"level":1,"message":"x"}}, the form
    /// in which App's log messages reach a helper.
    /// </summary>
    private static string LogEntry(string message) => "logmessage={\"type\":\"log\",\"payload\":{\"level\":1,\"message\":\"" + message + "\"}}";

    /// <summary>
    /// The five-second limit makes a response that never comes fail the test with a
    /// TimeoutException instead of hanging it.
    /// </summary>
    private static Task<AppServiceResponse> Send(Peer from, string message) =>
        from.Connection.SendMessageAsync(new ValueSet { ["message"] = message }).WaitAsync(TimeSpan.FromSeconds(5));

    /// <summary>
    /// Single fails unless App took exactly one deferral per task, and the count fails unless App
    /// completed it exactly once.
    /// </summary>
    private static void AssertCompletedOnce(params Peer[] peers) =>
        Assert.All(peers, peer => Assert.Equal(1, peer.BackgroundTask.Deferrals.Single().CompletedCount));

    [Fact]
    public async Task RelaysBrowserMessageToTheHelperItLaunchesAndTheReplyBack()
    {
        Peer helper = null;
        // The browser's connection triggers the launch; the null guard stops later launches from
        // opening more helpers.
        FullTrustProcessLauncher.FullTrustProcess = () =>
        {
            if (helper == null)
            {
                Open(helper = new Peer("pong"), Package.Current.Id.FamilyName);
            }
        };
        var browser = Browser();

        var response = await Send(browser, "ping");

        Assert.Equal("message=ping", helper.Log.Last());
        Assert.Equal("pong", response.Message["reply"]);
    }

    [Fact]
    public async Task HelperGetsTheConnectLogAndItsMessagesReachTheBrowserWithNoContentBack()
    {
        var browser = Browser("thanks");
        var helper = Helper();
        Assert.Equal(new[] { LogEntry(Connected) }, helper.Log);

        var response = await Send(helper, "to browser");

        Assert.Equal(new[] { "message=to browser" }, browser.Log);
        // The browser's "thanks" reply is not passed back, so the helper's send completes with no
        // message.
        Assert.Null(response.Message);
    }

    [Fact]
    public async Task PairsTheNthBrowserWithTheNthHelper()
    {
        var firstBrowser = Browser();
        var secondBrowser = Browser();
        var firstHelper = Helper("first");
        Helper("second");

        // Browsers and helpers pair by order of connection, so this reply comes from the second
        // helper, and the first helper saw only its connect log.
        var response = await Send(secondBrowser, "hi");

        Assert.Equal("second", response.Message["reply"]);
        Assert.Equal(new[] { LogEntry(Connected) }, firstHelper.Log);
    }

    [Fact]
    public async Task BrowserMessageBeforeItsHelperConnectsWaitsForIt()
    {
        var browser = Browser();

        // The send stays pending until a helper connects, and the helper's reply completes it.
        var early = Send(browser, "early");
        var helper = Helper("late reply");

        Assert.Equal("late reply", (await early).Message["reply"]);
        Assert.Equal(new[] { LogEntry(Connected), "message=early" }, helper.Log);
    }

    [Fact]
    public async Task BrowserMessageWithNoHelperToTakeItIsAnsweredEmpty()
    {
        // An exception that escapes App's async void handlers then ends the process, as on Windows.
        SynchronizationContext.SetSynchronizationContext(null);
        var cancelled = Browser();
        var waiting = Send(cancelled, "early");
        cancelled.BackgroundTask.Cancel(BackgroundTaskCancellationReason.Abort);
        Assert.Null((await waiting).Message);
        // This helper takes the cancelled browser's place, so the helper that is disposed below
        // pairs with the next browser.
        Helper();

        var closedHelper = Helper();
        closedHelper.Connection.Dispose();
        var browser = Browser();

        Assert.Null((await Send(browser, "to nobody")).Message);
    }

    [Fact]
    public void BrowserCloseOrCancelLogsToTheHelperAndClosesIt()
    {
        var browser = Browser();
        var helper = Helper();

        browser.Connection.Dispose();
        browser.BackgroundTask.Cancel(BackgroundTaskCancellationReason.Abort);

        // The helper sees its connect log, a ServiceClosed log and its own close, and the extra
        // Cancel adds nothing and completes no deferral twice.
        Assert.Equal(3, helper.Log.Count);
        Assert.Contains("\"message\":\"AppServiceConnection_ServiceClosed called with args: ", helper.Log[1]);
        Assert.Equal("closed", helper.Log[2]);
        AssertCompletedOnce(browser, helper);

        var cancelled = Browser();
        var cancelledHelper = Helper();
        cancelled.BackgroundTask.Cancel(BackgroundTaskCancellationReason.Abort);

        // A cancel alone logs its reason to the helper and then closes it.
        Assert.Equal(new[] { LogEntry(Connected), LogEntry("Enter OnAppServicesCanceled:Abort"), "closed" }, cancelledHelper.Log);
        AssertCompletedOnce(cancelled, cancelledHelper);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void HelperCloseOrCancelClosesTheBrowser(bool cancel)
    {
        var browser = Browser();
        var helper = Helper();

        if (cancel)
        {
            helper.BackgroundTask.Cancel(BackgroundTaskCancellationReason.Terminating);
        }
        else
        {
            helper.Connection.Dispose();
        }

        Assert.Equal(new[] { "closed" }, browser.Log);
        AssertCompletedOnce(browser, helper);
    }

    [Fact]
    public void OtherTriggersTakeNoDeferralAndLaunchNothing()
    {
        var launches = 0;
        FullTrustProcessLauncher.FullTrustProcess = () => launches++;
        // The trigger details are not AppServiceTriggerDetails, so App takes no deferral and
        // launches no helper.
        var task = new BackgroundTaskInstance(new object());

        app.BackgroundActivate(task);

        Assert.Empty(task.Deferrals);
        Assert.Equal(0, launches);
    }

    [Fact]
    public void NormalLaunchDoesNothingAndSuspendCompletesItsDeferral()
    {
        var launches = 0;
        FullTrustProcessLauncher.FullTrustProcess = () => launches++;

        app.Launch();

        Assert.Equal(0, launches);
        // True only when App took a suspending deferral and completed it.
        Assert.True(app.Suspend());
    }
}
