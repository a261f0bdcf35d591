// Stands in for Windows: an in-memory app service connection with two ends. What one end sends raises
// RequestReceived on the other, and the send completes with what that end responded.
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    public sealed class AppServiceConnection : IDisposable
    {
        /// <summary>The other end, joined by the host when the connection opens.</summary>
        internal AppServiceConnection Other;
        private bool closed;

        public string AppServiceName { get; set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        /// <summary>
        /// Completes with the other end's response. That end may keep the request open with a deferral
        /// until it responds or completes the deferral; without one, or without a handler, the
        /// response comes when the handler returns, with no message unless it responded.
        /// </summary>
        public Task<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            var args = new AppServiceRequestReceivedEventArgs(new AppServiceRequest(message));
            Other.RequestReceived?.Invoke(Other, args);
            if (!args.Deferred)
            {
                args.Request.Respond(null);
            }
            return args.Request.Response.Task;
        }

        /// <summary>Closes both ends and raises ServiceClosed on the other end.</summary>
        public void Dispose()
        {
            if (closed)
            {
                return;
            }
            closed = Other.closed = true;
            Other.ServiceClosed?.Invoke(Other, new AppServiceClosedEventArgs());
        }
    }

    public sealed class AppServiceRequestReceivedEventArgs
    {
        internal bool Deferred;

        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request) => Request = request;

        public AppServiceRequest Request { get; }

        public AppServiceDeferral GetDeferral()
        {
            Deferred = true;
            return new AppServiceDeferral(Request);
        }
    }

    public sealed class AppServiceRequest
    {
        internal readonly TaskCompletionSource<AppServiceResponse> Response = new TaskCompletionSource<AppServiceResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal AppServiceRequest(ValueSet message) => Message = message;

        public ValueSet Message { get; }

        /// <summary>The first response or completion of a request is the one the sender gets.</summary>
        internal void Respond(ValueSet message) => Response.TrySetResult(new AppServiceResponse(message));

        public Task SendResponseAsync(ValueSet message)
        {
            Respond(message);
            return Task.CompletedTask;
        }
    }

    public sealed class AppServiceDeferral
    {
        private readonly AppServiceRequest request;

        internal AppServiceDeferral(AppServiceRequest request) => this.request = request;

        public void Complete() => request.Respond(null);
    }

    public sealed class AppServiceResponse
    {
        internal AppServiceResponse(ValueSet message) => Message = message;

        public ValueSet Message { get; }
    }

    public sealed class AppServiceClosedEventArgs
    {
    }

    public sealed class AppServiceTriggerDetails
    {
        internal AppServiceTriggerDetails(string callerPackageFamilyName, AppServiceConnection appServiceConnection)
        {
            CallerPackageFamilyName = callerPackageFamilyName;
            AppServiceConnection = appServiceConnection;
        }

        public string CallerPackageFamilyName { get; }

        public AppServiceConnection AppServiceConnection { get; }
    }
}
