/*
 * Mutable data holder with one executable name and several tool path strings, one per license
 * manager kind, plus two boolean switches and an integer minimum session duration.
 */
namespace BravaTia.Server.VO
{
    class LMToolsData
    {

        public string FLEXlm_lmutil_exe { get; set; }
        public string FLEXlm_lmutil_path { get; set; }

        public string LMX_endutil_path { get; set; }

        public string RLM_stat_path { get; set; }

        public string LUM_i4blt_path { get; set; }

        public string Beta_LM_path { get; set; }

        public string Math_LM_path { get; set; }

        public string DSLS_path { get; set; }
        public string RMS_lsmon_path { get; set; }
        public bool UseBrokerForDataCompletion { get; set; }
        public bool IgnoreShortSessions { get; set; }
        public int MinimumSessionDuration { get; set; }
    }
}
