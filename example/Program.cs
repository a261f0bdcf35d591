// Plays Windows (the host), the browser extension and the desktop helper around the real App, which
// it drives only through the stand-in's doors. With no arguments: a normal launch, then a suspend.
// With MESSAGE...: a browser and its helper connect, each MESSAGE goes from the browser, the helper
// sends one message back, the browser closes, and the app is suspended.
using System;
using System.Linq;
using EdgeBrokerNMHostInProc;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Background;
using Windows.Foundation.Collections;

var app = new App();
if (args.Length > 0)
{
    AppServiceConnection helper = null;
    BackgroundTaskInstance helperTask = null;
    FullTrustProcessLauncher.FullTrustProcess = () =>
    {
        // App asks for a launch on every activation: a helper connects only for a browser that has none.
        if (helper != null)
        {
            return;
        }
        Console.WriteLine("host: launching the desktop helper");
        helper = new AppServiceConnection();
        helper.RequestReceived += async (sender, e) =>
        {
            Console.WriteLine("helper received: " + Show(e.Request.Message));
            if (e.Request.Message.TryGetValue("message", out var message))
            {
                await e.Request.SendResponseAsync(new ValueSet { ["message"] = "helper got " + message });
            }
        };
        helper.ServiceClosed += (sender, e) => Console.WriteLine("helper: connection closed");
        helperTask = app.OpenAppService(helper, Package.Current.Id.FamilyName);
    };

    var browser = new AppServiceConnection();
    browser.RequestReceived += (sender, e) => Console.WriteLine("browser received: " + Show(e.Request.Message));
    var browserTask = app.OpenAppService(browser, "BrowserExtension_madeup");
    foreach (var message in args)
    {
        var response = await browser.SendMessageAsync(new ValueSet { ["message"] = message });
        Console.WriteLine("browser got reply: " + Show(response.Message));
    }
    await helper.SendMessageAsync(new ValueSet { ["message"] = "hello from the helper" });
    browser.Dispose();
    Console.WriteLine("background deferrals completed: browser " + browserTask.Deferrals.Single().CompletedCount + ", helper " + helperTask.Deferrals.Single().CompletedCount);
}
else
{
    app.Launch();
}
Console.WriteLine("suspending deferral completed: " + app.Suspend());

static string Show(ValueSet message) => message == null ? "(no message)" : string.Join(", ", message.Select(pair => pair.Key + "=" + pair.Value));
