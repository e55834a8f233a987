// Stand-in for ESRI ArcObjects (ArcGIS Desktop 9.x/10.x), which can't be had here: the namespaces
// ESRI.ArcGIS.{esriSystem, Framework, ArcMapUI, Carto, Geodatabase, Editor, Utility.CATIDs} with the
// interfaces and members the ArcMap extension (049 ArcGisExtension/ArcGisWorker) calls, and working
// classes behind them, in one assembly:
// - esriSystem: the licence of the process (AoInitializeClass: the product it was initialized with and
//   the extensions checked out, process-wide as in ArcObjects), UIDClass, IExtension/IExtensionConfig;
// - Framework: ArcApplication, the running desktop application (ArcMap, ArcScene, ArcGlobe, ArcCatalog)
//   with its main window, its document, its template list and its extensions;
// - ArcMapUI/Carto/Geodatabase: MxDocument (maps, layers, dirty flag, a file it is saved to), feature,
//   raster, raster-catalog and group layers, workspaces with an edit state;
// - Editor: the Editor extension and its edit session;
// - Utility.CATIDs: component-category registration (keys under HKCR\CLSID\{clsid}\Implemented Categories).
// Enum values are this stand-in's own. host/ is the ArcMap.exe that plays the application around them.
using System;
using System.Collections.Generic;

namespace ESRI.ArcGIS.esriSystem
{
    public enum esriExtensionState
    {
        esriESEnabled = 1,
        esriESDisabled = 2,
        esriESUnavailable = 4
    }

    /// <summary>An extension of a desktop application: started with the application, shut down with it.</summary>
    public interface IExtension
    {
        string Name { get; }
        void Startup(ref object initializationData);
        void Shutdown();
    }

    /// <summary>An extension the user can switch on and off (Customize > Extensions).</summary>
    public interface IExtensionConfig
    {
        string ProductName { get; }
        string Description { get; }
        esriExtensionState State { get; set; }
    }

    /// <summary>A class id or ProgID ("esriEditor.Editor").</summary>
    public interface UID
    {
        object Value { get; set; }
    }

    public class UIDClass : UID
    {
        public object Value { get; set; }
    }

    public enum esriLicenseProductCode
    {
        esriLicenseProductCodeEngine = 10,
        esriLicenseProductCodeEngineGeoDB = 20,
        esriLicenseProductCodeArcServer = 30,
        esriLicenseProductCodeArcView = 40,
        esriLicenseProductCodeArcEditor = 50,
        esriLicenseProductCodeArcInfo = 60,
        // ArcGIS 10.1 names of the same desktop levels.
        esriLicenseProductCodeBasic = esriLicenseProductCodeArcView,
        esriLicenseProductCodeStandard = esriLicenseProductCodeArcEditor,
        esriLicenseProductCodeAdvanced = esriLicenseProductCodeArcInfo
    }

    public enum esriLicenseExtensionCode
    {
        esriLicenseExtensionCode3DAnalyst = 1,
        esriLicenseExtensionCodeSpatialAnalyst,
        esriLicenseExtensionCodeNetwork,
        esriLicenseExtensionCodeGeoStats,
        esriLicenseExtensionCodeTracking,
        esriLicenseExtensionCodeSchematics,
        esriLicenseExtensionCodeDataInteroperability,
        esriLicenseExtensionCodePublisher,
        esriLicenseExtensionCodeMLE
    }

    public enum esriLicenseStatus
    {
        esriLicenseAvailable = 10,
        esriLicenseNotLicensed = 20,
        esriLicenseUnavailable = 30,
        esriLicenseFailure = 40,
        esriLicenseAlreadyInitialized = 50,
        esriLicenseNotInitialized = 60,
        esriLicenseCheckedOut = 70,
        esriLicenseCheckedIn = 80
    }

    public interface IAoInitialize
    {
        esriLicenseStatus Initialize(esriLicenseProductCode productCode);
        esriLicenseProductCode InitializedProduct();
        esriLicenseStatus CheckOutExtension(esriLicenseExtensionCode extensionCode);
        bool IsExtensionCheckedOut(esriLicenseExtensionCode extensionCode);
    }

    public interface ILicenseInformation
    {
        string GetLicenseProductName(esriLicenseProductCode productCode);
        string GetLicenseExtensionName(esriLicenseExtensionCode extensionCode);
        ILicenseInfoEnum GetProductExtensions(esriLicenseProductCode productCode);
    }

    /// <summary>Extension codes one by one; Next gives -1 after the last.</summary>
    public interface ILicenseInfoEnum
    {
        void Reset();
        esriLicenseExtensionCode Next();
    }

