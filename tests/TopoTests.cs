/*
 * Builds a toposolid from four corner points with PMTopoSolid.Create on the level from
 * TopoElement.GetGroundLevel, then checks its level, type name and bounding box. The second test
 * cuts a square subdivision out of it and makes that the target terrain. Every model change runs
 * inside RevitHost.InTransaction, and NewProject gives each test a fresh document and selection.
 */
using Autodesk.Revit.DB;
using WelraDex.DataStructures;
using Xunit;

namespace WelraDex.Tests
{
    // The terrain toposolid, its subdivisions, and the target terrain kept in the model.
    [Collection(RevitHost.Name)]
    public class TopoTests
    {
        /// <summary>
        /// Corners of a 250 ft square from (150, 150) to (400, 400), each at a different height, so
        /// the surface is not flat.
        /// </summary>
        private static readonly List<XYZ> POINTS = new List<XYZ> { new XYZ(150, 150, 3), new XYZ(400, 150, 5), new XYZ(400, 400, 8), new XYZ(150, 400, 4) };

        [Fact]
        public void CreateMakesAToposolidOnTheLevelWithTheNextFreeTypeName()
        {
            Document doc = RevitHost.NewProject();

            var (topo, ground) = RevitHost.InTransaction(doc, () =>
            {
                // With two types, "PM Toposolid 2" is the first name tried; it is taken whatever its case.
                GF.GetRevitElements<ToposolidType>(doc).First().Duplicate("pm toposolid 2");
                Level level = TopoElement.GetGroundLevel(doc);
                // A second call returns the same level, and only one level named PM Ground Level
                // is expected to exist afterwards.
                Assert.Equal(level.Id, TopoElement.GetGroundLevel(doc).Id);
                return (PMTopoSolid.Create(doc, POINTS, null, level.Id), level);
            });

            Assert.Equal(ground.Id, topo.Topo.LevelId);
            Assert.Equal("PM Toposolid 3", doc.GetElement(topo.Topo.GetTypeId()).Name);
            Assert.Single(GF.GetRevitElements<Level>(doc), l => l.Name == "PM Ground Level");
            // Without "PM View 3D" the box comes from the slab shape's vertices alone, all over 100 ft from the origin.
            BoundingBoxXYZ box = topo.GetBoundingBox();
            // The box matches the points' X and Y extent exactly.
            Assert.Equal((150, 150, 400, 400), (box.Min.X, box.Min.Y, box.Max.X, box.Max.Y));
        }

        [Fact]
        public void SubdivisionIsHostedOnItsToposolidAndTargetIsKeptInTheModel()
        {
            Document doc = RevitHost.NewProject();
            var topo = RevitHost.InTransaction(doc, () => PMTopoSolid.Create(doc, POINTS, null, TopoElement.GetGroundLevel(doc).Id));
            var loop = new CurveLoop();
            var corners = new[] { new XYZ(200, 200, 0), new XYZ(250, 200, 0), new XYZ(250, 250, 0), new XYZ(200, 250, 0) };
            // (i + 1) % 4 closes the loop from the last corner back to the first.
            for (int i = 0; i < 4; i++)
                loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));

            // The subdivision is a 50 ft square inside the toposolid's footprint.
            TopoElement sub = RevitHost.InTransaction(doc, () => topo.CreateSubElement(new List<CurveLoop> { loop }));
            // Called outside any test transaction; the stored UniqueId and the active selection
            // are checked below.
            new MainDialogEventHandler().SetTargetTerrainToModel(sub);

            Assert.True(sub.IsSubElement());
            Assert.False(topo.IsSubElement());
            Assert.Equal(topo.Id, sub.GetParentElement().Id);
            Assert.Contains(sub.Id, topo.Topo.GetSubDivisionIds());
            // desiredHeight is the value the subdivision's height above its level is set to.
            Assert.Equal(TopoElement.desiredHeight, sub.Element.get_Parameter(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM).AsDouble());
            Assert.StartsWith("PM Toposolid Sub-region", doc.GetElement(sub.Element.GetTypeId()).Name);
            Assert.Equal(sub.Element.UniqueId, WelraDexStorage.ReadData<string>(doc.SiteLocation, "TargetTopoID"));
            Assert.Equal(new[] { sub.Id }, App.UIApplication.ActiveUIDocument.Selection.GetElementIds());
        }
    }
}
