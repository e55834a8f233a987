/*
 * Declares CsvExporter, a class with no members of its own, in the CSV export namespace next to
 * the mapping and converter types.
 */
using CsvHelper;
using CsvHelper.Configuration;
using BravaTia.Server.Logic.Export.Csv.Mapping;
using BravaTia.Server.Logic.Export.VO;
using BravaTia.Server.Services.DataContracts.NNU;
using BravaTia.Server.Services.DataContracts.TokenFlex;
using BravaTia.Server.VO;
using BravaTia.Server.VO.TokenFlex;
using BravaTia.Shared.Public.Enums;
using BravaTia.Server.Logic.Export.Csv;
using BravaTia.Server.DAL.Domain.TokenFlex;

namespace BravaTia.Server.Logic.Export.Csv
{
    public class CsvExporter
    {
    }
}
