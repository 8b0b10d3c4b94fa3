// Stand-in for Revit's API (RevitAPIUI.dll): the selection. With no user to pick, PickObject picks
// the first element the filter allows and, where none is allowed, ends as a cancelled pick does.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Nothing = 0,
        Element = 1,
        PointOnElement = 2,
        Edge = 3,
        Face = 4,
        LinkedElement = 5,
        Subelement = 6
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        readonly Document document;
        List<ElementId> elementIds = new List<ElementId>();

        internal Selection(Document document)
        {
            this.document = document;
        }

        public ICollection<ElementId> GetElementIds() => elementIds.Where(id => document.GetElement(id) != null).ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            this.elementIds = elementIds.ToList();
        }

        // Whole elements pass through AllowElement; for other object types the element's reference
        // must also pass AllowReference.
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            foreach (var element in document.Elements)
            {
                if (!selectionFilter.AllowElement(element))
                    continue;
                var reference = new Reference(element);
                if (objectType == ObjectType.Element || selectionFilter.AllowReference(reference, reference.GlobalPoint))
                    return reference;
            }
            throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
        }
    }
}
