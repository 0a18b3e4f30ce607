namespace FloatingCamera.Properties {
    using System.Collections.Generic;
    using System.Configuration;
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [UserScopedSettingAttribute()]
        public string VideoDeviceName {
            get {
                return ((string)(this["VideoDeviceName"]));
            }
            set {
                this["VideoDeviceName"] = value;
            }
        }
        
        [UserScopedSettingAttribute()]
        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public VideoProperties VideoProperties {
            get {
                return ((VideoProperties)(this["VideoProperties"]));
            }
            set {
                this["VideoProperties"] = value;
            }
        }
        
        [UserScopedSettingAttribute()]
        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public List<VideoEffect> Effects {
            get {
                return ((List<VideoEffect>)(this["Effects"]));
            }
            set {
                this["Effects"] = value;
            }
        }
    }
}
