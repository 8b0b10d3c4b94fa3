// Stand-in for Revit's API (RevitAPI.dll): families, their symbols and instances, and groups.
namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        internal Family(Document document) : base(document) { }

        public ISet<ElementId> GetFamilySymbolIds()
        {
            return Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id).ToHashSet();
        }

        internal override IEnumerable<Element> Dependents => Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this);
    }

    public class FamilySymbol : ElementType
    {
        /// <summary>
        /// Every symbol gets the Planting category here, whatever its family is; in Revit a symbol
        /// takes the category of its family.
        /// </summary>
        internal FamilySymbol(Document document, Family family) : base(document, BuiltInCategory.OST_Planting)
        {
            Family = family;
        }

        internal Family Family { get; }

        public bool IsActive { get; private set; }

        /// <summary>
        /// Sets the flag with no other effect and no open transaction needed; in Revit, Activate
        /// needs a document that can be modified.
        /// </summary>
        public void Activate()
        {
            IsActive = true;
        }

        internal override IEnumerable<Element> Dependents => Document.Elements.OfType<FamilyInstance>().Where(i => i.Symbol == this);
    }

    public class FamilyInstance : Element
    {
        static readonly (BuiltInParameter, StorageType)[] parameterKinds = InstanceParameters
            .Append((BuiltInParameter.GENERIC_HEIGHT, StorageType.Double)).ToArray();

        readonly LocationPoint location;

        internal FamilyInstance(Document document, FamilySymbol symbol, XYZ point) : base(document)
        {
            Symbol = symbol;
            Category = symbol.Category;
            Name = symbol.Name;
            location = new LocationPoint(point);
            ChangeTypeId(symbol.Id);
        }

        public FamilySymbol Symbol { get; }

        public Location Location => location;

        internal override IEnumerable<(BuiltInParameter, StorageType)> ParameterKinds => parameterKinds;

        internal override IEnumerable<XYZ> GeometryPoints => new[] { location.Point };

        internal override void Move(XYZ translation)
        {
            location.Point += translation;
        }
    }

    public class GroupType : ElementType
    {
        internal GroupType(Document document) : base(document, BuiltInCategory.OST_IOSModelGroups) { }
    }

    public class Group : Element
    {
        readonly List<ElementId> memberIds;

        internal Group(Document document, IEnumerable<ElementId> memberIds) : base(document, BuiltInCategory.OST_IOSModelGroups)
        {
            this.memberIds = memberIds.ToList();
        }

        public GroupType GroupType => (GroupType)Document.GetElement(GetTypeId());

        public override string Name
        {
            get => GroupType?.Name ?? base.Name;
            set => base.Name = value;
        }

        public IList<ElementId> GetMemberIds() => Members.Select(m => m.Id).ToList();

        IEnumerable<Element> Members => memberIds.Select(Document.GetElement).Where(e => e != null);

        internal override IEnumerable<(BuiltInParameter, StorageType)> ParameterKinds => InstanceParameters;

        internal override IEnumerable<XYZ> GeometryPoints => Members.SelectMany(m => m.GeometryPoints);

        internal override IEnumerable<Element> Dependents => Members;

        internal override void Move(XYZ translation)
        {
            foreach (var member in Members)
                member.Move(translation);
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural = 0,
        Beam = 1,
        Brace = 2,
        Column = 3,
        Footing = 4,
        UnknownFraming = 5
    }
}
