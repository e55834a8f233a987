/*
 * Holds a remove command's data together with its user, workstation and display values and a
 * checkout policy.
 */
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.VO
{
    public class LMRemoveCommandData
    {
        public string Data { get; set; }

        public string UserName { get; set; }

        public string Workstation { get; set; }

        public string Display { get; set; }

        public CheckoutPolicy Policy { get; set; }

        /// <summary>
        /// Formats all five properties into one line.
        /// </summary>
        public override string ToString() => $"Data: [{Data}], Policy: {Policy}, UserName: {UserName}, Workstation: {Workstation}, Display: {Display}";

    }
}
