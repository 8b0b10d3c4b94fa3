// Stand-in for Revit's API (RevitAPI.dll): views, view types and the settings the add-in gives
// its 3D view. Nothing is drawn; each view keeps what is set on it.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates Revit's views and their settings. Each View adds its own SunAndShadowSettings
    /// element to the document when it is built, and lists that element as its dependent.
    /// View3D.CreateIsometric accepts only a view family type of the ThreeDimensional family. It
    /// names the view "3D View n", using the lowest n that no view in the document already has.
    /// </summary>
    public enum ViewFamily
    {
        Invalid = 0,
        ThreeDimensional = 1,
        FloorPlan = 2
    }

    public enum ViewDetailLevel
    {
        Undefined = 0,
        Coarse = 1,
        Medium = 2,
        Fine = 3
    }

    public enum DisplayStyle
    {
        Undefined = 0,
        Wireframe = 1,
        HLR = 2,
        Shading = 3,
        ShadingWithEdges = 4,
        Realistic = 5
    }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document document, ViewFamily viewFamily) : base(document)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; }
    }

    public class ViewDisplayBackground
    {
        ViewDisplayBackground() { }

        public Color SkyColor { get; private set; }
        public Color HorizonColor { get; private set; }
        public Color GroundColor { get; private set; }

        public static ViewDisplayBackground CreateGradient(Color skyColor, Color horizonColor, Color groundColor)
        {
            return new ViewDisplayBackground { SkyColor = skyColor, HorizonColor = horizonColor, GroundColor = groundColor };
        }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class SunAndShadowSettings : Element
    {
        internal SunAndShadowSettings(Document document) : base(document) { }

        public bool Visible { get; set; } = true;
    }

    public class View : Element
    {
        readonly HashSet<ElementId> hiddenCategories = new HashSet<ElementId>();
        ViewDisplayBackground background;

        internal View(Document document) : base(document, BuiltInCategory.OST_Views)
        {
            SunAndShadowSettings = document.AddElement(new SunAndShadowSettings(document));
        }

        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;

        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;

        public int SunlightIntensity { get; set; } = 80;

        public int ShadowIntensity { get; set; } = 50;

        public SunAndShadowSettings SunAndShadowSettings { get; }

        public void SetBackground(ViewDisplayBackground background)
        {
            this.background = background;
        }

        public ViewDisplayBackground GetBackground() => background;

        public bool GetCategoryHidden(ElementId categoryId) => hiddenCategories.Contains(categoryId);

        /// <summary>
        /// Revit throws on this and on the other view setters when no transaction is open, but this
        /// stub changes the view at any time.
        /// </summary>
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (hide)
                hiddenCategories.Add(categoryId);
            else
                hiddenCategories.Remove(categoryId);
        }

        internal override IEnumerable<Element> Dependents => new[] { SunAndShadowSettings };
    }

    public class ViewPlan : View
    {
        internal ViewPlan(Document document) : base(document) { }
    }

    public class View3D : View
    {
        ViewOrientation3D orientation = new ViewOrientation3D(new XYZ(100, -100, 100), new XYZ(-1, 1, 2).Normalize(), new XYZ(-1, 1, -1).Normalize());
        View3D(Document document) : base(document) { }

        // A new isometric view named "3D View n", looking down from the south-east.
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType type || type.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Exceptions.ArgumentException("viewFamilyTypeId is not a valid 3D view family type.");
            var names = document.Elements.OfType<View>().Select(v => v.Name).ToHashSet();
            int number = 1;
            while (names.Contains($"3D View {number}"))
                number++;
            var view = new View3D(document) { Name = $"3D View {number}" };
            view.ChangeTypeId(viewFamilyTypeId);
            return document.AddElement(view);
        }

        public bool IsSectionBoxActive { get; set; }

        // Nothing in the stand-in locks a view, so a view is always unlocked already.
        public void Unlock()
        {
        }

        public ViewOrientation3D GetOrientation() => orientation;

        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            orientation = newViewOrientation3D;
        }
    }
}
