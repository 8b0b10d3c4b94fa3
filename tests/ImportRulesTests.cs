/*
 * Each test that touches the model first calls RevitHost.NewProject, which makes a new imperial
 * project and sets App.UIApplication. Model changes go through RevitHost.InTransaction, which
 * starts, runs and commits one transaction. The parsing tests (colours, heights) check exact
 * values. The zip and settings tests work on the file system and on the shared default settings,
 * and each puts back what it changed.
 */
using System.IO.Compression;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using WelraDex.Importers;
using WelraDex.Properties;
using Xunit;

namespace WelraDex.Tests
{
    // The rules the imports rest on: which importer a transaction gets, colours, unique names, the
    // failures met on commit, heights in metres, the point cloud's zip and the saved
    // deliverable paths.
    [Collection(RevitHost.Name)]
    public class ImportRulesTests
    {
        [Fact]
        public void CreateGivesEachImportTypeItsImporterAndRefusesTheRest()
        {
            // Sets App.UIApplication before any importer is built.
            RevitHost.NewProject();
            // Roads, Paths, Water and Rails all map to the one GeoJsonImporter type.
            var expected = new Dictionary<string, Type>
            {
                { "Buildings", typeof(BuildingImporter) }, { "Roads", typeof(GeoJsonImporter) }, { "Paths", typeof(GeoJsonImporter) },
                { "Water", typeof(GeoJsonImporter) }, { "Rails", typeof(GeoJsonImporter) }, { "SmartSite", typeof(SmartsiteImporter) },
                { "Trees", typeof(TreeImporter) }, { "Terrain", typeof(TerrainImporter) }, { "Imagery", typeof(ImageryImporter) },
                { "PointCloud", typeof(PointCloudImporter) }, { "TexturedMesh", typeof(TexturedMeshImporter) },
            };

            Assert.All(expected, pair => Assert.IsType(pair.Value, RevitHost.CreateImporter(pair.Key)));
            // Type strings outside the mapped set are expected to throw NotSupportedException
            // rather than fall back to some default importer.
            Assert.Throws<NotSupportedException>(() => RevitHost.CreateImporter("GeoJSON"));
            Assert.Throws<NotSupportedException>(() => RevitHost.CreateImporter("TIN"));
        }

        [Fact]
        public void ParseColorReadsHexAndNamesAndGivesNullForAnUnknownName()
        {
            // Each two-digit hex pair is one channel: ff = 255, 80 = 128, 00 = 0.
            Color hex = GF.ParseColor("#ff8000");
            // In the standard named-colour table, lightgrey is 211, 211, 211.
            Color grey = GF.ParseColor("lightgrey");

            Assert.Equal((255, 128, 0), (hex.Red, hex.Green, hex.Blue));
            Assert.Equal((211, 211, 211), (grey.Red, grey.Green, grey.Blue));
            // An unknown name gives null rather than throwing, so callers have to check the
            // result.
            Assert.Null(GF.ParseColor("lava"));
        }

        [Fact]
        public void UniqueNamesNumberATakenName()
        {
            Document doc = RevitHost.NewProject();
            RevitHost.InTransaction(doc, () =>
            {
                // The base name and the suffixes 1 and 2 are all taken, so the next free material
                // name is PM Tile3, with no space.
                Material.Create(doc, "PM Tile");
                Material.Create(doc, "PM Tile1");
                Material.Create(doc, "PM Tile2");
                // A generic-model DirectShape gives the group something to contain.
                var ids = new List<ElementId> { DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel)).Id };
                doc.Create.NewGroup(ids).GroupType.Name = "PM - Roads";
                // InTransaction returns the lambda's value; 0 only satisfies Func<T>.
                return 0;
            });

