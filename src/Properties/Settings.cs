using System.Configuration;

namespace SubPrint.Properties {
    
    internal sealed partial class Settings {
        
        // Mono saves a setting that still holds its default as an empty value: set each to itself before a save
        public Settings() {
            this.SettingsSaving += (sender, e) => {
                foreach (SettingsPropertyValue value in this.PropertyValues) {
                    value.PropertyValue = value.PropertyValue;
                }
            };
        }
    }
}
