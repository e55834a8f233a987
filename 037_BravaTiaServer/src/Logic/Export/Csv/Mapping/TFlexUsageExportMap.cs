/*
 * Chooses the token-flex usage columns from the request. Family grouping or user details come
 * first, then an optional period column, then the report dates, consumption time and vendor.
 */
using CsvHelper.Configuration;
using BravaTia.Server.Services.DataContracts.TokenFlex;
using BravaTia.Server.VO.TokenFlex;
using BravaTia.Server.Enums;

namespace BravaTia.Server.Logic.Export.Csv.Mapping
{
    public class TFlexUsageExportMap : ClassMap<TokenFlexAggregatedUsage>
    {
        public TFlexUsageExportMap(TokenFlexUsageRequest request, string dateFormat)
        {
            // Family grouping fills positions 0 to 2; any other grouping fills 0 to 3 with user
            // details.
            if (request.GroupByType == TokenFlexGroupByType.Family)
            {
                Map(fd => fd.ProductFamilyName).Name("Product Family").Index(0);
                Map(fd => fd.DeprecatedDate.StringFormatted).Name("Family Deprecated Date").Index(1);
                Map(fd => fd.Tokens).Name("Tokens").Index(2);
            }
            else
            {
                Map(fd => fd.UserName).Name("User Name").Index(0);
                Map(fd => fd.FirstName).Name("First Name").Index(1);
                Map(fd => fd.LastName).Name("Last Name").Index(2);
                Map(fd => fd.Email).Name("Email").Index(3);
            }
            // When GroupByPeriod is Off no column sits at 4; for example, Family with Off writes
            // indexes 0, 1, 2, 5, 6, 7 and 8.
            if(request.GroupByPeriod != TokenFlexGroupByPeriod.Off)
            {
                Map(fd => fd.GroupByPeriod).Name("Group By Period").Index(4);
            }
            // Both dates are formatted once here and written unchanged on every row.
            var requestStartDate = request.StartDate.EvaluateStringFormatted(dateFormat);
            var requestEndDate = request.EndDate.EvaluateStringFormatted(dateFormat);
            Map().Constant(requestStartDate).Name("Report Start Date").Index(5);
            Map().Constant(requestEndDate).Name("Report End Date").Index(6);
            // Consumption time is taken from the record's date-formatted string.
            Map(fd => fd.ConsumptionTimeInDateFormat).Name("Consumption Time").Index(7);
            Map(fd => fd.Vendor).Name("Vendor").Index(8); ;
        }
    }
}
