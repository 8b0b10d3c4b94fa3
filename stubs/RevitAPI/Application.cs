// Stand-in for Revit's API (RevitAPI.dll): the application. A host makes one with
// new Application() and a project document with NewProjectDocument(UnitSystem).
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal const double ShortCurveToleranceValue = 0.00256026455729167;

        readonly List<Asset> appearanceAssets = new List<Asset> { Asset.CreateGeneric() };

        // Host start: an application of Revit 2025 with no document open.
        public Application()
        {
        }

        public string VersionBuild => "25.0.2.419";

        public double ShortCurveTolerance => ShortCurveToleranceValue;

        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        public IList<Asset> GetAssets(AssetType assetType)
        {
            return assetType == AssetType.Appearance ? appearanceAssets.ToList() : new List<Asset>();
        }

        // Host start: a new project document from the default template, which becomes the active one.
        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            ActiveDocument = new Document(this, unitSystem);
            return ActiveDocument;
        }

        internal Document ActiveDocument { get; set; }

        internal FailureProcessingResult RaiseFailuresProcessing(Document document, FailuresAccessor accessor)
        {
            var args = new FailuresProcessingEventArgs(accessor);
            FailuresProcessing?.Invoke(this, args);
            return args.GetProcessingResult();
        }
    }
}
