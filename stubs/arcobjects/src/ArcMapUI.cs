/*
 * MxDocument here saves and loads its maps as a small XML file of its own, whereas ArcMap's .mxd
 * documents are binary, so this stub cannot open a real .mxd.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Xml;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.ArcMapUI
{
    public interface IMxDocument
    {
        /// <summary>
        /// This stub's interface has only two members, while ArcMap's IMxDocument has many more,
        /// such as ActiveView and ContentsView.
        /// </summary>
        IMaps Maps { get; }
        IMap FocusMap { get; }
    }

    /// <summary>
    /// An ArcMap document: its maps and layers, the file it belongs to and whether it has changed since it
    /// was saved. A new document belongs to a .tmp file until it is first saved. The file is XML: maps,
    /// their layers (kind, name, workspace path) and group layers' members.
    /// </summary>
    public class MxDocument : IMxDocument, IDocument, IDocumentDirty2, IPersistFile
    {
        private static readonly Guid ClassId = new Guid("5d40b3e7-2f7a-4d43-9d3c-0b8fd7a6e1a4");
        private readonly Maps _maps = new Maps();
        private bool _dirty;

        /// <summary>A new, unsaved document with one empty map.</summary>
        public MxDocument()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "~ArcMap" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            _maps.Add(new Map("Layers"));
        }

        public string Path { get; private set; }

        public IMaps Maps
        {
            get { return _maps; }
        }

        /// <summary>
        /// This stub always returns the first map and offers no setter, whereas in ArcMap the focus
        /// map is the active data frame and can be set.
        /// </summary>
        public IMap FocusMap
        {
            get { return _maps[0]; }
        }

        public string Title
        {
            get { return System.IO.Path.GetExtension(Path).ToLower() == ".tmp" ? "Untitled" : System.IO.Path.GetFileName(Path); }
        }

        public void SetDirty()
        {
            _dirty = true;
        }

        public void SetClean()
        {
            _dirty = false;
        }

        /// <summary>0 (S_OK) when the document has changed since it was saved, 1 (S_FALSE) when not.</summary>
        public int IsDirty()
        {
            return _dirty ? 0 : 1;
        }

        public void GetClassID(out Guid pClassID)
        {
            pClassID = ClassId;
        }

        public void GetCurFile(out string ppszFileName)
        {
            ppszFileName = Path;
        }

        /// <summary>
        /// dwMode is ignored here, whereas IPersistFile defines it as the STGM mode in which to
        /// open the file.
        /// </summary>
        public void Load(string pszFileName, int dwMode)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(ToLocalPath(pszFileName));
            _maps.Clear();
            foreach (XmlElement mapElement in xml.DocumentElement.SelectNodes("Map"))
            {
                Map map = new Map(mapElement.GetAttribute("name"));
                XmlNodeList layers = mapElement.SelectNodes("Layer");
                for (int i = layers.Count - 1; i >= 0; i--)
                {
                    map.AddLayer(ReadLayer((XmlElement)layers[i]));
                }
                _maps.Add(map);
            }
            Path = pszFileName;
            _dirty = false;
        }

        /// <summary>Writes the document to the file (null: its own file); fRemember makes it the document's file.</summary>
        public void Save(string pszFileName, bool fRemember)
        {
            string path = pszFileName ?? Path;
            XmlDocument xml = new XmlDocument();
            XmlElement root = xml.CreateElement("MxDocument");
            xml.AppendChild(root);
            for (int i = 0; i < _maps.Count; i++)
            {
                IMap map = _maps[i];
                XmlElement mapElement = xml.CreateElement("Map");
                mapElement.SetAttribute("name", map.Name);
                for (int j = 0; j < map.LayerCount; j++)
                {
                    mapElement.AppendChild(WriteLayer(xml, map.get_Layer(j)));
                }
                root.AppendChild(mapElement);
            }
            xml.Save(ToLocalPath(path));
            if (fRemember || path == Path)
            {
                Path = path;
                _dirty = false;
            }
        }

        public void SaveCompleted(string pszFileName)
        {
        }

        /// <summary>ArcMap runs on Windows, where either slash separates folders.</summary>
        internal static string ToLocalPath(string path)
        {
            return path.Replace('\\', System.IO.Path.DirectorySeparatorChar);
        }

        private static XmlElement WriteLayer(XmlDocument xml, ILayer layer)
        {
            XmlElement element = xml.CreateElement("Layer");
            element.SetAttribute("name", layer.Name);
            element.SetAttribute("kind", layer is GroupLayer ? "group" : layer is RasterLayer ? "raster" : layer is RasterCatalogLayer ? "rastercatalog" : "feature");
            IDataset dataset = layer as IDataset;
            if (dataset != null)
            {
                element.SetAttribute("workspace", dataset.Workspace.PathName);
            }
            ICompositeLayer group = layer as ICompositeLayer;
            for (int i = 0; group != null && i < group.Count; i++)
            {
                element.AppendChild(WriteLayer(xml, group.get_Layer(i)));
            }
            return element;
        }

        private static ILayer ReadLayer(XmlElement element)
        {
            string name = element.GetAttribute("name"), workspace = element.GetAttribute("workspace");
            switch (element.GetAttribute("kind"))
            {
                case "group":
                    GroupLayer group = new GroupLayer(name);
                    foreach (XmlElement member in element.SelectNodes("Layer"))
                    {
                        group.Add(ReadLayer(member));
                    }
                    return group;
                case "raster":
                    return new RasterLayer(name, new RasterWorkspace(workspace));
                case "rastercatalog":
                    return new RasterCatalogLayer(name, Workspace.Open(workspace));
                default:
                    return new FeatureLayer(name, Workspace.Open(workspace));
            }
        }
    }
}
