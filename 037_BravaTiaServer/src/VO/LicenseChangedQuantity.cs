/*
 * Pairs a license's old quantity with its new counted and uncounted quantities. All the properties
 * are virtual.
 */
namespace BravaTia.Server.VO
{
    public class LicenseChangedQuantity
    {
        public virtual int LicenseID { get; set; }
        public virtual int OldQuantity { get; set; }
        public virtual int NewUncountedQuantity { get; set; }
        public virtual int NewQuantity { get; set; }
    }
}
