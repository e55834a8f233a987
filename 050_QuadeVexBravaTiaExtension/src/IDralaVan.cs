/*
 * Host contract ExtensionBase relies on: a main window handle to hook, document path, product
 * names, and a ShutDown that returns acceptance.
 */
using QuadeVex.BravaTia.Extension.BravaTia_EventArgs;
using System;

namespace QuadeVex.BravaTia.Extension
{
    public interface IDralaVan
    {
        IntPtr MainWindowHandler
        {
            get;
        }

        String DocumentPath
        {
            get;
        }

        String[] ProductsList
        {
            get;
        }

        bool ShutDown(ShutdownEventArgs args);
    }

}
