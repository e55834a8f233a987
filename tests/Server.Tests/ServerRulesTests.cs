using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BravaTia.Server;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using Xunit;

namespace Server.Tests
{
    // The UI protocol's pure rules: request parsing (XmlAnalyzer), replies (XMLBuilder) and the
    // server's conversions. Nothing here needs a database or a licence.
    public class UiRequestTests
    {
        [Fact]
        public void ServerListRequest_TypeIgnoresCase_FlagsComeFromParams()
        {
            var analyzer = new XmlAnalyzer("<ULM><MESSAGE type=\"get_server_list\"/><PARAMETERS>" +
                "<PARAM name=\"broker_sampling_only\">true</PARAM><PARAM name=\"support_denials_only\">maybe</PARAM></PARAMETERS></ULM>", "none", null);

            Assert.Equal(MessageTypes.GET_SERVER_LIST, analyzer.TypeOfMessage);
            var request = analyzer.GetServersListRequest();
            Assert.True(request.BrokerSamplingOnly);
            Assert.False(request.SupportDenialsOnly);
            Assert.Same(AuthenticationDto.NullObject, analyzer.Authentication);
        }

        [Fact]
        public void MalformedBody_HasNoDocumentAndNoType()
        {
            var analyzer = new XmlAnalyzer("<ULM><MESSAGE type=", "none", null);
            Assert.Null(analyzer.XmlDoc);
            Assert.Equal(MessageTypes.MSG_NULL, analyzer.TypeOfMessage);
        }

        [Fact]
        public void Paging_IsParsedAndEchoedInTheReply()
        {
            var analyzer = new XmlAnalyzer("<ULM><MESSAGE type=\"GET_SERVER_LIST\" timezone=\"UTC\"/>" +
                "<PAGING start_record=\"10\" end_record=\"50\" page_size=\"20\" sort=\"name|vendor\" dir=\"desc\" search=\" lm \"/></ULM>", "none", null);
            PagingData paging = analyzer.Paging;
            Assert.Equal(10, paging.StartRecord);
            Assert.Equal(20, paging.NumOfRecord);
            Assert.Equal(new[] { "name", "vendor" }, paging.Sort);
            Assert.Equal("lm", paging.Search);

            var reply = new XmlDocument();
            reply.LoadXml(XMLBuilder.BuildLicenseServerInfo2Message(null, 5, false, paging).AsString());
            Assert.Equal("5", reply.SelectSingleNode("/ULM/MESSAGE/TOTAL").InnerText);
            var echoed = (XmlElement)reply.SelectSingleNode("/ULM/MESSAGE/PAGING");
            Assert.Equal("10", echoed.GetAttribute("start_record"));
            Assert.Equal("20", echoed.GetAttribute("page_size"));
            Assert.Equal("name|vendor", echoed.GetAttribute("sort"));
        }

        [Fact]
        public void DefaultTimeZoneReply_ReadsBackAsTheUpdateRequestDoes()
        {
            string reply = XMLBuilder.BuildDefaultTimeZoneSettingMessage(new DefaultTimeZoneSettings { UseDefaultTimeZoneSetting = true, DefaultTimeZoneSetting = "Europe/Berlin" });

            var analyzer = new XmlAnalyzer(reply, "none", null);
            Assert.Equal(MessageTypes.DefaultTimeZoneSetting, analyzer.TypeOfMessage);
            DefaultTimeZoneSettings parsed = analyzer.GetDefaultTimeZoneSetting();
            Assert.True(parsed.UseDefaultTimeZoneSetting);
            Assert.Equal("Europe/Berlin", parsed.DefaultTimeZoneSetting);
        }

        [Fact]
        public void ErrorReply_CarriesTheText_AndItsTypeCanBeReplaced()
        {
            string error = XMLBuilder.BuildErrorMessage("Server Error");
            var doc = new XmlDocument();
            doc.LoadXml(error);
            Assert.Equal(MessageTypes.ErrorMessage.ToString(), doc.SelectSingleNode("/ULM/MESSAGE/@type").Value);
            Assert.Equal("Server Error", doc.SelectSingleNode("/ULM/MESSAGE").InnerText);

            doc.LoadXml(XMLBuilder.ReplaceMessageType(error, MessageTypes.ArcGisProductUsage));
            Assert.Equal(MessageTypes.ArcGisProductUsage.ToString(), doc.SelectSingleNode("/ULM/MESSAGE/@type").Value);
        }
    }

    public class ServerConversionTests
    {
        [Fact]
        public void TextConversions_FallBackInsteadOfThrowing()
        {
            Assert.Equal(42, ServerTools.ConvertToInt("42"));
            Assert.Equal(-1, ServerTools.ConvertToInt("4x"));
            Assert.True(ServerTools.ConvertToBool("True"));
            Assert.False(ServerTools.ConvertToBool("yes"));
            Assert.Equal(new TimeSpan(3, 30, 0), ServerTools.ConvertToTimespan("03:30"));
            Assert.Equal(TimeSpan.Zero, ServerTools.ConvertToTimespan("later"));
        }

        [Fact]
        public void WorkDay_IsJudgedInTheGivenTimeZone()
        {
            var workdays = new List<JALDERENWeekDay>
            {
                new JALDERENWeekDay { DayName = "Monday", FromHour = "08:00", ToHour = "17:00", IsWorkDay = '1' },
                new JALDERENWeekDay { DayName = "Sunday", FromHour = "08:00", ToHour = "17:00", IsWorkDay = '0' }
            };
            var tokyo = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo");
            // Sunday 2024-06-02 20:00 UTC is already Monday 05:00 in Tokyo.
            var sundayEveningUtc = new DateTime(2024, 6, 2, 20, 0, 0, DateTimeKind.Utc);

            Assert.True(ServerTools.IsInWorkDay(sundayEveningUtc, tokyo, workdays));
            Assert.False(ServerTools.IsInWorkDay(sundayEveningUtc, TimeZoneInfo.Utc, workdays));
        }

        [Fact]
        public void Numbers_UseTheClientSeparators()
        {
            var header = new RequestHeader { DecimalSeparator = ",", ThousandsSeparator = "." };
            Assert.Equal("1.234,57", BaseBuilder.ConvertDouble(1234.567, header));
            Assert.Equal("2", BaseBuilder.ConvertDouble(2, new RequestHeader()));
        }

        [Fact]
        public void ListComparison_SplitsStoredAndReportedItems()
        {
            var result = new ListCompareHelper().CompareLists(new[] { "a", "B" }, new[] { "b", "c" }, StringComparer.OrdinalIgnoreCase);
            Assert.Equal(new[] { "a" }, result.Obsolete);
            Assert.Equal(new[] { "c" }, result.New);
            Assert.Equal(Tuple.Create("B", "b"), result.Exist.Single());
        }
    }
}
