/*
 * Carries the two shutdown settings read from a SHUTDOWN message. XmlAnalyzer fills them through
 * the constructor, and IDralaVan.ShutDown receives them as read-only values.
 */
using System;

namespace QuadeVex.BravaTia.Extension.BravaTia_EventArgs
{
    public class ShutdownEventArgs : EventArgs
    {
        private bool _overrideExistingProject;
        public bool OverrideExistingProject
        {
            get { return _overrideExistingProject; }
        }

        private String _temporaryProjectsLocation;
        public String TemporaryProjectsLocation
        {
            get { return _temporaryProjectsLocation; }
        }

        public ShutdownEventArgs(bool overrideExistingProject, String temporaryProjectsLocation)
        {
            _overrideExistingProject = overrideExistingProject;
            _temporaryProjectsLocation = temporaryProjectsLocation;
        }
    }
}
