// Stand-in for Revit's API (RevitAPI.dll): the document, which keeps its elements in memory. A new
// project document holds what Revit's default project template holds and the add-in relies on.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        readonly Dictionary<string, Element> byUniqueId = new Dictionary<string, Element>();
        readonly string episode = Guid.NewGuid().ToString();
        readonly Units units;
        long nextId = 1;

        internal Document(Application application, UnitSystem unitSystem)
        {
            Application = application;
            Create = new Creation.Document(this);
            units = new Units(unitSystem);

            ProjectInformation = AddElement(new ProjectInfo(this));
            SiteLocation = AddElement(new SiteLocation(this));
            AddElement(new Level(this, 0) { Name = "Level 1" });
            AddElement(new Level(this, unitSystem == UnitSystem.Metric ? 4000 * 0.001 / 0.3048 : 10) { Name = "Level 2" });
            AddElement(new ViewFamilyType(this, ViewFamily.ThreeDimensional) { Name = "3D View" });
            var planType = AddElement(new ViewFamilyType(this, ViewFamily.FloorPlan) { Name = "Floor Plan" });
            ActiveView = AddElement(new ViewPlan(this) { Name = "Level 1" });
            ActiveView.ChangeTypeId(planType.Id);
            AddElement(new ToposolidType(this) { Name = "Toposolid" });
        }

        public Application Application { get; }

        public Creation.Document Create { get; }

        public Settings Settings { get; } = new Settings();

        public SiteLocation SiteLocation { get; }

        public ProjectInfo ProjectInformation { get; }

        public View ActiveView { get; internal set; }

        public Element GetElement(ElementId id)
        {
            return id != null && elements.TryGetValue(id.Value, out Element element) ? element : null;
        }

        public Element GetElement(string uniqueId)
        {
            return uniqueId != null && byUniqueId.TryGetValue(uniqueId, out Element element) ? element : null;
        }

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        // Deletes the elements with those that depend on them and answers the ids of all deleted.
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var doomed = new List<Element>();
            foreach (var id in elementIds)
            {
                var element = GetElement(id) ?? throw new Exceptions.ArgumentException($"The element {id} does not exist in the document.");
                CollectWithDependents(element, doomed);
            }
            foreach (var element in doomed)
                RemoveElement(element);
            return doomed.Select(e => e.Id).ToList();
        }

        public Units GetUnits() => units.Copy();

        // Loads an existing .rfa file as a family named after the file, with one family symbol of the
        // same name in Planting; false for a missing file or a family already loaded.
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            if (!File.Exists(filename))
                return false;
            string name = Path.GetFileNameWithoutExtension(filename);
            if (Elements.OfType<Family>().Any(f => f.Name == name))
                return false;
            family = AddElement(new Family(this) { Name = name });
            AddElement(new FamilySymbol(this, family) { Name = name });
            return true;
        }

        // Everything the stand-in reports is computed when asked, so there is nothing left to update.
        public void Regenerate()
        {
        }

        public FailureMessageKey PostFailure(FailureMessage message)
        {
            if (OpenTransaction == null)
                throw new Exceptions.InvalidOperationException("Failures can only be posted in an open transaction.");
            PendingFailures.Add(message);
            return new FailureMessageKey(PendingFailures.Count);
        }

        internal Transaction OpenTransaction { get; set; }

        internal List<FailureMessage> PendingFailures { get; } = new List<FailureMessage>();

        internal bool SmoothedSurfaceEnabled { get; set; }

        internal IEnumerable<Element> Elements => elements.Values.ToList();

        internal bool Contains(Element element) => element.Id != null && GetElement(element.Id) == element;

        // Keeps how to undo a change for the open transaction's rollback.
        internal void Record(Action undo)
        {
            OpenTransaction?.Record(undo);
        }

        /// <summary>
        /// No check of OpenTransaction is made here. Revit throws when the model is changed outside
        /// a transaction, but this stub lets Delete, LoadFamily, NewGroup and NewFamilyInstances2
        /// run with none open, and such changes are simply not recorded for rollback.
        /// </summary>
        internal T AddElement<T>(T element) where T : Element
        {
            if (element.Id == null)
            {
                element.Id = new ElementId(nextId++);
                element.UniqueId = $"{episode}-{element.Id.Value:x8}";
            }
            elements[element.Id.Value] = element;
            byUniqueId[element.UniqueId] = element;
            Record(() => RemoveElement(element));
            return element;
        }

        void RemoveElement(Element element)
        {
            elements.Remove(element.Id.Value);
            byUniqueId.Remove(element.UniqueId);
            Record(() => AddElement(element));
        }

        void CollectWithDependents(Element element, List<Element> doomed)
        {
            if (doomed.Contains(element))
                return;
            doomed.Add(element);
            foreach (var dependent in element.Dependents)
                CollectWithDependents(dependent, doomed);
        }

        // Runs the transaction's preprocessor on the pending failures, then the application's
        // FailuresProcessing handlers, and clears them.
        internal FailureProcessingResult ProcessFailures(FailureHandlingOptions options)
        {
            if (PendingFailures.Count == 0)
                return FailureProcessingResult.Continue;
            var accessor = new FailuresAccessor(this, options);
            var result = FailureProcessingResult.Continue;
            if (options.Preprocessor != null)
                result = options.Preprocessor.PreprocessFailures(accessor);
            if (result == FailureProcessingResult.Continue)
                result = Application.RaiseFailuresProcessing(this, accessor);
            PendingFailures.Clear();
            return result;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    public class FamilyInstanceCreationData
    {
        public FamilyInstanceCreationData(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            Location = location;
            Symbol = symbol;
            StructuralType = structuralType;
        }

        internal XYZ Location { get; }
        internal FamilySymbol Symbol { get; }
        internal StructuralType StructuralType { get; }
    }

    public class Document
    {
        readonly DB.Document document;

        internal Document(DB.Document document)
        {
            this.document = document;
        }

        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            if (elementIds.Count == 0)
                throw new Exceptions.ArgumentException("A group needs at least one element.");
            int number = 1;
            var names = document.Elements.OfType<GroupType>().Select(t => t.Name).ToHashSet();
            while (names.Contains($"Group {number}"))
                number++;
            var groupType = document.AddElement(new GroupType(document) { Name = $"Group {number}" });
            var group = new Group(document, elementIds);
            group.ChangeTypeId(groupType.Id);
            return document.AddElement(group);
        }

        // The new instances' ids, in the order of the creation data.
        public ICollection<ElementId> NewFamilyInstances2(List<FamilyInstanceCreationData> dataList)
        {
            return dataList.Select(data => document.AddElement(new FamilyInstance(document, data.Symbol, data.Location)).Id).ToList();
        }
    }
}
