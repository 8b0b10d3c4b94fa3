/*
 * Builds GeoJSON feature collections from string templates, runs them through the importers inside
 * a transaction opened by RevitHost, and checks the shapes, types, materials and group left in a
 * fresh project. The whole-deliverable path goes through RoadImport, which encodes the collection
 * as UTF-8 bytes and hands it to OnImport. The feature path deserializes the collection and calls
 * AddDataFeature once per feature, with every call adding ids to one shared list. Footprints
 * builds its own shape type and material and calls StandardPolygonDs directly. Each test makes its
 * own project, and the class sits in the RevitHost collection, so xUnit never runs it in parallel
 * with the other tests in that collection.
 */
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Newtonsoft.Json;
using WelraDex.DataStructures;
using WelraDex.Importers;
using Xunit;

namespace WelraDex.Tests
{
    // Roads and the like, buildings and land cover, without a target terrain: a whole deliverable
    // through OnImport, and feature by feature as OnImport hands each to AddDataFeature.
    // GeoJsonImporter.ImportPolygonCoords names WPF's message box types, so the JIT can't compile it
    // here: flat polygons are reached through StandardPolygonDs, which it calls without a terrain.
    [Collection(RevitHost.Name)]
    public class GeoJsonImportTests
    {
        /// <summary>
        /// A closed ring of five points, the last repeating the first, around a square 0.001
        /// degrees of longitude wide and 0.001 degrees of latitude high.
        /// </summary>
        private const string RING = "[[-71.0598,42.3584],[-71.0588,42.3584],[-71.0588,42.3594],[-71.0598,42.3594],[-71.0598,42.3584]]";
        /// <summary>
        /// Three points, so two segments; a shape built from this line holds two lines.
        /// </summary>
        private const string LINE = "[[-71.0598,42.3584],[-71.0590,42.3586],[-71.0580,42.3590]]";

