/*
 * Exposes the host ArcGIS desktop application as a COM extension. When the host calls Startup, the
 * extension wraps the host application in an ArcGisWorker and passes that worker to an
 * ExtensionBase. Shutdown disposes that ExtensionBase. The static register and unregister
 * functions add or remove the class's CLSID under four ArcGIS desktop extension categories.
 */
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Utility.CATIDs;

namespace QuadeVex.BravaTia.Extension {

    [ClassInterface(ClassInterfaceType.None)]
    [Guid("ef7bb269-1258-4efd-bdf3-c85648f02e4a")]
    public class ArcGisExtension : IExtension, IExtensionConfig
    {
        #region Component Category Registration

        /// <summary>
        /// Runs during COM registration and lists this class under the ArcMap, ArcScene, ArcCatalog
        /// and ArcGlobe extension categories.
        /// </summary>
        [ComRegisterFunction()]
        [ComVisible(false)]
        static void RegisterFunction(System.Type registerType)
        {
            // Required for ArcGIS Component Category Registrar support
            string regKey = string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID);

            MxExtension.Register(regKey);
            SxExtensions.Register(regKey);
            GxExtensions.Register(regKey);
            GMxExtensions.Register(regKey);
        }

        /// <summary>
        /// Removes the same four category entries that RegisterFunction added.
        /// </summary>
        [ComVisible(false)]
        [ComUnregisterFunction()]
        static void UnregisterFunction(System.Type registerType)
        {
            // Required for ArcGIS Component Category Registrar support
            string regKey = string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", registerType.GUID);

            MxExtension.Unregister(regKey);
            SxExtensions.Unregister(regKey);
            GxExtensions.Unregister(regKey);
            GMxExtensions.Unregister(regKey);
        }

        #endregion

        private ESRI.ArcGIS.Framework.IApplication _app;
        private ExtensionBase _base;
        private esriExtensionState _extensionState;

        public string Name
        {
            get {
                return "BrameMex";
            }
        }

        /// <summary>
        /// Relies on Startup having run first, because _base is only assigned there.
        /// </summary>
        public void Shutdown() {
            ((System.IDisposable)_base).Dispose();
        }

        /// <summary>
        /// The host passes its IApplication as initializationData, and the worker must exist before
        /// the ExtensionBase that takes it.
        /// </summary>
        public void Startup(ref object initializationData) {
            _app = (IApplication)initializationData;
            ArcGisWorker arcgisWorker = new ArcGisWorker(_app);
            _base = new ExtensionBase(arcgisWorker);
        }

        public string Description
        {
            get {
                return "QuadeVex extension for Open License Manager";
            }
        }

        public string ProductName
        {
            get {
                return "BravaTia ArcGisExtension";
            }
        }

        public esriExtensionState State
        {
            get {
                return _extensionState;
            }
            set {
                _extensionState = value;
            }
        }
    }
}
