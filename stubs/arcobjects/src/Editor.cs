/*
 * Runs one edit session through the workspace's IWorkspaceEdit, always asking for undo and redo;
 * StopOperation drops the menu text that ArcMap's Editor shows on its Undo command, and Startup
 * ignores its data.
 */
using System;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Editor
{
    public interface IEditor
    {
        IWorkspace EditWorkspace { get; }
        void StartEditing(IWorkspace workspace);
        void StartOperation();
        void StopOperation(string menuText);
        void StopEditing(bool saveChanges);
        bool HasEdits();
    }

    /// <summary>The Editor extension (ProgID esriEditor.Editor): one edit session at a time, on one workspace.</summary>
    public class Editor : IEditor, IExtension
    {
        public const string ProgId = "esriEditor.Editor";

        public string Name
        {
            get { return "ESRI Object Editor"; }
        }

        public IWorkspace EditWorkspace { get; private set; }

        public void Startup(ref object initializationData)
        {
        }

        public void Shutdown()
        {
            if (EditWorkspace != null)
            {
                StopEditing(false);
            }
        }

        public void StartEditing(IWorkspace workspace)
        {
            IWorkspaceEdit edit = workspace as IWorkspaceEdit;
            if (edit == null)
            {
                throw new InvalidOperationException(workspace.PathName + " cannot be edited.");
            }
            edit.StartEditing(true);
            EditWorkspace = workspace;
        }

        public void StartOperation()
        {
            ((IWorkspaceEdit)EditWorkspace).StartEditOperation();
        }

        public void StopOperation(string menuText)
        {
            ((IWorkspaceEdit)EditWorkspace).StopEditOperation();
        }

        public void StopEditing(bool saveChanges)
        {
            ((IWorkspaceEdit)EditWorkspace).StopEditing(saveChanges);
            EditWorkspace = null;
        }

        /// <summary>True while the edit session has edits not yet saved.</summary>
        public bool HasEdits()
        {
            bool hasEdits = false;
            if (EditWorkspace != null)
            {
                ((IWorkspaceEdit)EditWorkspace).HasEdits(ref hasEdits);
            }
            return hasEdits;
        }
    }
}
