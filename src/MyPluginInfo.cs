/*
 * Constant plugin identity strings for the GUID, the display name and the version.
 */
namespace ZenmeTia
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "ZenmeTia";

        public const string PLUGIN_NAME = "ZenmeTia";

        public const string PLUGIN_VERSION = "2.0.0";
    }
}
