// Stand-in for Revit's API (RevitAPI.dll): points, vectors, transforms, curves, faces, solids and
// meshes, with real vector arithmetic. Faces keep their boundary loops as point lists.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ() : this(0, 0, 0) { }

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        internal double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

        public XYZ Normalize()
        {
            double length = GetLength();
            return length == 0 ? Zero : new XYZ(X / length, Y / length, Z / length);
        }

        public double DistanceTo(XYZ source) => (this - source).GetLength();

        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;

        public XYZ CrossProduct(XYZ source)
        {
            return new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        }

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1.0e-9);

        internal bool IsAlmostEqualTo(XYZ source, double tolerance)
        {
            return Math.Abs(X - source.X) <= tolerance && Math.Abs(Y - source.Y) <= tolerance && Math.Abs(Z - source.Z) <= tolerance;
        }

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double value) => new XYZ(a.X * value, a.Y * value, a.Z * value);
        public static XYZ operator *(double value, XYZ a) => a * value;

        public override string ToString() => FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");
    }

    public class UV
    {
        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }
        public double V { get; }
    }

    /// <summary>
    /// Holds only an origin, so every transform in this stub is a translation and OfPoint just adds
    /// it. Revit's Transform also has BasisX, BasisY and BasisZ and can rotate, mirror or scale.
    /// </summary>
    public class Transform
    {
        internal Transform(XYZ origin)
        {
            Origin = origin;
        }

        internal XYZ Origin { get; }

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector);

        internal XYZ OfPoint(XYZ point) => point + Origin;
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = new XYZ(-100, -100, -100);
        public XYZ Max { get; set; } = new XYZ(100, 100, 100);

        // The box around the points, or null when there are none.
        internal static BoundingBoxXYZ Around(IEnumerable<XYZ> points)
        {
            var list = points.ToList();
            if (list.Count == 0)
                return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                Max = new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z))
            };
        }
    }

    public abstract class GeometryObject
    {
        internal abstract IEnumerable<XYZ> Points { get; }

        internal abstract GeometryObject Transformed(Transform transform);
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);

        public abstract IList<XYZ> Tessellate();

        internal abstract Curve Reversed();
    }

    public class Line : Curve
    {
        readonly XYZ start;
        readonly XYZ end;

        internal Line(XYZ start, XYZ end)
        {
            this.start = start;
            this.end = end;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < ApplicationServices.Application.ShortCurveToleranceValue)
                throw new Exceptions.ArgumentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line(endpoint1, endpoint2);
        }

        public override XYZ GetEndPoint(int index)
        {
            if (index != 0 && index != 1)
                throw new Exceptions.ArgumentException("The index must be 0 or 1.");
            return index == 0 ? start : end;
        }

        public override IList<XYZ> Tessellate() => new List<XYZ> { start, end };

        internal override Curve Reversed() => new Line(end, start);

        internal override IEnumerable<XYZ> Points => new[] { start, end };

        internal override GeometryObject Transformed(Transform transform) => new Line(transform.OfPoint(start), transform.OfPoint(end));
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> curves = new List<Curve>();

        public void Append(Curve curve)
        {
            curves.Add(curve);
        }

        // True when the loop turns counterclockwise seen from the tip of the normal, by the sign of
        // its area projected on the plane normal to it.
        public bool IsCounterclockwise(XYZ normal)
        {
            return Polygon.VectorArea(curves.Select(c => c.GetEndPoint(0)).ToList()).DotProduct(normal) > 0;
        }

        public void Flip()
        {
            var reversed = curves.Select(c => c.Reversed()).Reverse().ToList();
            curves.Clear();
            curves.AddRange(reversed);
        }

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // The loop from its corner points, one Line per edge, closing back to the first point.
        internal static CurveLoop FromPoints(IList<XYZ> points)
        {
            var loop = new CurveLoop();
            for (int i = 0; i < points.Count; i++)
            {
                XYZ a = points[i];
                XYZ b = points[(i + 1) % points.Count];
                if (!a.IsAlmostEqualTo(b))
                    loop.Append(new Line(a, b));
            }
            return loop;
        }

        internal List<XYZ> StartPoints() => curves.Select(c => c.GetEndPoint(0)).ToList();
    }

    public class Face
    {
        internal Face(IList<IList<XYZ>> loops, ElementId materialId)
        {
            Loops = loops.Select(l => (IList<XYZ>)l.ToList()).ToList();
            MaterialElementId = materialId ?? ElementId.InvalidElementId;
        }

        internal List<IList<XYZ>> Loops { get; }

        public ElementId MaterialElementId { get; }

        public IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            return Loops.Select(CurveLoop.FromPoints).ToList();
        }

        internal Face Transformed(Transform transform)
        {
            return new Face(Loops.Select(l => (IList<XYZ>)l.Select(transform.OfPoint).ToList()).ToList(), MaterialElementId);
        }
    }

    public class FaceArray : IEnumerable
    {
        readonly List<Face> faces;

        internal FaceArray(IEnumerable<Face> faces)
        {
            this.faces = faces.ToList();
        }

        public int Size => faces.Count;

        public IEnumerator GetEnumerator() => faces.GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        readonly List<Face> faces;

        // A closed shell gets the volume its faces enclose; an open one has none.
        internal Solid(IEnumerable<Face> faces, bool closed)
        {
            this.faces = faces.ToList();
            Volume = closed ? Polygon.EnclosedVolume(this.faces) : 0;
        }

        Solid(List<Face> faces, double volume)
        {
            this.faces = faces;
            Volume = volume;
        }

        public FaceArray Faces => new FaceArray(faces);

        public double Volume { get; }

        internal override IEnumerable<XYZ> Points => faces.SelectMany(f => f.Loops).SelectMany(l => l);

        internal override GeometryObject Transformed(Transform transform)
        {
            return new Solid(faces.Select(f => f.Transformed(transform)).ToList(), Volume);
        }
    }

    public class MeshTriangle
    {
        readonly XYZ[] vertices;

        internal MeshTriangle(XYZ a, XYZ b, XYZ c)
        {
            vertices = new[] { a, b, c };
        }

        public XYZ get_Vertex(int index) => vertices[index];
    }

    public class Mesh : GeometryObject
    {
        readonly List<XYZ> vertices;
        readonly List<int> indices;

        // Vertices and, three by three, the vertex indices of each triangle.
        internal Mesh(IList<XYZ> vertices, IList<int> indices)
        {
            this.vertices = vertices.ToList();
            this.indices = indices.ToList();
        }

        public int NumTriangles => indices.Count / 3;

        public IList<XYZ> Vertices => vertices.ToList();

        public MeshTriangle get_Triangle(int index)
        {
            return new MeshTriangle(vertices[indices[3 * index]], vertices[indices[3 * index + 1]], vertices[indices[3 * index + 2]]);
        }

        internal override IEnumerable<XYZ> Points => vertices;

        internal override GeometryObject Transformed(Transform transform) => new Mesh(vertices.Select(transform.OfPoint).ToList(), indices);
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects)
        {
            this.objects = objects.ToList();
        }

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override IEnumerable<XYZ> Points => objects.SelectMany(o => o.Points);

        internal override GeometryObject Transformed(Transform transform) => new GeometryElement(objects.Select(o => o.Transformed(transform)));
    }

    public class GeometryInstance : GeometryObject
    {
        readonly GeometryElement symbolGeometry;
        readonly Transform transform;

        internal GeometryInstance(GeometryElement symbolGeometry, Transform transform)
        {
            this.symbolGeometry = symbolGeometry;
            this.transform = transform;
        }

        public GeometryElement GetInstanceGeometry() => (GeometryElement)symbolGeometry.Transformed(transform);

        internal override IEnumerable<XYZ> Points => GetInstanceGeometry().Points;

        internal override GeometryObject Transformed(Transform other)
        {
            return new GeometryInstance(symbolGeometry, Transform.CreateTranslation(transform.Origin + other.Origin));
        }
    }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) => (Solid)solid.Transformed(transform);
    }

    public static class GeometryCreationUtilities
    {
        // The prism swept by the profile: a bottom face with the profile loops, a top face with them
        // moved by direction * distance, and one quad side face per profile edge.
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            // Only an empty or null list is rejected here. The stub does not check that the loops
            // are closed, planar and free of self-intersection, and Revit throws an
            // ArgumentException for loops that are not. Any loop is accepted, and a profile that
            // breaks those rules still gets faces and a volume.
            if (profileLoops == null || profileLoops.Count == 0)
                throw new Exceptions.ArgumentException("The input curve loops cannot be empty.");
            XYZ direction = extrusionDir.Normalize();
            XYZ offset = direction * extrusionDist;
            var loops = profileLoops.Select(l => l.StartPoints()).ToList();

            // Outer loop counterclockwise about the direction, holes clockwise, so every face below
            // comes out facing away from the solid.
            for (int i = 0; i < loops.Count; i++)
            {
                bool counterclockwise = Polygon.VectorArea(loops[i]).DotProduct(direction) > 0;
                if (counterclockwise != (i == 0))
                    loops[i].Reverse();
            }

            var faces = new List<Face>
            {
                new Face(loops.Select(l => (IList<XYZ>)Enumerable.Reverse(l).ToList()).ToList(), ElementId.InvalidElementId),
                new Face(loops.Select(l => (IList<XYZ>)l.Select(p => p + offset).ToList()).ToList(), ElementId.InvalidElementId)
            };
            foreach (var loop in loops)
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    XYZ a = loop[i];
                    XYZ b = loop[(i + 1) % loop.Count];
                    faces.Add(new Face(new List<IList<XYZ>> { new List<XYZ> { a, b, b + offset, a + offset } }, ElementId.InvalidElementId));
                }
            }
            return new Solid(faces, true);
        }
    }

    // Plane polygon helpers shared by the geometry classes.
    internal static class Polygon
    {
        // Half the sum of the edge cross products: normal to the polygon, as long as its area.
        internal static XYZ VectorArea(IList<XYZ> loop)
        {
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < loop.Count; i++)
                sum += loop[i].CrossProduct(loop[(i + 1) % loop.Count]);
            return sum * 0.5;
        }

        // Divergence theorem over a fan triangulation of each face: the outer loop's tetrahedra to a
        // reference point, minus those of its holes.
        internal static double EnclosedVolume(IList<Face> faces)
        {
            var first = faces.SelectMany(f => f.Loops).SelectMany(l => l).FirstOrDefault();
            if (first == null)
                return 0;
            double sum = 0;
            foreach (var face in faces)
            {
                XYZ outerArea = VectorArea(face.Loops[0]);
                for (int i = 0; i < face.Loops.Count; i++)
                {
                    double part = FanVolume(face.Loops[i], first);
                    bool hole = i > 0;
                    if (hole && VectorArea(face.Loops[i]).DotProduct(outerArea) > 0)
                        part = -part;
                    sum += part;
                }
            }
            return Math.Abs(sum);
        }

        static double FanVolume(IList<XYZ> loop, XYZ origin)
        {
            double sum = 0;
            XYZ a = loop[0] - origin;
            for (int i = 1; i + 1 < loop.Count; i++)
                sum += a.DotProduct((loop[i] - origin).CrossProduct(loop[i + 1] - origin));
            return sum / 6.0;
        }
    }
}
