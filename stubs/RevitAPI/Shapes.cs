// Stand-in for Revit's API (RevitAPI.dll): DirectShape and the TessellatedShapeBuilder. The builder
// makes one Solid per connected face set, whose faces are the faces added; a closed set gets the
// volume its faces enclose, an open shell none.
namespace Autodesk.Revit.DB
{
    public class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
            : this(new List<IList<XYZ>> { outerLoopVertices }, materialId)
        {
        }

        public TessellatedFace(IList<IList<XYZ>> loops, ElementId materialId)
        {
            Loops = loops.Select(l => (IList<XYZ>)l.ToList()).ToList();
            MaterialId = materialId;
        }

        internal IList<IList<XYZ>> Loops { get; }

        internal ElementId MaterialId { get; }
    }

    public class TessellatedShapeBuilderResult
    {
        readonly List<GeometryObject> objects;

        internal TessellatedShapeBuilderResult(IEnumerable<GeometryObject> objects)
        {
            this.objects = objects.ToList();
        }

        public IList<GeometryObject> GetGeometricalObjects() => objects.ToList();
    }

    public class TessellatedShapeBuilder
    {
        readonly List<(bool IsSolid, List<TessellatedFace> Faces)> faceSets = new List<(bool, List<TessellatedFace>)>();
        List<TessellatedFace> openSet;
        TessellatedShapeBuilderResult result;
        string failure = "Build has not been called.";

        public void OpenConnectedFaceSet(bool isSolid)
        {
            if (openSet != null)
                throw new Exceptions.InvalidOperationException("A connected face set is already open.");
            openSet = new List<TessellatedFace>();
            faceSets.Add((isSolid, openSet));
        }

        public void AddFace(TessellatedFace face)
        {
            if (openSet == null)
                throw new Exceptions.InvalidOperationException("No connected face set is open.");
            openSet.Add(face);
        }

        public void CloseConnectedFaceSet()
        {
            if (openSet == null)
                throw new Exceptions.InvalidOperationException("No connected face set is open.");
            openSet = null;
        }

        // Builds nothing when no face was added or a face has a loop of fewer than three distinct
        // points; GetBuildResult then throws.
        public void Build()
        {
            result = null;
            if (openSet != null)
                failure = "A connected face set is still open.";
            else if (!faceSets.Any(s => s.Faces.Count > 0))
                failure = "No faces were added to the builder.";
            else if (faceSets.SelectMany(s => s.Faces).SelectMany(f => f.Loops).Any(l => DistinctCount(l) < 3))
                failure = "A face loop has fewer than three distinct vertices.";
            else
            {
                failure = null;
                result = new TessellatedShapeBuilderResult(faceSets.Where(s => s.Faces.Count > 0)
                    .Select(s => new Solid(s.Faces.Select(f => new Face(f.Loops, f.MaterialId)), s.IsSolid && IsClosed(s.Faces))));
            }
        }

        public TessellatedShapeBuilderResult GetBuildResult()
        {
            return result ?? throw new Exceptions.InvalidOperationException("The builder could not build any geometry: " + failure);
        }

        static int DistinctCount(IList<XYZ> loop)
        {
            var distinct = new List<XYZ>();
            foreach (var point in loop)
            {
                if (!distinct.Any(p => p.IsAlmostEqualTo(point)))
                    distinct.Add(point);
            }
            return distinct.Count;
        }

        // Closed when every edge is shared by an even number of face boundaries.
        static bool IsClosed(IEnumerable<TessellatedFace> faces)
        {
            var edgeCounts = new Dictionary<string, int>();
            foreach (var loop in faces.SelectMany(f => f.Loops))
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    string a = Key(loop[i]);
                    string b = Key(loop[(i + 1) % loop.Count]);
                    if (a == b)
                        continue;
                    string edge = string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
                    edgeCounts[edge] = edgeCounts.TryGetValue(edge, out int count) ? count + 1 : 1;
                }
            }
            return edgeCounts.Values.All(c => c % 2 == 0);
        }

        static string Key(XYZ p) => FormattableString.Invariant($"{Math.Round(p.X, 6)},{Math.Round(p.Y, 6)},{Math.Round(p.Z, 6)}");
    }

    public class DirectShapeType : ElementType
    {
        DirectShapeType(Document document) : base(document) { }

        public static DirectShapeType Create(Document document, string name, ElementId categoryId)
        {
            var type = new DirectShapeType(document) { Name = name, Category = DirectShape.CategoryOf(document, categoryId) };
            return document.AddElement(type);
        }
    }

    // A DirectShape's geometry and bounding box come from the shape set on it.
    public class DirectShape : Element
    {
        List<GeometryObject> shape = new List<GeometryObject>();

        DirectShape(Document document) : base(document) { }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            return document.AddElement(new DirectShape(document) { Category = CategoryOf(document, categoryId) });
        }

        public string ApplicationId { get; set; }

        public string ApplicationDataId { get; set; }

        public void SetTypeId(ElementId typeId)
        {
            if (Document.GetElement(typeId) is not DirectShapeType)
                throw new Exceptions.ArgumentException("typeId is not a DirectShapeType.");
            ChangeTypeId(typeId);
        }

        /// <summary>
        /// Takes any list without checking it. Revit's SetShape validates the shape and throws an
        /// ArgumentException for geometry that DirectShape cannot hold.
        /// </summary>
        public void SetShape(IList<GeometryObject> shape)
        {
            this.shape = shape.ToList();
        }

        /// <summary>
        /// The options are ignored, so ComputeReferences and IncludeNonVisibleObjects change
        /// nothing here. In Revit, ComputeReferences decides whether the returned geometry carries
        /// references.
        /// </summary>
        public override GeometryElement get_Geometry(Options options) => new GeometryElement(shape);

        internal override IEnumerable<(BuiltInParameter, StorageType)> ParameterKinds => InstanceParameters;

        internal override void Move(XYZ translation)
        {
            var transform = Transform.CreateTranslation(translation);
            shape = shape.Select(o => o.Transformed(transform)).ToList();
        }

        /// <summary>
        /// Accepts any category the document has, both for DirectShape.CreateElement and for
        /// DirectShapeType.Create. Revit also throws for categories that
        /// DirectShape.IsValidCategoryId rejects.
        /// </summary>
        internal static Category CategoryOf(Document document, ElementId categoryId)
        {
            return document.Settings.Categories.get_Item((BuiltInCategory)categoryId.Value)
                ?? throw new Exceptions.ArgumentException($"categoryId {categoryId} is not a category of the document.");
        }
    }
}
