/*
 * Holds a moment in time paired with a count that cannot be negative. Negative counts throw
 * ArgumentOutOfRangeException, and the private setters keep the pair fixed after construction.
 */
namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    using System.Diagnostics;

    [DebuggerDisplay("{Time} - {Quant}")]
    public struct DateTimeQuant
    {
        public DateTimeQuant(System.DateTime time, int quant)
            : this()
        {
            if (quant < 0)
            {
                throw new System.ArgumentOutOfRangeException("quant");
            }

            this.Time = time;
            this.Quant = quant;
        }

        public System.DateTime Time { get; private set; }

        public int Quant { get; private set; }
    }
}
