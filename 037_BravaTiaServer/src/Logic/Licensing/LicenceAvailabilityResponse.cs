/*
 * Plain data holders for license availability answers: either a single quantity or a list of value
 * and quantity pairs, each with an error message.
 */
using System.Collections.Generic;

namespace BravaTia.Server.Logic.Licensing
{
    class LicenseAvailabiltyResponse
    {
        public int Quantity { get; set; }
        public string ErrorMessage { set; get; }
    }

    class LicenseWithValuesAvailabiltyResponse
    {
        public List<ValueQuantity> ValuesQuantities { get; set; }
        public string ErrorMessage { set; get; }
    }

    class ValueQuantity
    {
        public string Value { get; set; }
        public int Quantity { get; set; }
    }
}
