// Stand-in for Revit's API (RevitAPIUI.dll): the UI application, UI documents and views, external
// applications and commands. A host makes new UIApplication(app), then
// new UIControlledApplication(uiApp) for IExternalApplication.OnStartup and
// new ExternalCommandData(uiApp) for IExternalCommand.Execute.
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        // Host start: the data Revit hands to IExternalCommand.Execute.
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        // ViewActivated handlers belong to the application, whichever UIApplication added them.
        class Handlers
        {
            public EventHandler<ViewActivatedEventArgs> ViewActivated;
        }

        static readonly ConditionalWeakTable<ApplicationServices.Application, Handlers> handlers = new ConditionalWeakTable<ApplicationServices.Application, Handlers>();

        // Host start: the UI of the application; its active document is the one last made or
        // activated. The newest UIApplication is the one external events run with.
        public UIApplication(ApplicationServices.Application application)
        {
            Application = application;
            Current = this;
        }

        internal static UIApplication Current { get; private set; }

        public ApplicationServices.Application Application { get; }

        public UIDocument ActiveUIDocument => Application.ActiveDocument == null ? null : new UIDocument(Application.ActiveDocument);

        // The stand-in has no main window.
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add => handlers.GetOrCreateValue(Application).ViewActivated += value;
            remove => handlers.GetOrCreateValue(Application).ViewActivated -= value;
        }

        internal static void RaiseViewActivated(Document document, View previous, View current)
        {
            if (handlers.TryGetValue(document.Application, out Handlers list))
                list.ViewActivated?.Invoke(Current, new ViewActivatedEventArgs(previous, current));
        }
    }

    public class UIControlledApplication
    {
#pragma warning disable CS0414 // App.OnStartup reads this field by reflection, as it does in Revit.
        readonly UIApplication m_uiapplication;
#pragma warning restore CS0414
        readonly List<(Tab Tab, RibbonPanel Panel)> panels = new List<(Tab, RibbonPanel)>();

        // Host start: what Revit hands to IExternalApplication.OnStartup, wrapping the UI application.
        public UIControlledApplication(UIApplication uiApplication)
        {
            m_uiapplication = uiApplication;
        }

        public RibbonPanel CreateRibbonPanel(Tab tab, string panelName)
        {
            if (panels.Any(p => p.Tab == tab && p.Panel.Name == panelName))
                throw new Exceptions.ArgumentException($"A panel named \"{panelName}\" already exists on the tab.");
            var panel = new RibbonPanel(panelName);
            panels.Add((tab, panel));
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(Tab tab) => panels.Where(p => p.Tab == tab).Select(p => p.Panel).ToList();
    }

    public class UIDocument
    {
        // What the UI keeps per document: the selection and the views opened in it.
        class State
        {
            public State(Document document)
            {
                Selection = new Selection.Selection(document);
                if (document.ActiveView != null)
                    OpenViews.Add(new UIView(document.ActiveView));
            }

            public Selection.Selection Selection { get; }
            public List<UIView> OpenViews { get; } = new List<UIView>();
        }

        static readonly ConditionalWeakTable<Document, State> states = new ConditionalWeakTable<Document, State>();
        readonly State state;

        public UIDocument(Document document)
        {
            Document = document;
            state = states.GetValue(document, d => new State(d));
        }

        public Document Document { get; }

        public Selection.Selection Selection => state.Selection;

        // Activating a view makes its document the active one and raises ViewActivated.
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (Document.OpenTransaction != null)
                    throw new Exceptions.InvalidOperationException("The active view cannot be changed while a transaction is open.");
                View previous = Document.Application.ActiveDocument?.ActiveView;
                Document.ActiveView = value;
                Document.Application.ActiveDocument = Document;
                if (!state.OpenViews.Any(v => v.View == value))
                    state.OpenViews.Add(new UIView(value));
                if (previous != value)
                    UIApplication.RaiseViewActivated(Document, previous, value);
            }
        }

        public IList<UIView> GetOpenUIViews() => state.OpenViews.Where(v => v.View.IsValidObject).ToList();

        // Nothing is drawn in the stand-in: the model it shows is always current.
        public void RefreshActiveView()
        {
        }
    }

    public class UIView
    {
        IList<XYZ> zoomCorners;

        internal UIView(View view)
        {
            View = view;
            var box = new BoundingBoxXYZ();
            zoomCorners = new List<XYZ> { box.Min, box.Max };
        }

        internal View View { get; }

        public ElementId ViewId => View.Id;

        public IList<XYZ> GetZoomCorners() => zoomCorners.ToList();

        // Zooms to the box around every element of the model that has one.
        public void ZoomToFit()
        {
            var boxes = View.Document.Elements.Select(e => e.get_BoundingBox(View)).Where(b => b != null).ToList();
            if (boxes.Count == 0)
                return;
            zoomCorners = new List<XYZ>
            {
                new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z))
            };
        }

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
        {
            zoomCorners = new List<XYZ> { viewCorner1, viewCorner2 };
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(View previousActiveView, View currentActiveView)
        {
            PreviousActiveView = previousActiveView;
            CurrentActiveView = currentActiveView;
        }

        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
    }
}
