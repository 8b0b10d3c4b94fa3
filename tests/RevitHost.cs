using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using WelraDex.Importers;
using Xunit;

namespace WelraDex.Tests
{
    // The tests that drive the add-in on the Revit stand-in share the static App.UIApplication, so
    // they run one at a time.
    [CollectionDefinition(Name)]
    public class RevitHost
    {
        public const string Name = "Revit";

        // A new project made the active one, as the host does. App.UIApplication is set through its
        // setter: App.OnStartup goes on to the ribbon's WPF images, which don't load here.
        public static Document NewProject()
        {
            var application = new Application();
            Document doc = application.NewProjectDocument(UnitSystem.Imperial);
            typeof(App).GetProperty(nameof(App.UIApplication)).SetValue(null, new UIApplication(application));
            return doc;
        }

        // A transaction payload as the page sends it, options as its second element.
        internal static TxnData Payload(string type, string options = null)
        {
            string meta = $"{{\"type\":\"{type}\",\"source\":\"OSM\",\"download_url\":\"https://data.example/d?id=1\",\"txn_id\":1,\"origin\":[-71.0598,42.3584]}}";
            return new TxnData(JArray.Parse(options == null ? $"[{meta}]" : $"[{meta},{options}]"));
        }

        internal static Importer CreateImporter(string type, string options = null)
        {
            return Importer.Create(Payload(type, options));
        }

        public static T InTransaction<T>(Document doc, Func<T> change)
        {
            using var transaction = new Transaction(doc, "test");
            transaction.Start();
            T result = change();
            transaction.Commit();
            return result;
        }
    }
}