            Assert.Equal("PM Tile3", GF.UniqueMatName(doc, "PM Tile"));
            Assert.Equal("PM Free", GF.UniqueMatName(doc, "PM Free"));
            // Group names get a space before the number, unlike material names, and names that are
            // free come back unchanged.
            Assert.Equal("PM - Roads 1", GF.UniqueGroupName(doc, "PM - Roads"));
            Assert.Equal("PM - Water", GF.UniqueGroupName(doc, "PM - Water"));
        }

        [Fact]
        public void FailuresOnCommitAreDeletedOrResolvedByTheImportsHandler()
        {
            Document doc = RevitHost.NewProject();
            var remaining = new List<FailureDefinitionId>();
            var result = FailureProcessingResult.Continue;
            // The add-in's handler is subscribed before the recording handler, so the recorder
            // sees only what the add-in's handler leaves.
            doc.Application.FailuresProcessing += GF.Application_FailuresProcessing;
            doc.Application.FailuresProcessing += (sender, e) =>
            {
                // Records the definition ids of the failures still present after the add-in's
                // handler has run.
                remaining.AddRange(e.GetFailuresAccessor().GetFailureMessages().Select(m => m.GetFailureDefinitionId()));
                result = e.GetProcessingResult();
            };

            RevitHost.InTransaction(doc, () =>
            {
                // The toposolid overlap and cannot-join failures are expected to be removed; the
                // site-region intersection failure is expected to remain.
                doc.PostFailure(new FailureMessage(BuiltInFailures.OverlapFailures.ToposolidOverlap));
                doc.PostFailure(new FailureMessage(BuiltInFailures.JoinElementsFailures.CannotJoinElementsError));
                doc.PostFailure(new FailureMessage(BuiltInFailures.SiteFailures.CannotIntersectSiteRegions));
                return 0;
            });

            Assert.Equal(new[] { BuiltInFailures.SiteFailures.CannotIntersectSiteRegions }, remaining);
            // Even with one failure left, the result lets the commit proceed.
            Assert.Equal(FailureProcessingResult.ProceedWithCommit, result);
        }

        [Fact]
        public void FeaturePropertiesConvertHeightsFromMetres()
        {
            RevitHost.NewProject();
            const double FOOT = 0.3048;

            // Metres divided by 0.3048 give feet: 3.048 m is 10 ft, 0.6096 m is 2 ft, and 30.48 m
            // is 100 ft.
            var plain = JsonConvert.DeserializeObject<FeatureProperties>("{\"height\":3.048,\"baseHeight\":0.6096,\"nodeHeight\":30.48}");
            // extrudedHeight and rel_height are also read into Height: 6.096 m gives 20 ft and
            // 9.144 m gives 30 ft.
            var extruded = JsonConvert.DeserializeObject<FeatureProperties>("{\"extrudedHeight\":6.096}");
            var relative = JsonConvert.DeserializeObject<FeatureProperties>("{\"rel_height\":9.144}");

            // Rounding to nine places absorbs the floating-point error of the division.
            Assert.Equal((10, 2, 100), (Math.Round(plain.Height, 9), Math.Round(plain.BaseHeight, 9), Math.Round(plain.NodeHeight, 9)));
            Assert.Equal(6.096 / FOOT, extruded.Height, 9);
            Assert.Equal(9.144 / FOOT, relative.Height, 9);
            // A value not in internal units is read in the project's display unit (feet here).
            Assert.Equal("10.00'", 10.0.ToDisplayUnits(false));
        }

        [Fact]
        public void ExtractZipExtractsAndSkipsAnEntryLeavingTheFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), $"pointcloud-{Guid.NewGuid():N}");
            Directory.CreateDirectory(root);
            string zip = Path.Combine(root, "cloud.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // Three entries: a directory, a normal file under it, and an entry whose name
                // climbs out of the folder with '..'.
                archive.CreateEntry("las/");
                using (var writer = new StreamWriter(archive.CreateEntry("las/tile.las").Open()))
                    writer.Write("points");
                using (var writer = new StreamWriter(archive.CreateEntry("../outside.las").Open()))
                    writer.Write("escape");
            }

            // Extracting into a subfolder means an escaping entry would land in root, which is
            // where the test looks for it.
            GF.ExtractZip(zip, Path.Combine(root, "cloud"));

            Assert.Equal("points", File.ReadAllText(Path.Combine(root, "cloud", "las", "tile.las")));
            // The '..' entry is expected to be skipped rather than written one level up.
            Assert.False(File.Exists(Path.Combine(root, "outside.las")));
            Directory.Delete(root, true);
        }

        [Fact]
        public void DeliverablePathIsWrittenReadAndRemovedForAnEmptyPath()
        {
            // These are the shared default settings, so the old DeliverableDict is kept here and
            // put back at the end.
            var settings = WelraDexSettings.Default;
            string saved = settings.DeliverableDict;

            settings.WriteDeliverablePath(41, "/tmp/41-Buildings-OSM.geojson");
            settings.WriteDeliverablePath(42, "/tmp/42-PointCloud-OSM.zip");
            string written = settings.ReadDeliverablePath(42);
            // Writing an empty path for id 42 is expected to remove its entry, not store an empty
            // string, while id 41 stays untouched.
            settings.WriteDeliverablePath(42, "");

            Assert.Equal("/tmp/42-PointCloud-OSM.zip", written);
            Assert.Null(settings.ReadDeliverablePath(42));
            Assert.Equal("/tmp/41-Buildings-OSM.geojson", settings.ReadDeliverablePath(41));
            settings.DeliverableDict = saved;
        }
    }
}
