/*
 * Constants for the plugin's identity. The GUID also names the Harmony instance.
 */
namespace ExtractionButtonMod
{
    public static class PluginInfo
    {
        public const string PluginGuid = "com.user.repo.extractionbutton";
        public const string PluginName = "Extraction Button Confirm";
        public const string PluginVersion = "1.0.0";
    }
}
