// Stand-in for Revit's API (RevitAPI.dll): project information, site location, levels, toposolids
// and their types. A toposolid keeps its points: its bounding box, slab shape vertices and box
// geometry come from them.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document document) : base(document, BuiltInCategory.OST_ProjectInformation)
        {
            Name = "Project Information";
        }
    }

    // Latitude and longitude in radians.
    public class SiteLocation : Element
    {
        double latitude = 42.3584 * Math.PI / 180;
        double longitude = -71.0598 * Math.PI / 180;

        internal SiteLocation(Document document) : base(document) { }

        public double Latitude
        {
            get => latitude;
            set
            {
                double old = latitude;
                Document.Record(() => latitude = old);
                latitude = value;
            }
        }

        public double Longitude
        {
            get => longitude;
            set
            {
                double old = longitude;
                Document.Record(() => longitude = old);
                longitude = value;
            }
        }
    }

    public class Level : Element
    {
        internal Level(Document document, double elevation) : base(document, BuiltInCategory.OST_Levels)
        {
            Elevation = elevation;
        }

        public double Elevation { get; set; }

        // A new level named "Level n" after the levels already there.
        public static Level Create(Document document, double elevation)
        {
            var names = document.Elements.OfType<Level>().Select(l => l.Name).ToHashSet();
            int number = 1;
            while (names.Contains($"Level {number}"))
                number++;
            return document.AddElement(new Level(document, elevation) { Name = $"Level {number}" });
        }
    }

    public enum MaterialFunctionAssignment
    {
        None = 0,
        Structure = 1,
        Substrate = 2,
        Insulation = 3,
        Finish1 = 4,
        Finish2 = 5,
        Membrane = 6,
        StructuralDeck = 7
    }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer()
        {
        }

        public MaterialFunctionAssignment Function { get; set; }

        public double Width { get; set; }

        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;

        internal CompoundStructureLayer Copy() => new CompoundStructureLayer { Function = Function, Width = Width, MaterialId = MaterialId };
    }

    public class CompoundStructure
    {
        List<CompoundStructureLayer> layers;

        internal CompoundStructure(IEnumerable<CompoundStructureLayer> layers)
        {
            this.layers = layers.Select(l => l.Copy()).ToList();
        }

        public int VariableLayerIndex { get; set; } = -1;

        public IList<CompoundStructureLayer> GetLayers() => layers.Select(l => l.Copy()).ToList();

        public void SetLayers(IList<CompoundStructureLayer> layers)
        {
            this.layers = layers.Select(l => l.Copy()).ToList();
            if (VariableLayerIndex >= this.layers.Count)
                VariableLayerIndex = -1;
        }

        public void SetMaterialId(int layerIdx, ElementId materialId)
        {
            if (layerIdx < 0 || layerIdx >= layers.Count)
                throw new Exceptions.ArgumentException($"The layer index {layerIdx} is out of range.");
            layers[layerIdx].MaterialId = materialId;
        }

        internal double Width => layers.Sum(l => l.Width);

        internal CompoundStructure Copy() => new CompoundStructure(layers) { VariableLayerIndex = VariableLayerIndex };
    }

    public class ContourSettingItem
    {
        internal ContourSettingItem(double start, double stop, double step)
        {
            Start = start;
            Stop = stop;
            Step = step;
        }

        internal double Start { get; }
        internal double Stop { get; }
        internal double Step { get; }
    }

    public class ContourSetting
    {
        readonly List<(ContourSettingItem Item, bool Enabled)> items;

        internal ContourSetting(IEnumerable<(ContourSettingItem, bool)> items)
        {
            this.items = items.ToList();
        }

        public IList<ContourSettingItem> GetContourSettingItems() => items.Select(i => i.Item).ToList();

        public bool IsItemEnabled(ContourSettingItem item) => items.Any(i => i.Item == item && i.Enabled);

        // Leaves the setting unchanged when the item is not one of its own.
        public void DisableItem(ContourSettingItem item)
        {
            int index = items.FindIndex(i => i.Item == item);
            if (index >= 0)
                items[index] = (item, false);
        }

        internal ContourSetting Copy()
        {
            return new ContourSetting(items.Select(i => (new ContourSettingItem(i.Item.Start, i.Item.Stop, i.Item.Step), i.Enabled)));
        }
    }

    public class HostObjAttributes : ElementType
    {
        CompoundStructure structure;

        internal HostObjAttributes(Document document, CompoundStructure structure) : base(document)
        {
            this.structure = structure;
        }

        public CompoundStructure GetCompoundStructure() => structure.Copy();

        public void SetCompoundStructure(CompoundStructure structure)
        {
            this.structure = structure.Copy();
        }

        internal override Element CopyElement()
        {
            var copy = (HostObjAttributes)base.CopyElement();
            copy.structure = structure.Copy();
            return copy;
        }
    }

    // The template's type has one one-foot structure layer and contours every 1 ft and 5 ft.
    public class ToposolidType : HostObjAttributes
    {
        ContourSetting contourSetting = new ContourSetting(new[]
        {
            (new ContourSettingItem(0, 1000, 1), true),
            (new ContourSettingItem(0, 1000, 5), true)
        });

        internal ToposolidType(Document document)
            : base(document, new CompoundStructure(new[] { new CompoundStructureLayer { Function = MaterialFunctionAssignment.Structure, Width = 1 } }))
        {
        }

        public ContourSetting GetContourSetting() => contourSetting.Copy();

        // Revit's own spelling.
        public void SetContourSettting(ContourSetting contourSetting)
        {
            this.contourSetting = contourSetting.Copy();
        }

        internal override Element CopyElement()
        {
            var copy = (ToposolidType)base.CopyElement();
            copy.contourSetting = contourSetting.Copy();
            return copy;
        }
    }

    public class SlabShapeVertex
    {
        internal SlabShapeVertex(XYZ position)
        {
            Position = position;
        }

        public XYZ Position { get; }
    }

    public class SlabShapeVertexArray : IEnumerable
    {
        readonly List<SlabShapeVertex> vertices;

        internal SlabShapeVertexArray(IEnumerable<SlabShapeVertex> vertices)
        {
            this.vertices = vertices.ToList();
        }

        public int Size => vertices.Count;

        public IEnumerator GetEnumerator() => vertices.GetEnumerator();
    }

    public class SlabShapeEditor
    {
        readonly Toposolid toposolid;

        internal SlabShapeEditor(Toposolid toposolid)
        {
            this.toposolid = toposolid;
        }

        // A snapshot of the vertices, so deleting while going through it is safe.
        public SlabShapeVertexArray SlabShapeVertices => new SlabShapeVertexArray(toposolid.Points.Select(p => new SlabShapeVertex(p)));

        public void DeletePoint(SlabShapeVertex vertex)
        {
            toposolid.SetPoints(toposolid.Points.Where(p => p != vertex.Position));
        }

        public void AddPoints(IList<XYZ> points)
        {
            toposolid.SetPoints(toposolid.Points.Concat(points));
        }
    }

    public class Toposolid : Element
    {
        static readonly (BuiltInParameter, StorageType)[] parameterKinds = InstanceParameters.Concat(new[]
        {
            (BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM, StorageType.Double),
            (BuiltInParameter.TOPOSURFACE_LEVEL_OFFSET_PARAM, StorageType.Double),
            (BuiltInParameter.TOPOGRAPHY_ELEVATION, StorageType.ElementId)
        }).ToArray();

        List<XYZ> points;
        readonly ElementId levelId;

        Toposolid(Document document, IEnumerable<XYZ> points, ElementId typeId, ElementId levelId, ElementId hostTopoId)
            : base(document, BuiltInCategory.OST_Toposolid)
        {
            this.points = points.ToList();
            this.levelId = levelId;
            HostTopoId = hostTopoId;
            Name = "Toposolid";
            ChangeTypeId(typeId);
        }

        public static Toposolid Create(Document document, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
        {
            if (document.GetElement(topoTypeId) is not ToposolidType)
                throw new Exceptions.ArgumentException("topoTypeId is not a toposolid type.");
            if (document.GetElement(levelId) is not Level)
                throw new Exceptions.ArgumentException("levelId is not a level.");
            return document.AddElement(new Toposolid(document, points, topoTypeId, levelId, ElementId.InvalidElementId));
        }

        public static bool IsSmoothedSurfaceEnabled(Document document) => document.SmoothedSurfaceEnabled;

        public static void SetSmoothedSurface(Document document, bool enable)
        {
            document.SmoothedSurfaceEnabled = enable;
        }

        // The host of a subdivision; InvalidElementId for a main toposolid.
        public ElementId HostTopoId { get; }

        public ElementId LevelId => levelId;

        public ICollection<ElementId> GetSubDivisionIds()
        {
            return Document.Elements.OfType<Toposolid>().Where(t => t.HostTopoId == Id).Select(t => t.Id).ToList();
        }

        // A toposolid hosted on this one, with the corners of the loops as its points.
        public Toposolid CreateSubDivision(Document document, IList<CurveLoop> curveLoops)
        {
            var loopPoints = curveLoops.SelectMany(l => l.StartPoints()).ToList();
            var hostBox = BoundingBoxXYZ.Around(points);
            var box = BoundingBoxXYZ.Around(loopPoints);
            if (hostBox == null || box == null || box.Min.X >= hostBox.Max.X || box.Max.X <= hostBox.Min.X || box.Min.Y >= hostBox.Max.Y || box.Max.Y <= hostBox.Min.Y)
                throw new Exceptions.InvalidOperationException("Cannot associate the new subregion with the assigned target because there is no geometric overlap, or they have mismatched design options.");
            return document.AddElement(new Toposolid(document, loopPoints, GetTypeId(), levelId, Id));
        }

        public SlabShapeEditor GetSlabShapeEditor() => new SlabShapeEditor(this);

        // A box over the points' extent, from their highest point down to the level (or down by the
        // type's thickness where the level is not below them).
        public override GeometryElement get_Geometry(Options options)
        {
            // Revit's toposolid geometry follows the sculpted surface; this stub gives only a box,
            // and null where the points span no area in plan, for example when they all lie on one
            // line parallel to an axis.
            var box = BoundingBoxXYZ.Around(points);
            if (box == null || box.Max.X - box.Min.X <= 0 || box.Max.Y - box.Min.Y <= 0)
                return null;
            double bottom = (Document.GetElement(levelId) as Level)?.Elevation ?? box.Min.Z;
            if (bottom >= box.Min.Z)
            {
                double thickness = (Document.GetElement(GetTypeId()) as ToposolidType)?.GetCompoundStructure().Width ?? 0;
                bottom = box.Min.Z - (thickness > 0 ? thickness : 1);
            }
            var corners = new List<XYZ>
            {
                new XYZ(box.Min.X, box.Min.Y, bottom),
                new XYZ(box.Max.X, box.Min.Y, bottom),
                new XYZ(box.Max.X, box.Max.Y, bottom),
                new XYZ(box.Min.X, box.Max.Y, bottom)
            };
            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.FromPoints(corners) }, XYZ.BasisZ, box.Max.Z - bottom);
            return new GeometryElement(new[] { solid });
        }

        internal IList<XYZ> Points => points.ToList();

        internal void SetPoints(IEnumerable<XYZ> newPoints)
        {
            var old = points;
            Document.Record(() => points = old);
            points = newPoints.ToList();
        }

        internal override IEnumerable<(BuiltInParameter, StorageType)> ParameterKinds => parameterKinds;

        internal override IEnumerable<XYZ> GeometryPoints => points;

        internal override IEnumerable<Element> Dependents => Document.Elements.OfType<Toposolid>().Where(t => t.HostTopoId == Id);

        internal override void Move(XYZ translation)
        {
            points = points.Select(p => p + translation).ToList();
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    // A topography surface keeps its points; its boundary is their convex hull in plan, and its
    // geometry a mesh fanned over that hull (a stand-in for Revit's triangulation).
    public class TopographySurface : Element
    {
        List<XYZ> points;
        readonly ElementId hostId;

        TopographySurface(Document document, IEnumerable<XYZ> points, ElementId hostId) : base(document, BuiltInCategory.OST_Topography)
        {
            this.points = points.ToList();
            this.hostId = hostId;
            Name = "Surface";
        }

        public static TopographySurface Create(Document document, IList<XYZ> points)
        {
            if (points.Count < 3)
                throw new Exceptions.ArgumentException("A topography surface needs at least three points.");
            return document.AddElement(new TopographySurface(document, points, ElementId.InvalidElementId));
        }

        internal static TopographySurface CreateSubRegion(Document document, IEnumerable<XYZ> points, ElementId hostId)
        {
            return document.AddElement(new TopographySurface(document, points, hostId));
        }

        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;

        public bool IsSiteSubRegion => hostId != ElementId.InvalidElementId;

        public SiteSubRegion AsSiteSubRegion() => IsSiteSubRegion ? new SiteSubRegion(this, hostId) : null;

        public IList<ElementId> GetHostedSubRegionIds()
        {
            return Document.Elements.OfType<TopographySurface>().Where(t => t.hostId == Id).Select(t => t.Id).ToList();
        }

        public IList<XYZ> GetPoints() => points.ToList();

        public IList<XYZ> GetBoundaryPoints() => ConvexHull(points);

        /// <summary>
        /// Revit allows point edits on a topography surface only inside an active
        /// TopographyEditScope; this stub checks for no scope here, in DeletePoints or in
        /// ChangePointElevation, so these edits succeed at any time.
        /// </summary>
        public void AddPoints(IList<XYZ> points)
        {
            SetPoints(this.points.Concat(points));
        }

        public void DeletePoints(IList<XYZ> points)
        {
            SetPoints(this.points.Where(p => !points.Any(d => d.IsAlmostEqualTo(p))));
        }

        public void ChangePointElevation(XYZ point, double elevation)
        {
            SetPoints(points.Select(p => p.IsAlmostEqualTo(point) ? new XYZ(p.X, p.Y, elevation) : p));
        }

        public override GeometryElement get_Geometry(Options options)
        {
            // Interior points do not shape this mesh, unlike Revit's triangulation of all points:
            // it is a fan from the hull's first corner, so five hull corners give the triangles
            // 0-1-2, 0-2-3 and 0-3-4.
            var hull = ConvexHull(points);
            if (hull.Count < 3)
                return new GeometryElement(Array.Empty<GeometryObject>());
            var indices = new List<int>();
            for (int i = 1; i + 1 < hull.Count; i++)
                indices.AddRange(new[] { 0, i, i + 1 });
            return new GeometryElement(new[] { new Mesh(hull, indices) });
        }

        void SetPoints(IEnumerable<XYZ> newPoints)
        {
            var old = points;
            Document.Record(() => points = old);
            points = newPoints.ToList();
        }

        internal override IEnumerable<(BuiltInParameter, StorageType)> ParameterKinds => InstanceParameters;

        internal override IEnumerable<XYZ> GeometryPoints => points;

        internal override IEnumerable<Element> Dependents => Document.Elements.OfType<TopographySurface>().Where(t => t.hostId == Id);

        internal override void Move(XYZ translation)
        {
            points = points.Select(p => p + translation).ToList();
        }

        // Counterclockwise hull in plan (monotone chain), keeping each corner's elevation.
        static List<XYZ> ConvexHull(IEnumerable<XYZ> input)
        {
            var sorted = input.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (sorted.Count < 3)
                return sorted;
            var hull = new List<XYZ>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                foreach (var p in sorted)
                {
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                hull.RemoveAt(hull.Count - 1);
                sorted.Reverse();
            }
            return hull;
        }

        static double Cross(XYZ o, XYZ a, XYZ b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }

    public class SiteSubRegion
    {
        internal SiteSubRegion(TopographySurface surface, ElementId hostId)
        {
            TopographySurface = surface;
            HostId = hostId;
        }

        public TopographySurface TopographySurface { get; }

        public ElementId HostId { get; }

        // A subregion on the host surface, with the corners of the loops as its points.
        public static SiteSubRegion Create(Document document, IList<CurveLoop> curveLoops, ElementId hostTopoSurfaceId)
        {
            if (document.GetElement(hostTopoSurfaceId) is not TopographySurface host || host.IsSiteSubRegion)
                throw new Exceptions.ArgumentException("hostTopoSurfaceId is not a topography surface that can host subregions.");
            var surface = TopographySurface.CreateSubRegion(document, curveLoops.SelectMany(l => l.StartPoints()), hostTopoSurfaceId);
            return new SiteSubRegion(surface, hostTopoSurfaceId);
        }
    }

    public class TopographyEditScope : EditScope
    {
        /// <summary>
        /// The transaction name is ignored here; in Revit it names the undo entry that the edit
        /// scope leaves.
        /// </summary>
        public TopographyEditScope(Document document, string transactionName) : base(document) { }

        // Starts editing the surface; as in Revit, not while a transaction is open.
        public ElementId Start(ElementId topoSurfaceId)
        {
            RequireInactive();
            if (Document.OpenTransaction != null)
                throw new Exceptions.InvalidOperationException("The edit scope cannot be started while a transaction is open.");
            if (Document.GetElement(topoSurfaceId) is not TopographySurface)
                throw new Exceptions.ArgumentException("topoSurfaceId is not a topography surface.");
            IsActive = true;
            return topoSurfaceId;
        }

        public TransactionStatus Commit(IFailuresPreprocessor failuresPreprocessor)
        {
            RequireActive();
            IsActive = false;
            var result = Document.ProcessFailures(new FailureHandlingOptions().SetFailuresPreprocessor(failuresPreprocessor));
            return result == FailureProcessingResult.ProceedWithRollBack ? TransactionStatus.RolledBack : TransactionStatus.Committed;
        }
    }
}
