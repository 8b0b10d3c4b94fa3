/*
 * Shared constants: import kinds, data sources, keys for stored parameters, and action names for
 * the main API. Each enum uses default numbering from zero, so inserting or reordering members
 * changes the numeric value of every member after them.
 */
namespace WelraDex
{
    public enum ImportType
    {
        Terrain,
        Imagery,
        Roads,
        Paths,
        Buildings,
        Water,
        Trees,
        Rails,
        SmartSite,
        TexturedMesh,
        PointCloud,
        GeoJSON,
        TIN
    }

    public enum Sources
    {
        Microsoft,
        Ecopia,
        OSM,
        Cesium,
        Mapbox,
        Nearmap,
        DigitalGlobe,
        Hexagon,
        Bluesky,
        Maxar,
        GoogleEarth,
        Google
    }
    public static class StorageParameters
    {
        /// <summary>
        /// The string value differs from the constant's name, so any stored data is keyed by
        /// "IsGeoLocation", not by the name.
        /// </summary>
        public const string IsGeoLocated = "IsGeoLocation";
        public const string TargetTopoID = "TargetTopoID";
        public const string ImageryFolder = "ImageryFolder";
    }

    public enum MainAPIAction
    {
        /// <summary>
        /// None comes first, so it is 0 and is the default of an uninitialised MainAPIAction.
        /// Members keep their exact mixed casing, since ToString and Enum.Parse work with that
        /// text.
        /// </summary>
        None,
        onSignout,
        onSessionExpired,
        onCesiumInitialized,
        importFromHistory,
        getTargetTerrainSurfaceAndImport,
        geojson_ready,
        onImageryImportStarted,
        onImageTileReceived,
        onImageryImportComplete,
        onImageryImportError,
        onShowPreview,
        onHidePreview,
        onTransactionProcessing,
        onTransactionConfirmed,
        onTransactionCompleted,
        onTransactionCancelled,
        onLinkClicked,
        pickSurfaceTool,
        onTargetSurfaceRemoved,
        onClientNotCompatible,
        onPluginUpdateRequired,
        onInstallPluginUpdate,
        onIgnorePluginUpdate
    }

}
