// Stand-in for Revit's API (RevitAPIUI.dll): external events. Raise runs the handler with the UI
// application: posted to the SynchronizationContext current at Create (Revit's main thread), or
// at once where there was none.
namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest
    {
        Accepted = 0,
        Pending = 1,
        Denied = 2,
        TimedOut = 3
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalEvent : IDisposable
    {
        readonly IExternalEventHandler handler;
        readonly SynchronizationContext context;
        bool pending;
        bool disposed;

        ExternalEvent(IExternalEventHandler handler, SynchronizationContext context)
        {
            this.handler = handler;
            this.context = context;
        }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            return new ExternalEvent(handler, SynchronizationContext.Current);
        }

        // A raise while one is still waiting is answered Pending and runs the handler only once.
        public ExternalEventRequest Raise()
        {
            if (context == null)
            {
                handler.Execute(UIApplication.Current);
                return ExternalEventRequest.Accepted;
            }
            if (pending)
                return ExternalEventRequest.Pending;
            pending = true;
            context.Post(_ =>
            {
                pending = false;
                if (!disposed)
                    handler.Execute(UIApplication.Current);
            }, null);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
