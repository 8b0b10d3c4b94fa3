// Stand-in for Revit's API (RevitAPI.dll): references, ray casts and Boolean operations. Revit's
// geometry kernel computes these; the stand-in answers as Revit does when it finds nothing or fails:
// ReferenceIntersector.FindNearest finds no hit, and ExecuteBooleanOperation throws Revit's
// InvalidOperationException for a failed Boolean operation.
namespace Autodesk.Revit.DB
{
    public enum FindReferenceTarget
    {
        Element = 0,
        Mesh = 1,
        Edge = 2,
        Curve = 3,
        Face = 4,
        All = 5
    }

    public enum BooleanOperationsType
    {
        Union = 0,
        Difference = 1,
        Intersect = 2
    }

    public class Reference
    {
        // A reference to the whole element, picked at the centre of its bounding box.
        internal Reference(Element element)
        {
            ElementId = element.Id;
            var box = element.get_BoundingBox(null);
            GlobalPoint = box == null ? null : (box.Min + box.Max) * 0.5;
        }

        public ElementId ElementId { get; }

        public XYZ GlobalPoint { get; }
    }

    public class ReferenceWithContext
    {
        readonly Reference reference;

        internal ReferenceWithContext(Reference reference)
        {
            this.reference = reference;
        }

        public Reference GetReference() => reference;
    }

    public class ReferenceIntersector
    {
        // The targets would only matter to a ray cast, which the stand-in does not make.
        public ReferenceIntersector(ICollection<ElementId> elementIds, FindReferenceTarget targetType, View3D view3d)
        {
        }

        // Ray casting is Revit's kernel: the stand-in reports no hit, as Revit does when the ray
        // meets none of the target elements.
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction) => null;
    }

    public static class BooleanOperationsUtils
    {
        // Boolean operations are Revit's kernel: the stand-in fails them as Revit does.
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            throw new Exceptions.InvalidOperationException($"Failed to perform the Boolean operation ({booleanType}) for the two solids.");
        }
    }
}
