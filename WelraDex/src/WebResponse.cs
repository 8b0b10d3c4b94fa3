/*
 * Holds twelve string constants, each equal to its field's own name. Renaming a field leaves the
 * string as it was, and the page must define a global function spelled exactly like the value.
 */
namespace WelraDex
{
    /// <summary>
    /// Names of the web page's functions that MainDialogEventHandler.ExecuteJs calls.
    /// </summary>
    public static class WebResponse
    {
        /// <summary>
        /// AuthServer's Functions array lists these same twelve names, so a name added here must
        /// also go there for that page to record the call.
        /// </summary>
        public const string deliverableFailed = "deliverableFailed";
        public const string downloadDeliverableBytes = "downloadDeliverableBytes";
        public const string downloadDeliverablePercent = "downloadDeliverablePercent";
        public const string errorStartImportFromPlugin = "errorStartImportFromPlugin";
        public const string loadTargetSurface = "loadTargetSurface";
        public const string pluginCancelTxn = "pluginCancelTxn";
        public const string pluginConfirmTxn = "pluginConfirmTxn";
        public const string pluginImportComplete = "pluginImportComplete";
        public const string pluginStartProcessing = "pluginStartProcessing";
        public const string removeTargetSurface = "removeTargetSurface";
        public const string setTerrainMerge = "setTerrainMerge";
        public const string startImportFromPlugin = "startImportFromPlugin";
    }
}
