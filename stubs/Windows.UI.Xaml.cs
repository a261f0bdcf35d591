// Stands in for Windows: the Application that App derives from, with the doors through which the host
// activates, launches and suspends it.
using System;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Background;

namespace Windows.UI.Xaml
{
    public class Application
    {
        public event EventHandler<SuspendingEventArgs> Suspending;

        protected virtual void OnBackgroundActivated(BackgroundActivatedEventArgs args)
        {
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args)
        {
        }

        /// <summary>Host door: a background activation with the given task.</summary>
        public void BackgroundActivate(IBackgroundTaskInstance taskInstance) => OnBackgroundActivated(new BackgroundActivatedEventArgs(taskInstance));

        /// <summary>
        /// Host door: opens the caller's connection to this app's service, as Windows does when a
        /// package connects, and activates the app with the connection's other end.
        /// </summary>
        public BackgroundTaskInstance OpenAppService(AppServiceConnection caller, string callerPackageFamilyName)
        {
            var service = new AppServiceConnection { Other = caller };
            caller.Other = service;
            var taskInstance = new BackgroundTaskInstance(new AppServiceTriggerDetails(callerPackageFamilyName, service));
            BackgroundActivate(taskInstance);
            return taskInstance;
        }

        /// <summary>Host door: a normal launch by the user.</summary>
        public void Launch() => OnLaunched(new LaunchActivatedEventArgs());

        /// <summary>Host door: suspends the app; true when it took a suspending deferral and completed it.</summary>
        public bool Suspend()
        {
            var args = new SuspendingEventArgs();
            Suspending?.Invoke(this, args);
            return args.SuspendingOperation.Deferral?.Completed == true;
        }
    }
}

namespace Windows.UI.Xaml.Navigation
{
    public sealed class NavigationFailedEventArgs
    {
    }
}
