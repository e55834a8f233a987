using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.Framework
{
    public interface IDocument
    {
        string Title { get; }
    }

    public interface IDocumentDirty2
    {
        void SetDirty();
        void SetClean();
    }

    /// <summary>The templates the document rests on, Normal.mxt first; the document itself last.</summary>
    public interface ITemplates
    {
        int Count { get; }
        string get_Item(int index);
    }

    public interface IApplication
    {
        int hWnd { get; }
        string Name { get; }
        IDocument Document { get; }
        ITemplates Templates { get; }
        IExtension FindExtensionByCLSID(UID extensionCLSID);
        void SaveDocument(string saveAsPath);
        void SaveAsDocument(string saveAsPath, bool saveAsCopy);
        void Shutdown();
    }

    /// <summary>
    /// A running desktop application (ArcMap, ArcScene, ArcGlobe or ArcCatalog): its main window, its
    /// document (none in ArcCatalog) and its extensions, found by ProgID or class id.
    /// </summary>
    public class ArcApplication : IApplication
    {
        private readonly Form _mainWindow;
        private readonly MxDocument _document;
        private readonly Dictionary<string, IExtension> _extensions = new Dictionary<string, IExtension>(StringComparer.OrdinalIgnoreCase);

        public ArcApplication(string name, Form mainWindow, MxDocument document)
        {
            Name = name;
            _mainWindow = mainWindow;
            _document = document;
            NormalTemplate = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ESRI", "Desktop10.0", "ArcMap", "Templates", "Normal.mxt");
        }

        public string Name { get; private set; }

        public string NormalTemplate { get; private set; }

        public int hWnd
        {
            get { return _mainWindow.Handle.ToInt32(); }
        }

        public IDocument Document
        {
            get { return _document; }
        }

        public ITemplates Templates
        {
            get
            {
                List<string> templates = new List<string> { NormalTemplate };
                if (_document != null)
                {
                    templates.Add(_document.Path);
                }
                return new TemplateList(templates);
            }
        }

        /// <summary>Makes the extension known under its ProgID and its class id.</summary>
        public void AddExtension(IExtension extension, string progId)
        {
            _extensions[progId] = extension;
            _extensions[extension.GetType().GUID.ToString("B")] = extension;
        }

        public IEnumerable<IExtension> Extensions
        {
            get { return new List<IExtension>(new HashSet<IExtension>(_extensions.Values)); }
        }

        public IExtension FindExtensionByCLSID(UID extensionCLSID)
        {
            IExtension extension;
            return _extensions.TryGetValue(Convert.ToString(extensionCLSID.Value), out extension) ? extension : null;
        }

        /// <summary>Saves the document to its own file ("") or to the given one, which becomes its file.</summary>
        public void SaveDocument(string saveAsPath)
        {
            RequireDocument();
            _document.Save(string.IsNullOrEmpty(saveAsPath) ? null : saveAsPath, true);
        }

        /// <summary>Saves the document to the given file; with saveAsCopy the document keeps its own file and state.</summary>
        public void SaveAsDocument(string saveAsPath, bool saveAsCopy)
        {
            RequireDocument();
            _document.Save(saveAsPath, !saveAsCopy);
        }

        /// <summary>
        /// Asks the main window to close, which ends the application (unsaved changes are dropped): the close
        /// is posted, so it happens after the caller's own message has been handled.
        /// </summary>
        public void Shutdown()
        {
            _mainWindow.BeginInvoke(new MethodInvoker(_mainWindow.Close));
        }

        private void RequireDocument()
        {
            if (_document == null)
            {
                throw new InvalidOperationException(Name + " has no document.");
            }
        }

        private class TemplateList : ITemplates
        {
            private readonly List<string> _items;

            public TemplateList(List<string> items)
            {
                _items = items;
            }

            public int Count
            {
                get { return _items.Count; }
            }

            public string get_Item(int index)
            {
                return _items[index];
            }
        }
    }
}
