// Stand-in for Revit's API (RevitAPIUI.dll): ribbon panels and buttons. They keep what the add-in
// gives them; a host finds them through UIControlledApplication.GetRibbonPanels, RibbonPanel.GetItems
// and PulldownButton.GetItems. Images are held untyped so that buttons without one never load WPF.
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Imitates Revit's ribbon. A ButtonData holds its text, tooltip, help and images.
    /// RibbonPanel.AddItem or PulldownButton.AddPushButton then builds a button that copies those
    /// values once, so later changes to the data do not reach the button.
    /// </summary>
    public enum Tab
    {
        AddIns = 0,
        Analyze = 1
    }

    public enum ContextualHelpType
    {
        None = 0,
        Url = 1,
        ContextId = 2,
        ChmFile = 3
    }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
            HelpType = helpType;
            HelpPath = helpPath;
        }

        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }

    public abstract class RibbonItemData
    {
        ContextualHelp contextualHelp;

        internal RibbonItemData(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string ToolTip { get; set; }

        public void SetContextualHelp(ContextualHelp contextualHelp)
        {
            this.contextualHelp = contextualHelp;
        }

        public ContextualHelp GetContextualHelp() => contextualHelp;

        internal abstract RibbonItem CreateItem();
    }

    public abstract class ButtonData : RibbonItemData
    {
        internal ButtonData(string name, string text) : base(name)
        {
            Text = text;
        }

        public string Text { get; set; }

        public ImageSource Image
        {
            get => (ImageSource)ImageObject;
            set => ImageObject = value;
        }

        public ImageSource LargeImage
        {
            get => (ImageSource)LargeImageObject;
            set => LargeImageObject = value;
        }

        internal object ImageObject { get; private set; }

        internal object LargeImageObject { get; private set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }

        public string ClassName { get; set; }

        internal override RibbonItem CreateItem() => new PushButton(this);
    }

    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }

        internal override RibbonItem CreateItem() => new PulldownButton(this);
    }

    public class SplitButtonData : PulldownButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }

        internal override RibbonItem CreateItem() => new SplitButton(this);
    }

    public abstract class RibbonItem
    {
        ContextualHelp contextualHelp;

        internal RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ToolTip = data.ToolTip;
            contextualHelp = data.GetContextualHelp();
        }

        public string Name { get; }

        public string ToolTip { get; set; }

        public void SetContextualHelp(ContextualHelp contextualHelp)
        {
            this.contextualHelp = contextualHelp;
        }

        public ContextualHelp GetContextualHelp() => contextualHelp;
    }

    public abstract class RibbonButton : RibbonItem
    {
        object image;
        object largeImage;

        internal RibbonButton(ButtonData data) : base(data)
        {
            ItemText = data.Text;
            image = data.ImageObject;
            largeImage = data.LargeImageObject;
        }

        public string ItemText { get; set; }

        public ImageSource Image
        {
            get => (ImageSource)image;
            set => image = value;
        }

        public ImageSource LargeImage
        {
            get => (ImageSource)largeImage;
            set => largeImage = value;
        }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string AssemblyName { get; set; }

        public string ClassName { get; set; }
    }

    public class PulldownButton : RibbonButton
    {
        readonly List<PushButton> items = new List<PushButton>();

        internal PulldownButton(PulldownButtonData data) : base(data) { }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = new PushButton(buttonData);
            items.Add(button);
            return button;
        }

        public IList<PushButton> GetItems() => items.ToList();
    }

    public class SplitButton : PulldownButton
    {
        internal SplitButton(SplitButtonData data) : base(data) { }

        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }

    public class RibbonPanel
    {
        readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Revit throws ArgumentException when the item's name is already used in the panel, but
        /// this stub adds items with duplicate names without a check.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var item = itemData.CreateItem();
            items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => items.ToList();
    }
}
