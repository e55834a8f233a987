/*
 * Builds the column layout for token-flex double-consumption rows at positions 0 to 13. The
 * report's requested start and end dates are added as fixed columns between the record fields and
 * the vendor.
 */
using CsvHelper.Configuration;
using BravaTia.Server.Services.DataContracts.TokenFlex;
using BravaTia.Server.VO.TokenFlex;
namespace BravaTia.Server.Logic.Export.Csv.Mapping
{
    public class TFlexDoubleConsumptionExportMap : ClassMap<TokenFlexDoubleConsumption>
    {
        public TFlexDoubleConsumptionExportMap(TokenFlexDoubleConsumptionRequest request, string dateFormat)
        {
           
            // Date members are written through their StringFormatted member, not as the raw value.
            Map(m => m.ReductionDate.StringFormatted).Name("Date").Index(0);
            Map(m => m.UserName).Name("User Name").Index(1);
            Map(m => m.FirstName).Name("First Name").Index(2);
            Map(m => m.LastName).Name("Last Name").Index(3);
            Map(m => m.Email).Name("Email").Index(4);
            Map(m => m.ProductFamilyName).Name("Product Family").Index(5);
            Map(m => m.DeprecatedDate.StringFormatted).Name("Family Deprecated Date").Index(6);
            Map(m => m.TokenRate).Name("Family Token Rate").Index(7);
            Map(m => m.Tokens).Name("Actual Tokens Reduction").Index(8);
            Map(m => m.FirstChargeDate.StringFormatted).Name("First Charge Time").Index(9);
            Map(m => m.SecondChargeDate.StringFormatted).Name("Second Charge Time").Index(10);
            
            // The request dates are formatted once, when the map is built, so every row repeats
            // the same two strings; a new map is needed for each request or date format.
            var requestStartDate = request.StartDate.EvaluateStringFormatted(dateFormat);
            var requestEndDate = request.EndDate.EvaluateStringFormatted(dateFormat);
            Map().Constant(requestStartDate).Name("Report Start Date").Index(11);
            Map().Constant(requestEndDate).Name("Report End Date").Index(12);

            // Vendor comes last, after the two report date columns.
            Map(m => m.Vendor).Name("Vendor").Index(13);             
        }
    }
}
