using Microsoft.Win32;

namespace ESRI.ArcGIS.Utility.CATIDs
{
    /// <summary>Registers a COM class (its key "HKEY_CLASSES_ROOT\CLSID\{clsid}") in a component category.</summary>
    internal static class Category
    {
        private const string Root = "HKEY_CLASSES_ROOT\\";

        public static void Register(string regKey, string catId)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(SubKey(regKey, catId)))
            {
            }
        }

        public static void Unregister(string regKey, string catId)
        {
            Registry.ClassesRoot.DeleteSubKey(SubKey(regKey, catId), false);
        }

        private static string SubKey(string regKey, string catId)
        {
            string key = regKey.StartsWith(Root) ? regKey.Substring(Root.Length) : regKey;
            return key + "\\Implemented Categories\\" + catId;
        }
    }

    /// <summary>ArcMap extensions.</summary>
    public static class MxExtension
    {
        public const string CATID = "{4a1c6ee3-21b4-4d0e-9d6c-2f1d0b3a6c01}";
        public static void Register(string regKey) { Category.Register(regKey, CATID); }
        public static void Unregister(string regKey) { Category.Unregister(regKey, CATID); }
    }

    /// <summary>ArcScene extensions.</summary>
    public static class SxExtensions
    {
        public const string CATID = "{4a1c6ee3-21b4-4d0e-9d6c-2f1d0b3a6c02}";
        public static void Register(string regKey) { Category.Register(regKey, CATID); }
        public static void Unregister(string regKey) { Category.Unregister(regKey, CATID); }
    }

    /// <summary>ArcCatalog extensions.</summary>
    public static class GxExtensions
    {
        public const string CATID = "{4a1c6ee3-21b4-4d0e-9d6c-2f1d0b3a6c03}";
        public static void Register(string regKey) { Category.Register(regKey, CATID); }
        public static void Unregister(string regKey) { Category.Unregister(regKey, CATID); }
    }

    /// <summary>ArcGlobe extensions.</summary>
    public static class GMxExtensions
    {
        public const string CATID = "{4a1c6ee3-21b4-4d0e-9d6c-2f1d0b3a6c04}";
        public static void Register(string regKey) { Category.Register(regKey, CATID); }
        public static void Unregister(string regKey) { Category.Unregister(regKey, CATID); }
    }
}
