using System;

namespace QuadeVex.BravaTia.Extension.BravaTia_EventArgs
{
    public class ShutdownEventArgs : EventArgs
    {
        private bool _ovderrideExistingProject;
        public bool OvderrideExistingProject
        {
            get { return _ovderrideExistingProject; }
        }

        private String _temporaryProjectsLocation;
        public String TemporaryProjectsLocation
        {
            get { return _temporaryProjectsLocation; }
        }

        public ShutdownEventArgs(bool overrideExistingProject, String temporaryProjectsLocation)
        {
            _ovderrideExistingProject = overrideExistingProject;
            _temporaryProjectsLocation = temporaryProjectsLocation;
        }
    }
}