    /// <summary>
    /// The licence of this process. Every instance sees the same state: the product the process was
    /// initialized with (once) and the extensions it has checked out.
    /// </summary>
    public class AoInitializeClass : IAoInitialize, ILicenseInformation
    {
        private static readonly object Locker = new object();
        private static esriLicenseProductCode? _product;
        private static readonly List<esriLicenseExtensionCode> CheckedOut = new List<esriLicenseExtensionCode>();

        private static readonly Dictionary<esriLicenseProductCode, string> ProductNames = new Dictionary<esriLicenseProductCode, string>
        {
            { esriLicenseProductCode.esriLicenseProductCodeEngine, "Engine" },
            { esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, "EngineGeoDB" },
            { esriLicenseProductCode.esriLicenseProductCodeArcServer, "ArcServer" },
            { esriLicenseProductCode.esriLicenseProductCodeArcView, "ArcView" },
            { esriLicenseProductCode.esriLicenseProductCodeArcEditor, "ArcEditor" },
            { esriLicenseProductCode.esriLicenseProductCodeArcInfo, "ArcInfo" }
        };

        private static readonly Dictionary<esriLicenseExtensionCode, string> ExtensionNames = new Dictionary<esriLicenseExtensionCode, string>
        {
            { esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst, "3D Analyst" },
            { esriLicenseExtensionCode.esriLicenseExtensionCodeSpatialAnalyst, "Spatial Analyst" },
            { esriLicenseExtensionCode.esriLicenseExtensionCodeNetwork, "Network Analyst" },
            { esriLicenseExtensionCode.esriLicenseExtensionCodeGeoStats, "Geostatistical Analyst" },
            { esriLicenseExtensionCode.esriLicenseExtensionCodeTracking, "Tracking Analyst" },
            { esriLicenseExtensionCode.esriLicenseExtensionCodeSchematics, "Schematics" },
            { esriLicenseExtensionCode.esriLicenseExtensionCodeDataInteroperability, "Data Interoperability" },
            { esriLicenseExtensionCode.esriLicenseExtensionCodePublisher, "Publisher" },
            { esriLicenseExtensionCode.esriLicenseExtensionCodeMLE, "Maplex" }
        };

        public esriLicenseStatus Initialize(esriLicenseProductCode productCode)
        {
            lock (Locker)
            {
                if (_product.HasValue)
                {
                    return esriLicenseStatus.esriLicenseAlreadyInitialized;
                }
                _product = productCode;
                return esriLicenseStatus.esriLicenseCheckedOut;
            }
        }

        /// <summary>The product the process was initialized with; 0 before Initialize.</summary>
        public esriLicenseProductCode InitializedProduct()
        {
            lock (Locker)
            {
                return _product ?? 0;
            }
        }

        public esriLicenseStatus CheckOutExtension(esriLicenseExtensionCode extensionCode)
        {
            lock (Locker)
            {
                if (!_product.HasValue)
                {
                    return esriLicenseStatus.esriLicenseNotInitialized;
                }
                if (!ExtensionNames.ContainsKey(extensionCode))
                {
                    return esriLicenseStatus.esriLicenseNotLicensed;
                }
                if (!CheckedOut.Contains(extensionCode))
                {
                    CheckedOut.Add(extensionCode);
                }
                return esriLicenseStatus.esriLicenseCheckedOut;
            }
        }

        public bool IsExtensionCheckedOut(esriLicenseExtensionCode extensionCode)
        {
            lock (Locker)
            {
                return CheckedOut.Contains(extensionCode);
            }
        }

        public string GetLicenseProductName(esriLicenseProductCode productCode)
        {
            string name;
            return ProductNames.TryGetValue(productCode, out name) ? name : "";
        }

        public string GetLicenseExtensionName(esriLicenseExtensionCode extensionCode)
        {
            string name;
            return ExtensionNames.TryGetValue(extensionCode, out name) ? name : "";
        }

        /// <summary>The extensions a desktop product can check out (all of them); none for the others.</summary>
        public ILicenseInfoEnum GetProductExtensions(esriLicenseProductCode productCode)
        {
            List<esriLicenseExtensionCode> codes = new List<esriLicenseExtensionCode>();
            if (productCode >= esriLicenseProductCode.esriLicenseProductCodeArcView)
            {
                codes.AddRange(ExtensionNames.Keys);
            }
            return new LicenseInfoEnum(codes);
        }

        private class LicenseInfoEnum : ILicenseInfoEnum
        {
            private readonly List<esriLicenseExtensionCode> _codes;
            private int _next;

            public LicenseInfoEnum(List<esriLicenseExtensionCode> codes)
            {
                _codes = codes;
            }

            public void Reset()
            {
                _next = 0;
            }

            public esriLicenseExtensionCode Next()
            {
                return _next < _codes.Count ? _codes[_next++] : (esriLicenseExtensionCode)(-1);
            }
        }
    }
}
