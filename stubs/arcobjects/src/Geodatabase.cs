/*
 * Workspaces here keep only edit-state flags and hold no data, so StartEditing ignores
 * withUndoRedo and StopEditing ignores saveEdits, and nothing is written or undone. A stopped
 * operation only marks the session as having edits. Open gives one shared instance per path,
 * matched case-insensitively, so every layer on that path sees the same edit state.
 */
using System;
using System.Collections.Generic;

namespace ESRI.ArcGIS.Geodatabase
{
    public enum esriDatasetType
    {
        esriDTFeatureClass = 5,
        esriDTRasterDataset = 12,
        esriDTRasterCatalog = 13
    }

    public interface IWorkspace
    {
        string PathName { get; }
    }

    /// <summary>An edit session on a workspace; edits made in it stay pending until StopEditing.</summary>
    public interface IWorkspaceEdit
    {
        void StartEditing(bool withUndoRedo);
        void StartEditOperation();
        void StopEditOperation();
        void StopEditing(bool saveEdits);
        bool IsBeingEdited();
        void HasEdits(ref bool hasEdits);
    }

    public interface IDataset
    {
        string Name { get; }
        esriDatasetType Type { get; }
        IWorkspace Workspace { get; }
    }

    /// <summary>A geodatabase (file, personal or SDE): can be edited.</summary>
    public class Workspace : IWorkspace, IWorkspaceEdit
    {
        private static readonly Dictionary<string, Workspace> Opened = new Dictionary<string, Workspace>(StringComparer.OrdinalIgnoreCase);
        private readonly object _locker = new object();
        private bool _beingEdited, _inOperation, _hasEdits;

        private Workspace(string pathName)
        {
            PathName = pathName;
        }

        /// <summary>The workspace at that path: the same one for every layer in it, as a workspace factory gives.</summary>
        public static Workspace Open(string pathName)
        {
            lock (Opened)
            {
                Workspace workspace;
                if (!Opened.TryGetValue(pathName, out workspace))
                {
                    workspace = new Workspace(pathName);
                    Opened[pathName] = workspace;
                }
                return workspace;
            }
        }

        public string PathName { get; private set; }

        public void StartEditing(bool withUndoRedo)
        {
            lock (_locker)
            {
                if (_beingEdited)
                {
                    throw new InvalidOperationException("The workspace is already being edited.");
                }
                _beingEdited = true;
                _hasEdits = false;
            }
        }

        public void StartEditOperation()
        {
            lock (_locker)
            {
                if (!_beingEdited)
                {
                    throw new InvalidOperationException("No edit session on " + PathName);
                }
                _inOperation = true;
            }
        }

        public void StopEditOperation()
        {
            lock (_locker)
            {
                if (_inOperation)
                {
                    _inOperation = false;
                    _hasEdits = true;
                }
            }
        }

        /// <summary>Ends the session; the pending edits are written (saveEdits) or dropped, either way none remain.</summary>
        public void StopEditing(bool saveEdits)
        {
            lock (_locker)
            {
                _beingEdited = false;
                _inOperation = false;
                _hasEdits = false;
            }
        }

        public bool IsBeingEdited()
        {
            lock (_locker)
            {
                return _beingEdited;
            }
        }

        public void HasEdits(ref bool hasEdits)
        {
            lock (_locker)
            {
                hasEdits = _beingEdited && _hasEdits;
            }
        }
    }

    /// <summary>A folder of raster files: no edit sessions.</summary>
    public class RasterWorkspace : IWorkspace
    {
        public RasterWorkspace(string pathName)
        {
            PathName = pathName;
        }

        public string PathName { get; private set; }
    }
}