        [Fact]
        public void EachLineMakesOneShapeTypedByCategoryWithItsFillMaterialAllGrouped()
        {
            Document doc = RevitHost.NewProject();
            string road = "{\"cat\":\"road\",\"fill\":\"#ff0000\"}";

            // The expected counts below mean four shapes: one for the first line, one for each of
            // the MultiLineString's two lines, one for the two-point line, and none for the
            // feature whose type is "Other".
            var group = (Group)new RoadImport().Run(
                Feature("LineString", LINE, road),
                Feature("MultiLineString", $"[{LINE},{LINE}]", road),
                Feature("LineString", LINE, road, type: "Other"),
                Feature("LineString", "[[-71.0598,42.3584],[-71.0590,42.3586]]", road));

            var ids = group.GetMemberIds();
            Assert.Equal("PM - Roads", group.GroupType.Name);
            Assert.Equal("WelraDex Source: OSM", group.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
            Assert.True(group.Pinned);
            // A two-point line has a single segment, which gives the final 1.
            Assert.Equal(new[] { 2, 2, 2, 1 }, ids.Select(id => doc.GetElement(id).get_Geometry(new Options()).OfType<Line>().Count()));
            Assert.All(ids, id => Assert.Equal("WelraDex - road", doc.GetElement(doc.GetElement(id).GetTypeId()).Name));
            var material = GF.GetRevitElements<Material>(doc).Single(m => m.Name.StartsWith("WelraDex - road"));
            // The material name is the category followed by each channel of the fill as three
            // digits: #ff0000 gives 255, 000, 000.
            Assert.Equal("WelraDex - road255000000", material.Name);
            var appearance = ((AppearanceAssetElement)doc.GetElement(material.AppearanceAssetId)).GetRenderingAsset();
            // The fill's red channel also reaches the generic diffuse colour of the material's
            // appearance asset.
            Assert.Equal(255, ((AssetPropertyDoubleArray4d)appearance.FindByName(Generic.GenericDiffuse)).GetValueAsColor().Red);
        }

        [Fact]
        public void ZIndexRaisesTheFlatShapeAndAdditionalGeometryAddsItsTriangles()
        {
            Document doc = RevitHost.NewProject();
            var importer = (GeoJsonImporter)RevitHost.CreateImporter("Water");
            // One triangle (indices 0, 1, 2) whose corners stand 5, 5 and 6 metres high, coloured
            // Blue.
            string roof = "[{\"points\":[[-71.0598,42.3584,5],[-71.0588,42.3584,5],[-71.0588,42.3594,6]],\"polygons\":[0,1,2],\"color\":\"Blue\"}]";

            var ids = Import(doc, importer, Feature("LineString", LINE, $"{{\"cat\":\"water\",\"zindex\":5,\"additionalGeometry\":{roof}}}"));

            // The flat shape from the line comes first, then one shape for the additional
            // triangle.
            Assert.Equal(2, ids.Count);
            BoundingBoxXYZ flat = doc.GetElement(ids[0]).get_BoundingBox(null);
            // A zindex of 5 lifts the flat shape to five tenths of TopoElement.desiredHeight.
            Assert.Equal(TopoElement.desiredHeight * 5 / 10, flat.Min.Z, 9);
            Assert.Equal(flat.Min.Z, flat.Max.Z, 9);
            var triangle = Faces(doc.GetElement(ids[1])).Single();
            // The colour name "Blue" becomes the lower-case material "PM-blue".
            Assert.Equal("PM-blue", doc.GetElement(triangle.MaterialElementId).Name);
            // The highest corner, 6 m, is 6 / 0.3048 ≈ 19.685 feet in Revit's internal units.
            Assert.Equal(6 / 0.3048, doc.GetElement(ids[1]).get_BoundingBox(null).Max.Z, 6);
        }

        [Fact]
        public void BuildingsExtrudeToTheirHeightOnlyWithHeightEnabled()
        {
            Document doc = RevitHost.NewProject();
            var extruded = (BuildingImporter)RevitHost.CreateImporter("Buildings", "{\"height_enabled\":true}");

            var tall = Import(doc, extruded, Feature("Polygon", $"[{RING}]", "{\"cat\":\"building\",\"height\":10}")).Single();
            var zero = Import(doc, extruded, Feature("MultiPolygon", $"[[{RING}]]", "{\"cat\":\"building\",\"height\":0}")).Single();
            var footprint = new Footprints(RevitHost.Payload("Buildings", "{\"height_enabled\":false}"), doc)
                .Flat($"[{RING}]", "{\"cat\":\"building\",\"height\":10,\"zindex\":3}");

            // A height of 10 m extrudes the footprint by 10 / 0.3048 ≈ 32.81 feet.
            Assert.Equal(10 / 0.3048, Height(doc.GetElement(tall)), 6);
            // A height of 0 still gives a solid, 0.1 feet thick rather than flat.
            Assert.Equal(0.1, Height(doc.GetElement(zero)), 9);
            Assert.True(((Solid)doc.GetElement(tall).get_Geometry(new Options()).Single()).Volume > 0);
            // StandardPolygonDs leaves the shape without thickness even though its properties
            // carry a height of 10, and places it at three tenths of desiredHeight from its zindex
            // of 3.
            Assert.Equal(0, Height(footprint), 9);
            Assert.Equal(TopoElement.desiredHeight * 3 / 10, footprint.get_BoundingBox(null).Min.Z, 9);
            Assert.All(Faces(footprint), face => Assert.Equal("footprint", doc.GetElement(face.MaterialElementId).Name));
        }

        [Fact]
        public void LandCoverIsColouredByCategoryThenByFill()
        {
            Document doc = RevitHost.NewProject();
            var importer = (SmartsiteImporter)RevitHost.CreateImporter("SmartSite");

            // Both features share the fill #010203. Only the "grass" feature's material differs
            // from that fill, giving 050205050. The "lava" feature falls back to the fill, giving
            // 001002003.
            Import(doc, importer,
                Feature("LineString", LINE, "{\"cat\":\"cover\",\"CateTitle\":\"grass\",\"fill\":\"#010203\"}"),
                Feature("LineString", LINE, "{\"cat\":\"cover\",\"CateTitle\":\"lava\",\"fill\":\"#010203\"}"));

            Assert.Equal(new[] { "WelraDex - cover001002003", "WelraDex - cover050205050" },
                GF.GetRevitElements<Material>(doc).Select(m => m.Name).Where(n => n.StartsWith("WelraDex - cover")).OrderBy(n => n));
        }

        /// <summary>
        /// Coordinates and properties are pasted in unquoted, so they must already be valid JSON.
        /// The type is overridden only to build a feature that is not of type "Feature".
        /// </summary>
        internal static string Feature(string geometryType, string coordinates, string properties, string type = "Feature")
        {
            return $"{{\"type\":\"{type}\",\"geometry\":{{\"type\":\"{geometryType}\",\"coordinates\":{coordinates}}},\"properties\":{properties}}}";
        }

        /// <summary>
        /// AddDataFeature adds the ids of what it creates to the shared list. The list is read
        /// after the transaction has ended.
        /// </summary>
        private static List<ElementId> Import(Document doc, GeoJsonImporter importer, params string[] features)
        {
            var data = JsonConvert.DeserializeObject<GeoJsonFeature>($"{{\"type\":\"FeatureCollection\",\"features\":[{string.Join(",", features)}]}}");
            var ids = new List<ElementId>();
            RevitHost.InTransaction(doc, () =>
            {
                data.Features.ForEach(feature => importer.AddDataFeature(feature, ids));
                // The list is returned only because InTransaction takes a function with a result;
                // the caller reads the outer variable instead.
                return ids;
            });
            return ids;
        }

        /// <summary>
        /// Only solids contribute faces; any other geometry in the shape is skipped.
        /// </summary>
        private static IEnumerable<Face> Faces(Element shape)
        {
            return shape.get_Geometry(new Options()).OfType<Solid>().SelectMany(solid => solid.Faces.Cast<Face>());
        }

        /// <summary>
        /// Vertical extent of the model bounding box in feet. With a null view it is the element's
        /// box in the model rather than in a view.
        /// </summary>
        private static double Height(Element shape)
        {
            BoundingBoxXYZ box = shape.get_BoundingBox(null);
            return box.Max.Z - box.Min.Z;
        }

        // Runs the import of a deliverable as the import handler does, in its transaction.
        private class RoadImport : GeoJsonImporter
        {
            public RoadImport() : base(RevitHost.Payload("Roads")) { }

            public Element Run(params string[] features)
            {
                byte[] geojson = Encoding.UTF8.GetBytes($"{{\"type\":\"FeatureCollection\",\"features\":[{string.Join(",", features)}]}}");
                // doc is inherited from the base importer, since RoadImport declares no document
                // of its own.
                return RevitHost.InTransaction(doc, () => OnImport(new DeliverableObject(geojson)));
            }
        }

        // Reaches the flat polygon builder that ImportPolygonCoords calls where there is no terrain.
        private class Footprints : BuildingImporter
        {
            private readonly Document _doc;

            /// <summary>
            /// The document is kept here because Flat needs it for its transaction, its shape type
            /// and its material.
            /// </summary>
            public Footprints(TxnData txnData, Document doc) : base(txnData)
            {
                _doc = doc;
            }

            public DirectShape Flat(string polygon, string properties)
            {
                // The ring JSON becomes rings of points of coordinates. The shape type is a
                // Generic Model type, and the material gets colour 1, 2, 3 and is named
                // "footprint", which the test later finds on every face.
                return RevitHost.InTransaction(_doc, () => StandardPolygonDs(
                    JsonConvert.DeserializeObject<List<List<List<double>>>>(polygon),
                    DirectShapeType.Create(_doc, "WelraDex - building", new ElementId(BuiltInCategory.OST_GenericModel)),
                    GF.CreateMaterial(_doc, "footprint", new Color(1, 2, 3)),
                    JsonConvert.DeserializeObject<FeatureProperties>(properties)));
            }
        }
    }
}
