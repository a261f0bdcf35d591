/*
 * Relays app-service messages between browser connections and a full-trust helper from the same
 * package, so that each browser connection is paired with one helper connection by a shared
 * integer index. Background activation sorts each incoming connection by its caller's package
 * family, gives it the next index on its side, stores it with its background-task deferral in
 * static dictionaries, and asks for the full-trust process to be launched. Browser requests are
 * forwarded to the helper with the same index and the helper's reply is sent back. Helper messages
 * are pushed to the browser with the same index. When either side is cancelled or closed, the
 * other side's connection is disposed and both deferrals for that index are completed.
 */
namespace EdgeBrokerNMHostInProc
{
    using System;
    using System.Collections.Concurrent;
    using System.Runtime.InteropServices;
    using Windows.ApplicationModel;
    using Windows.ApplicationModel.AppService;
    using Windows.ApplicationModel.Background;
    using Windows.ApplicationModel.Core;
    using Windows.ApplicationModel.Activation;
    using Windows.Foundation.Collections;
    using Windows.System.Diagnostics;
    using Windows.UI.Xaml;

    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public sealed partial class App : Windows.UI.Xaml.Application
    {
        /// <summary>
        /// Next index handed to a browser connection; it only grows, under connLock, and only after
        /// both adds for that index succeed.
        /// </summary>
        private static int browserConnectionIndex = 0;
        /// <summary>
        /// Next index handed to a helper connection. Pairing relies on this advancing in step with
        /// browserConnectionIndex: the second browser gets "1" and its messages go to the helper
        /// stored under 1.
        /// </summary>
        private static int centennialConnectionIndex = 0;
        /// <summary>
        /// Live browser connections keyed by index; helper messages look up their target here.
        /// </summary>
        private static ConcurrentDictionary<int, AppServiceConnection> browserConnections = new ConcurrentDictionary<int, AppServiceConnection>();
        private static ConcurrentDictionary<int, AppServiceConnection> centennialConnections = new ConcurrentDictionary<int, AppServiceConnection>();
        /// <summary>
        /// Background-task deferrals of browser activations; a key here also tells a waiting
        /// browser request that its side is still alive.
        /// </summary>
        private static ConcurrentDictionary<int, BackgroundTaskDeferral> appServiceDeferrals = new ConcurrentDictionary<int, BackgroundTaskDeferral>();
        /// <summary>
        /// Background-task deferrals of helper activations, completed together with the browser
        /// deferral of the same index.
        /// </summary>
        private static ConcurrentDictionary<int, BackgroundTaskDeferral> centennialAppServiceDeferrals = new ConcurrentDictionary<int, BackgroundTaskDeferral>();
        /// <summary>
        /// Makes reading an index, storing under it and incrementing it one step, so two concurrent
        /// activations on the same side cannot share an index.
        /// </summary>
        private static object connLock = new object();

        public App()
        {
            this.InitializeComponent();
            // The suspend handler completes its deferral at once; no state is saved.
            this.Suspending += OnSuspending;
        }

        /// <summary>
        /// Invoked when the application is activated in the background.
        /// </summary>
        /// <param name="args">Details about the background activation.</param>
        protected override async void OnBackgroundActivated(BackgroundActivatedEventArgs args)
        {
            OutputDebugStringW("Enter OnBackgroundActivated");
            base.OnBackgroundActivated(args);

            // Only app-service triggers are handled; any other trigger falls through and does
            // nothing.
            IBackgroundTaskInstance taskInstance = args.TaskInstance;

            if (taskInstance.TriggerDetails is AppServiceTriggerDetails appService)
            {
                // A caller from this same package is treated as the full-trust helper; any other
                // caller is treated as a browser.
                if (appService.CallerPackageFamilyName == Package.Current.Id.FamilyName)
                {
                    OutputDebugStringW("OnBackgroundActivated from broker");
                    // The deferral keeps this background task, and so the connection, alive until
                    // a cancel or close handler completes it.
                    BackgroundTaskDeferral appServiceDeferral = taskInstance.GetDeferral();
                    taskInstance.Canceled += OnCentennialAppServicesCanceled;
                    var centennialConnection = appService.AppServiceConnection;
                    lock (connLock)
                    {
                        // The connection's AppServiceName is overwritten with its index as text,
                        // so later handlers recover the index from the sender with int.TryParse.
                        centennialConnection.AppServiceName = centennialConnectionIndex.ToString();
                        try
                        {
                            // With &&, the deferral is added only if the connection was; the index
                            // advances only when both adds succeed.
                            if (centennialConnections.TryAdd(centennialConnectionIndex, centennialConnection) && centennialAppServiceDeferrals.TryAdd(centennialConnectionIndex, appServiceDeferral))
                            {
                                OutputDebugStringW("OnBackgroundActivated: centennialConnectionIndex=" + centennialConnectionIndex);
                                centennialConnectionIndex++;
                            }
                            else
                            {
                                OutputDebugStringW("OnBackgroundActivated: ConcurrentDictionary::TryAdd() failed for broker connection");
                                // The failure is reported over the rejected helper connection
                                // itself.
                                SendLog(centennialConnection, 1, "OnBackgroundActivated: ConcurrentDictionary::TryAdd() failed for broker connection");
                                return;
                            }
                        }
                        catch (System.Exception e)
                        {
                            OutputDebugStringW("OnBackgroundActivated: ConcurrentDictionary::TryAdd() failed: " + e.ToString());
                        }
                    }
                    // Handlers are attached only after the connection is stored, so their index
                    // lookups find it.
                    centennialConnection.RequestReceived += OnCentennialAppServiceRequestReceived;
                    centennialConnection.ServiceClosed += CentennialAppServiceConnection_ServiceClosed;
                    SendLog(centennialConnection, 1, "OnBackgroundActivated: connection established between EdgeBroker and UWP");
                }
                else
                {
                    OutputDebugStringW("OnBackgroundActivated from browser");
                    BackgroundTaskDeferral appServiceDeferral = taskInstance.GetDeferral();
                    taskInstance.Canceled += OnAppServicesCanceled;
                    var browserConnection = appService.AppServiceConnection;
                    lock (connLock)
                    {
                        browserConnection.AppServiceName = browserConnectionIndex.ToString();
                        try
                        {
                            // Same registration as the helper branch, but using the browser
                            // dictionaries and counter.
                            if (browserConnections.TryAdd(browserConnectionIndex, browserConnection) && appServiceDeferrals.TryAdd(browserConnectionIndex, appServiceDeferral))
                            {
                                OutputDebugStringW("OnBackgroundActivated: browserConnectionIndex=" + browserConnectionIndex);
                                browserConnectionIndex++;
                            }
                            else
                            {
                                OutputDebugStringW("OnBackgroundActivated: ConcurrentDictionary::TryAdd failed for browser connection.");
                                return;
                            }
                        }
                        catch (System.Exception e)
                        {
                            OutputDebugStringW("OnBackgroundActivated: ConcurrentDictionary::TryAdd() failed: " + e.ToString());
                        }
                    }
                    browserConnection.RequestReceived += OnAppServiceRequestReceived;
                    browserConnection.ServiceClosed += AppServiceConnection_ServiceClosed;
                }
                try
                {
                    // Runs after either branch, so a launch of the full-trust process is requested
                    // on every app-service activation; a failed launch is only written to the
                    // debugger.
                    await Windows.ApplicationModel.FullTrustProcessLauncher.LaunchFullTrustProcessForCurrentAppAsync();
                }
                catch (System.Exception e)
                {
                    OutputDebugStringW("OnBackgroundActivated: Failed to launch EdgeBroker: " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Forwards a browser message to the helper that has the same index and relays the helper's
        /// reply back to the browser. If no helper with that index has connected yet, the request
        /// waits for it; once the browser side is torn down, or the send fails, the request is
        /// answered by nothing and only the deferral is completed.
        /// </summary>
        private async void OnAppServiceRequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // Notify the broker that something happened and is being sent...
            OutputDebugStringW("Enter OnAppServiceRequestReceived");
            AppServiceDeferral requestDeferral = args.GetDeferral();
            try
            {
                int connectionIndex;
                // A name that is not numeric, such as a null one, means the connection was never
                // indexed, and the request ends with only its deferral completed.
                if (!int.TryParse(sender.AppServiceName, out connectionIndex))
                {
                    OutputDebugStringW("OnAppServiceRequestReceived: AppServiceName is null");
                    return;
                }
                AppServiceConnection brokerConnection;
                // The helper is launched on activation and may connect after this request arrives.
                while (!centennialConnections.TryGetValue(connectionIndex, out brokerConnection))
                {
                    // The browser deferral is removed when this index is torn down, which ends the
                    // wait instead of polling forever.
                    if (!appServiceDeferrals.ContainsKey(connectionIndex))
                    {
                        OutputDebugStringW("No broker connection found for index: " + connectionIndex);
                        return;
                    }
                    // Polls every 100 ms until the helper with the same index registers.
                    await System.Threading.Tasks.Task.Delay(100);
                }
                // Waits for the helper's reply to the forwarded message, then passes that reply's
                // message back as the browser's response.
                AppServiceResponse brokerResponse = await brokerConnection.SendMessageAsync(args.Request.Message);
                await args.Request.SendResponseAsync(brokerResponse.Message);
            }
            catch (System.Exception e)
            {
                OutputDebugStringW("OnAppServiceRequestReceived: " + e.ToString());
            }
            finally
            {
                requestDeferral.Complete();
            }
        }

        /// <summary>
        /// Runs when a browser background task is cancelled. It finds the index through the task's
        /// trigger details, tells the paired helper why, disposes it, and completes both deferrals
        /// so both tasks can end.
        /// </summary>
        private void OnAppServicesCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            OutputDebugStringW("Enter OnAppServicesCanceled:" + reason.ToString());

            int connectionIndex;
            if (!int.TryParse((sender.TriggerDetails as AppServiceTriggerDetails).AppServiceConnection.AppServiceName, out connectionIndex))
            {
                OutputDebugStringW("OnAppServicesCanceled: AppServiceName is null");
                return;
            }
            AppServiceConnection centennialConnection = null;
            // Only the helper side is removed from its dictionary here; the log is sent before
            // Dispose because the connection cannot be used afterwards.
            if (centennialConnections.TryRemove(connectionIndex, out centennialConnection))
            {
                if (centennialConnection != null)
                {
                    SendLog(centennialConnection, 1, "Enter OnAppServicesCanceled:" + reason.ToString());
                    centennialConnection.Dispose();
                }
            }
            BackgroundTaskDeferral appServicesDeferral = null;
            BackgroundTaskDeferral cAppServicesDeferral = null;
            // Removing the browser deferral also releases any request still waiting in
            // OnAppServiceRequestReceived for this index.
            appServiceDeferrals.TryRemove(connectionIndex, out appServicesDeferral);
            centennialAppServiceDeferrals.TryRemove(connectionIndex, out cAppServicesDeferral);
            if (appServicesDeferral != null)
            {
                appServicesDeferral.Complete();
                appServicesDeferral = null;
            }
            if (cAppServicesDeferral != null)
            {
                cAppServicesDeferral.Complete();
                cAppServicesDeferral = null;
            }
        }

        /// <summary>
        /// Does the same teardown as OnAppServicesCanceled, but is triggered by the browser
        /// connection closing. The index comes straight from the sender's AppServiceName.
        /// </summary>
        private void AppServiceConnection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            OutputDebugStringW("Enter AppServiceConnection_ServiceClosed");

            int connectionIndex;
            if (!int.TryParse(sender.AppServiceName, out connectionIndex))
            {
                OutputDebugStringW("AppServiceConnection_ServiceClosed: AppServiceName is null");
                return;
            }
            AppServiceConnection centennialConnection = null;
            if (centennialConnections.TryRemove(connectionIndex, out centennialConnection))
            {
                if (centennialConnection != null)
                {
                    SendLog(centennialConnection, 1, "AppServiceConnection_ServiceClosed called with args: " + args.ToString());
                    centennialConnection.Dispose();
                }
            }
            BackgroundTaskDeferral appServicesDeferral = null;
            BackgroundTaskDeferral cAppServicesDeferral = null;
            appServiceDeferrals.TryRemove(connectionIndex, out appServicesDeferral);
            centennialAppServiceDeferrals.TryRemove(connectionIndex, out cAppServicesDeferral);
            if (appServicesDeferral != null)
            {
                appServicesDeferral.Complete();
                appServicesDeferral = null;
            }
            if (cAppServicesDeferral != null)
            {
                cAppServicesDeferral.Complete();
                cAppServicesDeferral = null;
            }
        }

        /// <summary>
        /// Pushes a message from a helper to the browser connection with the same index. The
        /// browser's reply is dropped, and the helper's request gets no response body; only its
        /// deferral is completed.
        /// </summary>
        private async void OnCentennialAppServiceRequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            OutputDebugStringW("Enter OnCentennialAppServiceRequestReceived");
            AppServiceDeferral requestDeferral = args.GetDeferral();
            try
            {
                int connectionIndex;
                if (!int.TryParse(sender.AppServiceName, out connectionIndex))
                {
                    OutputDebugStringW("OnCentennialAppServiceRequestReceived: AppServiceName is null");
                    return;
                }
                AppServiceConnection browserConnection;
                // Unlike browser requests, this does not wait: if no browser is stored under the
                // index, the message is discarded.
                if (!browserConnections.TryGetValue(connectionIndex, out browserConnection))
                {
                    OutputDebugStringW("OnCentennialAppServiceRequestReceived: No corresponding browser connection found for index: " + connectionIndex);
                    return;
                }
                await browserConnection.SendMessageAsync(args.Request.Message);
            }
            catch (System.Exception e)
            {
                OutputDebugStringW("OnCentennialAppServiceRequestReceived: " + e.ToString());
            }
            finally
            {
                requestDeferral.Complete();
            }
        }

        /// <summary>
        /// Runs when a helper background task is cancelled. It disposes the browser connection with
        /// the same index and completes both deferrals. No log is sent, because logs only go to
        /// helper connections.
        /// </summary>
        private void OnCentennialAppServicesCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            OutputDebugStringW("Enter OnCentennialAppServicesCanceled:" + reason.ToString());

            int connectionIndex;
            if (!int.TryParse((sender.TriggerDetails as AppServiceTriggerDetails).AppServiceConnection.AppServiceName, out connectionIndex))
            {
                OutputDebugStringW("OnCentennialAppServicesCanceled: AppServiceName is null");
                return;
            }
            AppServiceConnection browserConnection = null;
            if (browserConnections.TryRemove(connectionIndex, out browserConnection))
            {
                if (browserConnection != null)
                {
                    browserConnection.Dispose();
                }
            }
            BackgroundTaskDeferral appServicesDeferral = null;
            BackgroundTaskDeferral cAppServicesDeferral = null;
            appServiceDeferrals.TryRemove(connectionIndex, out appServicesDeferral);
            centennialAppServiceDeferrals.TryRemove(connectionIndex, out cAppServicesDeferral);
            if (appServicesDeferral != null)
            {
                appServicesDeferral.Complete();
                appServicesDeferral = null;
            }
            if (cAppServicesDeferral != null)
            {
                cAppServicesDeferral.Complete();
                cAppServicesDeferral = null;
            }
        }

