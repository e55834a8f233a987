// Stand-in for ArcMap.exe (also ArcScene, ArcGlobe, ArcCatalog by --name), which can't be had here. It plays
// what the desktop application does around its extensions: it initializes the licence (product, checked-out
// extensions), opens or creates the document with its layers, creates the main window, creates the
// extensions found in the --load assembly (ArcMap creates the COM classes registered in its extension
// category), calls Startup(ref application) on each, runs the window until the application is shut down
// (IApplication.Shutdown or the window closed) and, as it closes, calls Shutdown on each extension.
//   mono ArcMap.exe --load QuadeVex.BravaTia.ArcGisExtension.dll [--name ArcMap] [--product ArcInfo]
//        [--extension SpatialAnalyst]... [--document file.mxd] [--group NAME] [--layer NAME=WORKSPACE]...
//        [--raster NAME=FOLDER]... [--dirty] [--edit LAYER] [--edit-workspace LAYER]
// --group puts the layers after it into a group layer; --dirty marks the document changed; --edit opens an
// edit session on that layer's workspace in the Editor and makes one edit in it; --edit-workspace does so on
// the workspace itself, outside the Editor (as a tool editing through ArcObjects would). Prints "READY <pid>" once the extensions
// have started and the main window is shown, and "CLOSED" when they have been shut down. A line "close" on standard input closes the main
// window, as the user closing the application.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Editor;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Host
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string name = "ArcMap", product = "ArcInfo", document = null, load = null, edit = null, editWorkspace = null;
            bool dirty = false;
            List<string> extensions = new List<string>();
            List<string[]> layers = new List<string[]>();
            for (int i = 0; i < args.Length; i++)
            {
                string option = args[i], value = i + 1 < args.Length ? args[i + 1] : null;
                switch (option)
                {
                    case "--name": name = value; i++; break;
                    case "--product": product = value; i++; break;
                    case "--extension": extensions.Add(value); i++; break;
                    case "--document": document = value; i++; break;
                    case "--load": load = value; i++; break;
                    case "--edit": edit = value; i++; break;
                    case "--edit-workspace": editWorkspace = value; i++; break;
                    case "--dirty": dirty = true; break;
                    case "--group": layers.Add(new[] { "group", value }); i++; break;
                    case "--layer":
                    case "--raster":
                        string[] pair = value.Split(new[] { '=' }, 2);
                        layers.Add(new[] { option.Substring(2), pair[0], pair.Length > 1 ? pair[1] : "" });
                        i++;
                        break;
                    default:
                        Console.Error.WriteLine("unknown option " + option);
                        return 2;
                }
            }

            AoInitializeClass licence = new AoInitializeClass();
            licence.Initialize((esriLicenseProductCode)Enum.Parse(typeof(esriLicenseProductCode), "esriLicenseProductCode" + product, true));
            foreach (string extension in extensions)
            {
                licence.CheckOutExtension((esriLicenseExtensionCode)Enum.Parse(typeof(esriLicenseExtensionCode), "esriLicenseExtensionCode" + extension, true));
            }

            MxDocument mxd = null;
            if (!name.Equals("ArcCatalog", StringComparison.OrdinalIgnoreCase))
            {
                mxd = new MxDocument();
                if (document != null)
                {
                    mxd.Load(document, 0);
                }
                AddLayers(mxd.FocusMap, layers);
                if (dirty)
                {
                    mxd.SetDirty();
                }
            }

            Form mainWindow = new Form();
            mainWindow.Text = (mxd == null ? "" : mxd.Title + " - ") + name;
            IntPtr handle = mainWindow.Handle;
            ArcApplication application = new ArcApplication(name, mainWindow, mxd);
            Editor.Editor editor = new Editor.Editor();
            application.AddExtension(editor, Editor.Editor.ProgId);

            if (load != null)
            {
                foreach (Type type in Assembly.LoadFrom(load).GetExportedTypes())
                {
                    if (typeof(IExtension).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
                    {
                        application.AddExtension((IExtension)Activator.CreateInstance(type), type.FullName);
                    }
                }
            }
            foreach (IExtension extension in application.Extensions)
            {
                object initializationData = application;
                extension.Startup(ref initializationData);
            }

            if (edit != null)
            {
                editor.StartEditing(((IDataset)FindLayer(mxd.FocusMap, edit)).Workspace);
                editor.StartOperation();
                editor.StopOperation("Edit " + edit);
            }
            if (editWorkspace != null)
            {
                IWorkspaceEdit workspaceEdit = (IWorkspaceEdit)((IDataset)FindLayer(mxd.FocusMap, editWorkspace)).Workspace;
                workspaceEdit.StartEditing(false);
                workspaceEdit.StartEditOperation();
                workspaceEdit.StopEditOperation();
            }

            // The extensions are shut down while the application closes, before its windows are gone.
            mainWindow.FormClosed += delegate
            {
                foreach (IExtension extension in application.Extensions)
                {
                    extension.Shutdown();
                }
            };
            // A line "close" on standard input is the user closing the main window.
            Thread user = new Thread(delegate ()
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim() == "close")
                    {
                        mainWindow.BeginInvoke(new MethodInvoker(mainWindow.Close));
                    }
                }
            });
            user.IsBackground = true;
            user.Start();
            mainWindow.Shown += delegate { Console.WriteLine("READY " + Process.GetCurrentProcess().Id); };
            Application.Run(mainWindow);
            Console.WriteLine("CLOSED");
            return 0;
        }

        private static void AddLayers(IMap map, List<string[]> layers)
        {
            List<ILayer> top = new List<ILayer>();
            GroupLayer group = null;
            foreach (string[] layer in layers)
            {
                if (layer[0] == "group")
                {
                    group = new GroupLayer(layer[1]);
                    top.Add(group);
                    continue;
                }
                ILayer created = layer[0] == "raster"
                    ? (ILayer)new RasterLayer(layer[1], new RasterWorkspace(layer[2]))
                    : new FeatureLayer(layer[1], Workspace.Open(layer[2]));
                if (group != null)
                {
                    group.Add(created);
                }
                else
                {
                    top.Add(created);
                }
            }
            for (int i = top.Count - 1; i >= 0; i--)
            {
                map.AddLayer(top[i]);
            }
        }

        private static ILayer FindLayer(IMap map, string name)
        {
            for (int i = 0; i < map.LayerCount; i++)
            {
                ILayer layer = map.get_Layer(i);
                ICompositeLayer group = layer as ICompositeLayer;
                for (int j = 0; group != null && j < group.Count; j++)
                {
                    if (group.get_Layer(j).Name == name)
                    {
                        return group.get_Layer(j);
                    }
                }
                if (layer.Name == name)
                {
                    return layer;
                }
            }
            throw new ArgumentException("no layer " + name);
        }
    }
}
