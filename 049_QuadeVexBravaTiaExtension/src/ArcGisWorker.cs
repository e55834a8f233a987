/*
 * Serves the host ArcGIS application to its caller through IDralaVan. The constructor configures
 * log4net from a registry path and reads the licence seat preference once. ProductsList asks the
 * licensing objects for the initialized product and its checked-out extensions. ShutDown closes
 * the host only for a floating seat. For map-style hosts it refuses while any editor or editable
 * workspace holds edits, and otherwise saves a dirty document before shutting down. _documentPath
 * is only set when a copy is saved to a new folder. Until then, DocumentPath reads the path from
 * the application's template list.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Editor;
using QuadeVex.BravaTia.Extension.BravaTia_EventArgs;
using QuadeVex.BravaTia.Extension;
using log4net;
using Microsoft.Win32;
using System.Reflection;

namespace QuadeVex.BravaTia.Extension
{
    /// <summary>
    /// Adapts one running ArcGIS Desktop application (ArcMap, ArcScene, ArcGlobe or ArcCatalog) to
    /// IDralaVan, so the license service can ask which licenses are held and request a
    /// shutdown.
    /// </summary>
    public class ArcGisWorker : IDralaVan
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ArcGisWorker));
        private ESRI.ArcGIS.Framework.IApplication _app;
        private bool _isSingleUse;
        private string _documentPath;

        public ArcGisWorker(ESRI.ArcGIS.Framework.IApplication application)
        {
            // Registry.GetValue uses the fallback only when the key exists but the value is
            // missing. An absent key returns null, which Convert.ToString turns into an empty
            // string, so logging setup is skipped.
            string logger_config = Convert.ToString(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\QuadeVex\\BravaTia", @"logger_config_path", @"C:\Dev\ULM_ArcGIS_Extension\ULM_ArcGIS_Extension\config\log4netConfig.xml"));
            if (!string.IsNullOrEmpty(logger_config))
            {
                string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // ConfigureAndWatch reloads the settings whenever that file changes, so log levels
                // can change while the host runs.
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new System.IO.FileInfo(logger_config));                    
                _logger.Info("BravaTia ArcGisWorker " + version + " Init");
                // The installed-version registry reads run only when they would be logged, since
                // GetArcMapDetails writes them at debug level.
                if (_logger.IsDebugEnabled)
                {
                    GetArcMapDetails();
                }                
            }
            _app = application;
            // The seat preference is read once, so a later registry change only affects a new
            // worker.
            _isSingleUse = IsSingleUse();
            _documentPath = "";
            _logger.Info("ArcGis seat preference: " + (_isSingleUse ? "single use" : "floating"));
        }

        private void GetArcMapDetails()
        {
            // A missing value becomes the fallback text, and any exception is logged rather than
            // thrown, so construction continues.
            try {
                String key = @"HKEY_LOCAL_MACHINE\SOFTWARE\ESRI\ArcInfo\Desktop\8.0";
                String displayName = Convert.ToString(Microsoft.Win32.Registry.GetValue(key, @"SPDisplayName", "Unkbnown"));
                String realVersion = Convert.ToString(Microsoft.Win32.Registry.GetValue(key, @"RealVersion", "Unkbnown"));
                String buildNumber = Convert.ToString(Microsoft.Win32.Registry.GetValue(key, @"BuildNumber", "Unkbnown"));
                String servicePack = Convert.ToString(Microsoft.Win32.Registry.GetValue(key, @"SPNumber", "Unkbnown"));
                String spBuild = Convert.ToString(Microsoft.Win32.Registry.GetValue(key, @"SPBuild", "Unkbnown"));
                String productName = Convert.ToString(Microsoft.Win32.Registry.GetValue(key, @"ProductName", "Unkbnown"));
                _logger.Debug("Product Name: " + productName + " Display Name: " + displayName + " Release Version: " + realVersion + " (build " + buildNumber + ") ArcGIS Service Pack: " + servicePack + " (build " + spBuild + ")");
            }
            catch (Exception ex)
            {
                _logger.Error("Error retrieving ArcGIS version data", ex);
            }
        }

        public IntPtr MainWindowHandler
        {
            // The host reports its window handle as an integer, and IntPtr wraps it for native
            // window calls.
            get { return new IntPtr(_app.hWnd); }
        }

        public string DocumentPath
        {
            get
            {
                // An empty value means no copy has been saved elsewhere yet, so the path comes
                // from the application.
                if (_documentPath == "")
                {
                    return GetApplicationPath();
                }
                return _documentPath;
            }
        }

        public string[] ProductsList
        {
            get
            {
                string productNames = GetProductNames();
                // The product name comes first, followed by one entry per checked-out extension.
                // For example, "Product|ExtA|ExtB" splits into three entries, and no extensions
                // gives one.
                return productNames.Split(("|").ToCharArray());
            }
        }

        public bool ShutDown(ShutdownEventArgs args)
        {
            bool retval = false;
            // With a single-use seat nothing is closed, and the result is false.
            if (!_isSingleUse)
            {
                // The match is case-insensitive. ArcGlobe and ArcScene share ArcMap's
                // save-then-close path, and any other host name returns false.
                switch (_app.Name.ToLower())
                {
                    case "arcglobe":
                    case "arcscene":
                    case "arcmap":
                        retval = ShutArcMap(args.TemporaryProjectsLocation, args.OverrideExistingProject);
                        break;
                    case "arccatalog":
                        retval = ShutArcCatalog();
                        break;
                    default:
                        break;
                }
            }
            else
                _logger.Info("ArcGis is using a dongle and will not be removed");
            return retval;
        }

        private string GetProductNames()
        {
            IAoInitialize aoi = new AoInitializeClass();
            ILicenseInformation licInfo = (ILicenseInformation)aoi;
            // InitializedProduct is the licence product this process was started with, and both
            // queries below are based on it.
            string retVal = licInfo.GetLicenseProductName(aoi.InitializedProduct());
            string extString = "";
            ILicenseInfoEnum esriExtensions = licInfo.GetProductExtensions(aoi.InitializedProduct());

            esriExtensions.Reset();
            esriLicenseExtensionCode extEnumValues = esriExtensions.Next();

            // Next returns -1 at the end of the enumeration. Extensions available to the product
            // but not checked out are left out.
            while (Convert.ToInt32(extEnumValues) != -1)
            {
                if (aoi.IsExtensionCheckedOut(extEnumValues))
                {
                    extString += "|" + licInfo.GetLicenseExtensionName(extEnumValues);
                }

                extEnumValues = esriExtensions.Next();
            }
            return retVal + extString;
        }

        /// <summary>
        /// Any exception from Shutdown is swallowed and reported only as a false result.
        /// </summary>
        private bool ShutArcCatalog()
        {
            bool retval = false;
            try
            {
                _app.Shutdown();
                retval = true;
            }
            catch
            { }
            return retval;
        }

        /// <summary>
        /// Returns false and leaves the host open when edits are pending. Otherwise it saves a
        /// dirty document where possible and then shuts down. A failed save is logged, and the
        /// shutdown still proceeds.
        /// </summary>
        private bool ShutArcMap(string temporaryProjectsLocation, bool overrideExistingProject)
        {
            bool retval = false;
            if (!IsInEditSession())
            {
                // A clean document skips saving and goes straight to shutdown.
                if (IsDirty())
                {
                    string docPath = GetApplicationPath();
                    // A path ending in ".tmp" in any case counts as a never-saved document and
                    // gets a generated name in the temporary location.
                    if (IsDocumentNew(docPath))
                    {
                        string newMxdName = GetNewMxdName();
                        VerifyDirectoryExistence(temporaryProjectsLocation);
                        _logger.Info("Saving new document: " + temporaryProjectsLocation + "\\" + newMxdName);
                        try
                        {
                            _app.SaveDocument(temporaryProjectsLocation + "\\" + newMxdName);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Error saving new project to; " + temporaryProjectsLocation + "\\" + newMxdName, ex);
                        }
                    }
                    else
                    {
                        bool isReadOnly = IsFileReadOnly(docPath);
                        // The document is saved in place only if overwriting is allowed and the
                        // file exists without the read-only attribute. Otherwise a copy goes to
                        // the temporary location.
                        if (overrideExistingProject && !isReadOnly)
                        {
                            _logger.Info("Saving project - overriding existing project: " + docPath);
                            try
                            {
                                _app.SaveDocument("");
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("Error saving project: " + docPath, ex);
                            }
                        }
                        else
                        {
                            string fileName = Path.GetFileName(docPath);
                            // If the temporary folder cannot be created, the TEMP directory is
                            // used, and the copy keeps the original file name.
                            if (!VerifyDirectoryExistence(temporaryProjectsLocation))
                            {
                                temporaryProjectsLocation = GetTempDir();
                            }
                            _logger.Info("Saving project to a new location: " + temporaryProjectsLocation + "\\" + fileName);
                            try
                            {
                                _app.SaveAsDocument(temporaryProjectsLocation + "\\" + fileName, true);
                                // Once the copy is written, the document is marked clean.
                                // _documentPath then records the copy, so DocumentPath reports the
                                // new file instead of the original.
                                _logger.Debug("Resetting Dirty Flag");
                                ESRI.ArcGIS.Framework.IDocumentDirty2 dirtyFlag;
                                dirtyFlag = (ESRI.ArcGIS.Framework.IDocumentDirty2)_app.Document;
                                dirtyFlag.SetClean();
                                _documentPath = temporaryProjectsLocation + "\\" + fileName;
                                _logger.Debug("Setting doc path to: " + _documentPath);                        
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("Error saving project to: " + temporaryProjectsLocation + "\\" + fileName, ex);
                            }
                        }
                    }
                }
                // Reached whether the save was skipped, succeeded or failed.
                try
                {
                    _logger.Info("Shutting the project down.");
                    _app.Shutdown();
                    retval = true;
                }
                catch (Exception ex)
                {
                    _logger.Error("Application could not shut down", ex);
                }
            }
            _logger.Info("Returned value: " + retval.ToString());
            return retval;
        }

        /// <summary>
        /// Starts from true, so a missing file or a failed attribute read counts as read-only and
        /// sends ShutArcMap to the save-as branch. The result is false only for an existing file
        /// without the ReadOnly attribute.
        /// </summary>
        private bool IsFileReadOnly(string path)
        {
            bool isReadOnly = true;
            try
            {
                if (System.IO.File.Exists(path))
                {
                    if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
                        isReadOnly = false;
                }
                else
                    _logger.Error("File: " + path + " does not exist");            
            }
            catch (Exception ex)
            {
                _logger.Error("Error finding file attributes: " + path, ex);
            }

            if (isReadOnly)
                _logger.Info("File " + path + " is read only.");
            return isReadOnly;
        }

        private bool IsInEditSession()
        {
            // The || operator short-circuits, so the per-layer workspace scan runs only when the
            // editor extension reports no edits.
            return EditorHasEdits() || DocumentMapsHaveEdits();
        }

        private bool EditorHasEdits()
        {
            bool editHasEdits = false;
            ESRI.ArcGIS.esriSystem.UID uid = new ESRI.ArcGIS.esriSystem.UIDClass();
            // The editor is found by ProgID. A host without it returns null, which counts as no
            // edits.
            uid.Value = "esriEditor.Editor";
            ESRI.ArcGIS.Editor.IEditor editor = (IEditor)_app.FindExtensionByCLSID(uid);
            if (editor != null)
            {
                editHasEdits = editor.HasEdits();
            }
            return editHasEdits;
        }

        private bool DocumentMapsHaveEdits()
        {
            bool mapHasEdits = false;
            // Only ArcMap's document is cast to IMxDocument. Other hosts rely on the editor check
            // alone.
            if (_app.Name.ToLower() == "arcmap")
            {
                IMxDocument mxd = (IMxDocument)_app.Document;
                // Stops at the first map whose layers report workspace edits.
                for (int i = 0; i < mxd.Maps.Count; i++)
                {
                    mapHasEdits = mapHasEdits || LayersWorkSpaceHaveEdits(mxd.Maps[i]);
                    if (mapHasEdits)
                        break;
                }
            }
            return mapHasEdits;
        }

        private bool IsDirty()
        {
            bool isDirty = false;
            System.Runtime.InteropServices.ComTypes.IPersistFile file = 
                (System.Runtime.InteropServices.ComTypes.IPersistFile)_app.Document;

            if (file != null)
            {
                // IPersistFile.IsDirty returns S_OK (0) when there are unsaved changes and S_FALSE
                // (1) otherwise, so 0 means dirty.
                isDirty = (file.IsDirty() == 0);
            }
            return isDirty;
        }

        private bool IsDocumentNew(string docPath)
        {
            string ext = Path.GetExtension(docPath);
            return ext.ToLower() == ".tmp";
        }

        /// <summary>
        /// Includes the process id so that separate host processes produce different names. For
        /// example, ArcMap with process id 4120 gives "ArcMap4120-" followed by the time in the
        /// current culture's general format.
        /// </summary>
        private string GetNewMxdName()
        {
            string date = DateTime.Now.ToString("G");
            // Slashes and colons are not allowed in Windows file names, so they become
            // underscores. Spaces are kept.
            date = date.Replace("/", "_");
            date = date.Replace(":", "_");
            return _app.Name + Process.GetCurrentProcess().Id.ToString() + "-" + date;
        }

        /// <summary>
        /// Creates the folder if it is absent and reports whether it exists afterwards. An invalid
        /// or null path, or a denied access, gives false instead of an exception.
        /// </summary>
        private bool VerifyDirectoryExistence(string path)
        {
            bool res = false;
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                if (Directory.Exists(path))
                    res = true;
            }
            catch
            {
                res = false;
            }

            return res;
        }

        private string GetTempDir()
        {
            return System.Environment.GetEnvironmentVariable("TEMP");
        }

        /// <summary>
        /// Checks top-level layers and the direct children of composite layers, one level deep
        /// only. Raster and raster-catalog layers are skipped, and layers that are neither raster
        /// nor IDataset are only logged.
        /// </summary>
        private bool LayersWorkSpaceHaveEdits(IMap pMap)
        {
            bool retVal = false;
            bool hasEdits = false;
            for (int i = 0; i < pMap.LayerCount; i++)
            {
                ILayer pLayer = pMap.get_Layer(i);
                _logger.Debug("Layer: " + pLayer.Name); 
                if (pLayer is ICompositeLayer)
                {
                    _logger.Debug(pLayer.Name + " is ICompositeLayer");
                    ICompositeLayer pComLayer = (ICompositeLayer)pLayer;
                    for (int j = 0; j < pComLayer.Count; j++)
                    {
                        pLayer = pComLayer.get_Layer(j);
                        if (pLayer is IRasterLayer || pLayer is IRasterCatalogLayer)
                            continue;

                        if (pLayer is IDataset)
                        {
                            hasEdits = DatasetLayerHasEdits(pLayer);
                            // Once true, retVal stays true. The break leaves only the child loop,
                            // and later top-level layers cannot reset the result.
                            retVal = retVal ? retVal : hasEdits;
                            if (!retVal)
                                continue;
                            else
                                break;
                        }
                        else
                        {
                            _logger.Debug("Layer that is not raster and not dataset: " + pLayer.Name);
                        }
                    }
                }
                else
                {
                    if (pLayer is IRasterLayer || pLayer is IRasterCatalogLayer)
                        continue;
                    if (pLayer is IDataset)
                    {
                        hasEdits = DatasetLayerHasEdits(pLayer);
                        retVal = retVal ? retVal : hasEdits;
                        if (!retVal)
                            continue;
                        else
                            break;
                    }
                    else
                    {
                        _logger.Debug("Layer that is not raster and not dataset: " + pLayer.Name);
                    }
                }              
            }
            return retVal;
        }

        /// <summary>
        /// Workspaces without IWorkspaceEdit, and any COM failure during the checks, both yield
        /// false.
        /// </summary>
        private bool DatasetLayerHasEdits(ILayer pLayer)
        {
            bool retVal = false;
            // currentLine records the step being attempted, so the error log shows which cast or
            // call failed.
            string currentLine = "";
            string currentFType = "";
            try
            {
                currentLine = "IDataset pDataset = (IDataset)pLayer;";
                IDataset pDataset = (IDataset)pLayer;
                currentLine = "pDataset.Type.ToString();";
                currentFType = pDataset.Type.ToString();
                _logger.Debug(pLayer.Name + " is IDataset. Type: " + currentFType);
                currentLine = "IWorkspace pWS = IWorkspace(pDataset.Workspace);";
                IWorkspace pWS = pDataset.Workspace;
                currentLine = "if (pWS is IWorkspaceEdit)";
                if (pWS is IWorkspaceEdit)
                {
                    currentLine = "IWorkspaceEdit pWSEdit = (IWorkspaceEdit)pWS;";
                    IWorkspaceEdit pWSEdit = (IWorkspaceEdit)pWS;
                    currentLine = "pWSEdit.HasEdits(ref retVal);";
                    // HasEdits writes its answer into retVal through the ref parameter.
                    pWSEdit.HasEdits(ref retVal);
                }
                else
                {
                    _logger.Info("Layer: " + pLayer.Name + ". Feature type: " + currentFType + " is not IWorkspaceEdit");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Layer: " + pLayer.Name + ". Feature type: " + currentFType + " is supposed to be IDataset. Exception on line: " + currentLine, ex);
            }
            return retVal;
        }

        /// <summary>
        /// Uses the last entry of the application's Templates collection as the document path.
        /// Without an application it returns an empty string.
        /// </summary>
        private string GetApplicationPath()
        {
            string retVal = "";
            if (_app != null)
            {
                ESRI.ArcGIS.Framework.ITemplates mruDocs = _app.Templates;
                int count = mruDocs.Count;
                string tmpDoc = mruDocs.get_Item(0);
                retVal = mruDocs.get_Item(count - 1);

                if (count == 3)
                {
                    tmpDoc = mruDocs.get_Item(1);
                }
            }
            return retVal;
        }

        private bool IsSingleUse()
        {
            string seat_preference = Convert.ToString(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\ESRI\\License", @"SEAT_PREFERENCE", "Float"));
            // Any value not containing "float" in any case counts as single use, so "Fixed" gives
            // true. A missing value under an existing key falls back to "Float" and gives false.
            // An absent key yields an empty string and therefore true.
            return seat_preference.ToLower().IndexOf("float") == -1;
        }
    }
}
