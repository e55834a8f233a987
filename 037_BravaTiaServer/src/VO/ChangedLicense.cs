/*
 * Records a license ID, the time of a change and the new quantity.
 */
using System;

namespace BravaTia.Server.VO
{
    internal class ChangedLicense
    {
        public int ID { get; set; }
        public DateTime Time { get; set; }
        public int NewQuantity { get; set; }
    }
}