        /// <summary>
        /// Does the same teardown as OnCentennialAppServicesCanceled, but is triggered by the
        /// helper connection closing.
        /// </summary>
        private void CentennialAppServiceConnection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            OutputDebugStringW("Enter CentennialAppServiceConnection_ServiceClosed");

            int connectionIndex;
            if (!int.TryParse(sender.AppServiceName, out connectionIndex))
            {
                OutputDebugStringW("CentennialAppServiceConnection_ServiceClosed: AppServiceName is null");
                return;
            }
            AppServiceConnection browserConnection = null;
            if (browserConnections.TryRemove(connectionIndex, out browserConnection))
            {
                if (browserConnection != null)
                {
                    browserConnection.Dispose();
                }
            }
            BackgroundTaskDeferral appServicesDeferral = null;
            BackgroundTaskDeferral cAppServicesDeferral = null;
            appServiceDeferrals.TryRemove(connectionIndex, out appServicesDeferral);
            centennialAppServiceDeferrals.TryRemove(connectionIndex, out cAppServicesDeferral);
            if (appServicesDeferral != null)
            {
                appServicesDeferral.Complete();
                appServicesDeferral = null;
            }
            if (cAppServicesDeferral != null)
            {
                cAppServicesDeferral.Complete();
                cAppServicesDeferral = null;
            }
        }

        /// <summary>
        /// Invoked when the application is launched normally by the end user.
        /// </summary>
        /// <param name="e">Details about the launch request and process.</param>
        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            // Only writes a debug line; no window is created or activated on a normal launch.
            OutputDebugStringW("Enter OnLaunched from user. Returning...");
        }

        /// <summary>
        /// Invoked when Navigation to a certain page fails.
        /// </summary>
        /// <param name="sender">The Frame which failed navigation</param>
        /// <param name="e">Details about the navigation failure</param>
        void OnNavigationFailed(object sender, Windows.UI.Xaml.Navigation.NavigationFailedEventArgs e)
        {
            OutputDebugStringW("Enter OnNavigationFailed");
        }

        /// <summary>
        /// Invoked when application execution is being suspended.  Application state is saved
        /// without knowing whether the application will be terminated or resumed with the contents
        /// of memory still intact.
        /// </summary>
        /// <param name="sender">The source of the suspend request.</param>
        /// <param name="e">Details about the suspend request.</param>
        void OnSuspending(object sender, Windows.ApplicationModel.SuspendingEventArgs e)
        {
            OutputDebugStringW("Enter OnSuspending");
            // Taking and completing the deferral at once means suspension is not delayed.
            var deferral = e.SuspendingOperation.GetDeferral();
            deferral.Complete();
        }

        /// <summary>
        /// Sends a log record to a helper connection without blocking the caller; async void means
        /// callers never see its result or failures. A null connection is skipped.
        /// </summary>
        private async void SendLog(AppServiceConnection brokerConnection, int logLevel, string logMessage)
        {
            if (brokerConnection == null)
            {
                return;
            }
            try
            {
                var logJson = new Windows.Data.Json.JsonObject();
                var payload = new Windows.Data.Json.JsonObject();

                payload.Add("level", Windows.Data.Json.JsonValue.CreateNumberValue(logLevel));
                payload.Add("message", Windows.Data.Json.JsonValue.CreateStringValue(logMessage));

                // Produces a message like {"type":"log","payload":{"level":1,"message":"..."}},
                // sent as a string under the ValueSet key "logmessage".
                logJson.Add("type", Windows.Data.Json.JsonValue.CreateStringValue("log"));
                logJson.Add("payload", payload);

                var request = new ValueSet();
                request.Add("logmessage", logJson.ToString());

                await brokerConnection.SendMessageAsync(request);
            }
            catch (System.Exception e)
            {
                // Send failures, such as those on a closed or disposed connection, are only
                // written to the debugger.
                OutputDebugStringW(e.ToString());
            }
        }

        /// <summary>
        /// Native debug-output call; CharSet.Unicode matches the wide-character W entry point.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern void OutputDebugStringW(string message);
    }
}
