/*
 * Post-processes each log action that the FLEXlm log analyzer produces for the MSC vendor. The
 * action itself is returned. When it concerns the main token feature and carries a sub-feature, a
 * copy named after the sub-feature is appended, so usage is also recorded per component.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Common;
using System;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm.MSC
{
    public class MSCLogActionAnalyzer : FlexlmLogActionsAnalyzer
    {
        public static string MSCVendorInDebugLog = "(MSC)";

        private IParamsCache ParamsCache { get; set; }

        public MSCLogActionAnalyzer(IParamsCache paramsCache, ILog logger) : base(logger)
        {
            this.ParamsCache = paramsCache;
        }

        public MSCLogActionAnalyzer(ILog logger) : base(logger)
        {
        }

        public override IList<ILogAction> HandleAfterAnalyze(ref IList<ILogAction> resultLogActions, ILogAction newLogAction, string nextLine)
        {
            IList<ILogAction> result = new List<ILogAction>();

            // No action was parsed, so an empty list is returned.
            if (newLogAction == null)
            { 
                return result;
            }

            result.Add(newLogAction);

            if (!ParamsCache.MainTokenName.Equals(newLogAction.FeatureName) || string.IsNullOrWhiteSpace(newLogAction.SubFeatureName))
                return result;

            // Handle MSC tokens based usage case
            // For each license checkout add a check out action for the sub feature (using FeatureX:FeatureY format)
            // This will be used in the consumption records.
            try
            {
                // SubFeatureName has FeatureX:FeatureY form, so "MSCONE:NASTRAN" yields "NASTRAN".
                // Without a colon the index throws; the error is logged and only the original
                // action is returned.
                string SubFeatureName = newLogAction.SubFeatureName?.Split(":".ToCharArray())[1];

                LogAction featureXCheckoutOrderAction = new BravaTia.LicenseManager.Plugin.Common.LogAction(newLogAction) { FeatureName = SubFeatureName, SubFeatureName = null };

                result.Add(featureXCheckoutOrderAction);
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat(string.Format(@"MSC log analyzer failed to handle log action after analyzed. action:{0}", newLogAction), ex);
            }

            return result;
        }
    }
}
