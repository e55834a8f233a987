using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.LicenseManager.Plugin.EplanLM;
using System.ComponentModel;
using System.Windows.Forms;


namespace BravaTia.LicenseManager.Plugin.EplanLM
{
    /// <summary>
    /// The type passed in is stored but nothing else is added to the base control.
    /// </summary>
    class EplanLMLicenseServerTypeConfigControl : LicenseServerTypeConfigControl
    {
        private object _type;

        public EplanLMLicenseServerTypeConfigControl(object _type)
        {
            this._type = _type;
        }
    }
}
