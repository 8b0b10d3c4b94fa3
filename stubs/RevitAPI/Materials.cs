// Stand-in for Revit's API (RevitAPI.dll): materials, colours and appearance assets. The
// application's library has one appearance asset, "Generic", with a Generic diffuse colour.
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The channels are fixed once constructed here, unlike Revit's Color, whose Red, Green and
    /// Blue properties have setters.
    /// </summary>
    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public enum AssetType
    {
        Appearance = 0,
        Structural = 1,
        Thermal = 2
    }

    public class Material : Element
    {
        Material(Document document) : base(document, BuiltInCategory.OST_Materials) { }

        public static ElementId Create(Document document, string name)
        {
            if (!IsNameUnique(document, name))
                throw new Exceptions.ArgumentException($"The name \"{name}\" is already in use for another material.");
            return document.AddElement(new Material(document) { Name = name }).Id;
        }

        public static bool IsNameUnique(Document document, string name)
        {
            return !document.Elements.OfType<Material>().Any(m => m.Name == name);
        }

        public Color Color { get; set; } = new Color(127, 127, 127);

        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;

        public bool UseRenderAppearanceForShading { get; set; }
    }

    public class AppearanceAssetElement : Element
    {
        Asset asset;

        AppearanceAssetElement(Document document, Asset asset) : base(document)
        {
            this.asset = asset;
        }

        public static AppearanceAssetElement Create(Document document, string name, Asset asset)
        {
            if (GetAppearanceAssetElementByName(document, name) != null)
                throw new Exceptions.ArgumentException($"The name \"{name}\" is already in use for another appearance asset.");
            return document.AddElement(new AppearanceAssetElement(document, asset.Copy()) { Name = name });
        }

        public static AppearanceAssetElement GetAppearanceAssetElementByName(Document document, string name)
        {
            return document.Elements.OfType<AppearanceAssetElement>().FirstOrDefault(a => a.Name == name);
        }

        public AppearanceAssetElement Duplicate(string name) => Create(Document, name, asset);

        /// <summary>
        /// Gives a copy whose properties can be set freely, with no effect on the element. In
        /// Revit, the properties of this asset can be changed only inside an
        /// AppearanceAssetEditScope.
        /// </summary>
        public Asset GetRenderingAsset() => asset.Copy();

        internal void SetRenderingAsset(Asset newAsset)
        {
            Asset old = asset;
            Document.Record(() => asset = old);
            asset = newAsset.Copy();
        }
    }

    public abstract class EditScope : IDisposable
    {
        internal EditScope(Document document)
        {
            Document = document;
        }

        internal Document Document { get; }

        public bool IsActive { get; internal set; }

        // Ends the scope without keeping its edits.
        public void Cancel()
        {
            IsActive = false;
        }

        public void Dispose()
        {
            if (IsActive)
                Cancel();
        }

        internal void RequireActive()
        {
            if (!IsActive)
                throw new Exceptions.InvalidOperationException("The edit scope is not active.");
        }

        internal void RequireInactive()
        {
            if (IsActive)
                throw new Exceptions.InvalidOperationException("The edit scope is already active.");
        }
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public static class Generic
    {
        public static string GenericDiffuse => "generic_diffuse";
    }

    public static class UnifiedBitmap
    {
        public static string UnifiedbitmapBitmap => "unifiedbitmap_Bitmap";
        public static string TextureURepeat => "texture_URepeat";
        public static string TextureVRepeat => "texture_VRepeat";
        public static string TextureRealWorldOffsetX => "texture_RealWorldOffsetX";
        public static string TextureRealWorldOffsetY => "texture_RealWorldOffsetY";
        public static string TextureRealWorldScaleX => "texture_RealWorldScaleX";
        public static string TextureRealWorldScaleY => "texture_RealWorldScaleY";
    }

    public abstract class AssetProperty
    {
        Asset connectedAsset;

        internal AssetProperty(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Asset GetSingleConnectedAsset() => connectedAsset;

        // Connects a new asset of the schema with its default properties; the stand-in knows the
        // UnifiedBitmap schema.
        public void AddConnectedAsset(string schemaId)
        {
            if (schemaId != "UnifiedBitmap")
                throw new Exceptions.ArgumentException($"\"{schemaId}\" is not a schema that can be connected.");
            connectedAsset = Asset.CreateUnifiedBitmap();
        }

        internal AssetProperty Copy()
        {
            var copy = (AssetProperty)MemberwiseClone();
            copy.connectedAsset = connectedAsset?.Copy();
            copy.CopyValue();
            return copy;
        }

        internal virtual void CopyValue()
        {
        }
    }

    public class Asset : AssetProperty
    {
        List<AssetProperty> properties;

        Asset(string name, IEnumerable<AssetProperty> properties) : base(name)
        {
            this.properties = properties.ToList();
        }

        public AssetProperty FindByName(string name) => properties.FirstOrDefault(p => p.Name == name);

        internal new Asset Copy() => (Asset)((AssetProperty)this).Copy();

        internal override void CopyValue()
        {
            properties = properties.Select(p => p.Copy()).ToList();
        }

        internal static Asset CreateGeneric()
        {
            var diffuse = new AssetPropertyDoubleArray4d(Generic.GenericDiffuse);
            diffuse.SetValueAsColor(new Color(204, 204, 204));
            return new Asset("Generic", new AssetProperty[] { diffuse });
        }

        internal static Asset CreateUnifiedBitmap()
        {
            return new Asset("UnifiedBitmap", new AssetProperty[]
            {
                new AssetPropertyString(UnifiedBitmap.UnifiedbitmapBitmap) { Value = string.Empty },
                new AssetPropertyBoolean(UnifiedBitmap.TextureURepeat) { Value = true },
                new AssetPropertyBoolean(UnifiedBitmap.TextureVRepeat) { Value = true },
                new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldOffsetX) { Value = 0 },
                new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldOffsetY) { Value = 0 },
                new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleX) { Value = 12 },
                new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleY) { Value = 12 }
            });
        }
    }

    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        double[] values = { 0, 0, 0, 1 };

        internal AssetPropertyDoubleArray4d(string name) : base(name) { }

        public void SetValueAsColor(Color color)
        {
            values = new[] { color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0, 1 };
        }

        public Color GetValueAsColor()
        {
            return new Color((byte)Math.Round(values[0] * 255), (byte)Math.Round(values[1] * 255), (byte)Math.Round(values[2] * 255));
        }

        internal override void CopyValue()
        {
            values = (double[])values.Clone();
        }
    }

    public class AssetPropertyString : AssetProperty
    {
        internal AssetPropertyString(string name) : base(name) { }

        public string Value { get; set; }

        public bool IsValidValue(string value) => value != null;
    }

    public class AssetPropertyBoolean : AssetProperty
    {
        internal AssetPropertyBoolean(string name) : base(name) { }

        public bool Value { get; set; }
    }

    public class AssetPropertyDistance : AssetProperty
    {
        internal AssetPropertyDistance(string name) : base(name) { }

        public double Value { get; set; }
    }

    public class AppearanceAssetEditScope : EditScope
    {
        AppearanceAssetElement element;
        Asset editableAsset;

        public AppearanceAssetEditScope(Document document) : base(document) { }

        // An editable copy of the element's asset; Commit stores it back.
        public Asset Start(ElementId assetElementId)
        {
            RequireInactive();
            element = Document.GetElement(assetElementId) as AppearanceAssetElement
                ?? throw new Exceptions.ArgumentException($"The element {assetElementId} is not an appearance asset element.");
            editableAsset = element.GetRenderingAsset();
            IsActive = true;
            return editableAsset;
        }

        public void Commit(bool updateRenderingAsset)
        {
            RequireActive();
            element.SetRenderingAsset(editableAsset);
            IsActive = false;
        }
    }
}
