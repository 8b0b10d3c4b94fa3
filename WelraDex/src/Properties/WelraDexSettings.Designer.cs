using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelraDex.Properties
{
    
    
    /// <summary>
    ///   A strongly-typed application settings class.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "18.4.0.0")]
    internal sealed partial class WelraDexSettings : global::System.Configuration.ApplicationSettingsBase {
        
        private static WelraDexSettings defaultInstance = ((WelraDexSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new WelraDexSettings())));
        
        public static WelraDexSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ImageryFolder {
            get {
                return ((string)(this["ImageryFolder"]));
            }
            set {
                this["ImageryFolder"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ViewportOpened {
            get {
                return ((bool)(this["ViewportOpened"]));
            }
            set {
                this["ViewportOpened"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string IgnorePluginUpdate {
            get {
                return ((string)(this["IgnorePluginUpdate"]));
            }
            set {
                this["IgnorePluginUpdate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DeliverableDict {
            get {
                return ((string)(this["DeliverableDict"]));
            }
            set {
                this["DeliverableDict"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("50")]
        public double DialogLeft {
            get {
                return ((double)(this["DialogLeft"]));
            }
            set {
                this["DialogLeft"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("50")]
        public double DialogTop {
            get {
                return ((double)(this["DialogTop"]));
            }
            set {
                this["DialogTop"] = value;
            }
        }

        public string ReadDeliverablePath(int txnId)
        {
            if (string.IsNullOrEmpty(DeliverableDict))
                return null;

            var obj = JsonConvert.DeserializeObject<JObject>(DeliverableDict);
            var key = $"{txnId}-attachment";

            if (obj.TryGetValue(key, out var value))
                return value.ToString();

            return null;
        }

        public void WriteDeliverablePath(int txnId, string deliverablePath)
        {
            JObject obj;

            if (string.IsNullOrEmpty(DeliverableDict))
                obj = new JObject();
            else
                obj = JsonConvert.DeserializeObject<JObject>(DeliverableDict);

            var key = $"{txnId}-attachment";

            if (string.IsNullOrEmpty(deliverablePath))
                obj.Remove(key);
            else
                obj[key] = deliverablePath;

            DeliverableDict = obj.ToString(Formatting.None);
        }
    }
}
