// Stands in for Windows: the app's package, its full-trust process, suspension, activation and
// background tasks, with the doors through which the host (here a test or example/) plays Windows.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public static Package Current { get; } = new Package();

        public PackageId Id { get; } = new PackageId();
    }

    public sealed class PackageId
    {
        /// <summary>The app's own package family name: a made-up value of the stand-in.</summary>
        public string FamilyName => "EdgeBrokerNMHostInProc_standin";
    }

    public static class FullTrustProcessLauncher
    {
        /// <summary>Host door: the app's full-trust process, run on each launch; null when the package declares none.</summary>
        public static Action FullTrustProcess { get; set; }

        public static Task LaunchFullTrustProcessForCurrentAppAsync()
        {
            if (FullTrustProcess == null)
            {
                throw new InvalidOperationException("The package declares no full-trust process.");
            }
            FullTrustProcess();
            return Task.CompletedTask;
        }
    }

    public sealed class SuspendingEventArgs
    {
        public SuspendingOperation SuspendingOperation { get; } = new SuspendingOperation();
    }

    public sealed class SuspendingOperation
    {
        internal SuspendingDeferral Deferral;

        public SuspendingDeferral GetDeferral() => Deferral = new SuspendingDeferral();
    }

    public sealed class SuspendingDeferral
    {
        internal bool Completed;

        public void Complete() => Completed = true;
    }
}

namespace Windows.ApplicationModel.Activation
{
    using Windows.ApplicationModel.Background;

    public sealed class BackgroundActivatedEventArgs
    {
        internal BackgroundActivatedEventArgs(IBackgroundTaskInstance taskInstance) => TaskInstance = taskInstance;

        public IBackgroundTaskInstance TaskInstance { get; }
    }

    public sealed class LaunchActivatedEventArgs
    {
    }
}

namespace Windows.ApplicationModel.Background
{
    public delegate void BackgroundTaskCanceledEventHandler(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason);

    public enum BackgroundTaskCancellationReason
    {
        Abort,
        Terminating,
    }

    public interface IBackgroundTaskInstance
    {
        object TriggerDetails { get; }

        event BackgroundTaskCanceledEventHandler Canceled;

        BackgroundTaskDeferral GetDeferral();
    }

    /// <summary>The background task that the host hands to the app on activation.</summary>
    public sealed class BackgroundTaskInstance : IBackgroundTaskInstance
    {
        public BackgroundTaskInstance(object triggerDetails) => TriggerDetails = triggerDetails;

        public object TriggerDetails { get; }

        public event BackgroundTaskCanceledEventHandler Canceled;

        /// <summary>Host door: every deferral the app took, in order.</summary>
        public List<BackgroundTaskDeferral> Deferrals { get; } = new List<BackgroundTaskDeferral>();

        public BackgroundTaskDeferral GetDeferral()
        {
            var deferral = new BackgroundTaskDeferral();
            Deferrals.Add(deferral);
            return deferral;
        }

        /// <summary>Host door: cancels the task, as Windows does when it ends it.</summary>
        public void Cancel(BackgroundTaskCancellationReason reason) => Canceled?.Invoke(this, reason);
    }

    public sealed class BackgroundTaskDeferral
    {
        private int completedCount;

        /// <summary>Host door: how often the app completed this deferral.</summary>
        public int CompletedCount => completedCount;

        public void Complete() => Interlocked.Increment(ref completedCount);
    }
}
