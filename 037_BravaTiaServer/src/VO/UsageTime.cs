/*
 * One usage figure tied to a feature, product, group and user, marked Serializable for runtime
 * serialization.
 */
using System;

namespace BravaTia.Server.VO
{
    [Serializable]
    public class UsageTime
    {
        public string FeatureName { get; set; }
        public string ProductName { get; set; }
        public decimal Usage { get; set; }
        public string GroupName { get; set; }
        public string UserName { get; set; }
        public int GroupID { get; set; }
        public int UserID { get; set; }
    }
}
