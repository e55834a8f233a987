/*
 * Declares the "LSDYNA" server type, which reports no administration support. It registers the two
 * tool-path config keys, each with an empty default value.
 */
using System.Runtime.Serialization;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.LSDYNA
{
    [DataContract]
    internal class LicenseServerTypeLSDYNA : LicenseServerType
    {
        /// <summary>
        /// These keys are shared by LSDYNAConfig and the configuration control to read and write
        /// the tool paths.
        /// </summary>
        [IgnoreDataMember]
        public static readonly string QRunPathKey = "lsdyna_lstc_qrun_path";
        public static readonly string QKillPathKey = "lsdyna_lstc_qkill_path";

        #region PublicMethods
        public override string Type
        {
            get
            {
                return "LSDYNA";
            }
        }

        public override bool SupportsAdministration
        {
            get
            {
                return false;
            }
        }

        public override void InitDefaultConfigItems()
        {
            _configNames.Add(QRunPathKey);
            _configValues.Add(QRunPathKey, "");
            _configNames.Add(QKillPathKey);
            _configValues.Add(QKillPathKey, "");
        }
        #endregion
    }
}
