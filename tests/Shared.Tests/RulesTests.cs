/*
 * Unit tests for shared helpers that need no running service: distinguished-name parsing, LDAP
 * filters, ULM message XML, enum names other tools read as text, SlimDateTime, LdapDomain XML,
 * NamedLocker and the Tools conversions. Each test builds its own objects.
 */
using System;
using System.Linq;
using System.Xml;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using BravaTia.Shared.VO.LDAP;
using BravaTia.Shared.XML;
using SeltaNo.Shared;
using SeltaNo.Shared.Ldap;
using Xunit;

public class RulesTests
{
    [Fact]
    public void DistinguishedNamesSplitAtUnescapedCommas()
    {
        // An escaped comma inside a value is not a separator, so the parent drops the whole Smith,
        // Ann part; a single-part DN has an empty parent.
        Assert.Equal("ou=People,dc=example,dc=test", @"cn=Smith\, Ann,ou=People,dc=example,dc=test".GetParentDn());
        Assert.Equal(@"Smith\, Ann", DistinguishedName.ExtractName(@"LDAP://host/cn=Smith\, Ann,ou=People,dc=test"));
        Assert.Equal(new[] { "ou=People,dc=test", "dc=test" }, "LDAP://host/cn=a,ou=People,dc=test".GetParentsDn());
        Assert.Equal("", "dc=test".GetParentDn());
        Assert.Equal("cn=a,dc=test", DistinguishedName.ExtractDnFromUri("ldap://host:389/cn=a,dc=test/"));
    }

    [Fact]
    public void LdapFiltersEscapeValues()
    {
        // Each special value character becomes a backslash and two lowercase hex digits, such as *
        // as \2a and ( as \28; classes and names form OR groups joined by AND, and with no names
        // only the class group remains.
        Assert.Equal(@"(&(|(objectClass=user)(objectClass=person))(|(uid=a\2a\28b\29)(uid=c\5c\2fd)))",
            LdapFilters.MakeFilter(new[] { "a*(b)", @"c\/d" }, new[] { "user", "person" }, "uid"));
        Assert.Equal("(|(objectClass=computer))", LdapFilters.MakeFilter(new string[0], new[] { "computer" }, "name"));
        Assert.Equal(@"(|(objectSid=\01\ab))", LdapFilters.MakeBinaryFilter(new[] { new byte[] { 1, 0xab } }, "objectSid"));
    }

    [Fact]
    public void UlmMessagesRoundTrip()
    {
        var context = XmlUlmContext.Create();
        context.Ulm.AddMessage(MessageTypes.GetLdapPreview).AddParam("domain", 7);
        var parsed = XmlUlmContext.Create(context.AsString());

        var message = parsed.Ulm.Messages.Single();
        // A message added as GetLdapPreview reads back as LdapPreviewRequest because the two names
        // share one value.
        Assert.Equal(MessageTypes.LdapPreviewRequest, message.Type);
        Assert.Equal(7, parsed.Ulm.GetMessage(MessageTypes.GetLdapPreview).GetParam("domain", int.Parse));
        Assert.Null(parsed.Ulm.GetMessage(MessageTypes.Error));
        Assert.Throws<ArgumentException>(() => XmlUlmContext.Create("<SeltaNo/>"));
        Assert.Null(XmlUlmContext.CreateOrNull("not xml"));
    }

    // 026 and 037 name one message differently; both parse the name into the one enum.
    [Fact]
    public void ConfigToolNamesReachTheServerAndKeepTheirText()
    {
        // Parsing ignores case, so a name sent by either tool lands on the same value as the
        // server's own member.
        MessageTypes Parse(string name) => (MessageTypes)Enum.Parse(typeof(MessageTypes), name, true);
        Assert.Equal(MessageTypes.GET_BASIC_CONFIG_REQUEST, Parse(MessageTypes.GetConfigEx.ToString()));
        Assert.Equal(MessageTypes.UPDATE_BRAVATIA_CONFIG_REQUEST, Parse("SaveConfig"));
        Assert.Equal(MessageTypes.USER_AUTHENTICATE_REQUEST, Parse("UserLogin"));
        Assert.Equal(MessageTypes.GET_LOGIN_FORM_SETTINGS_REQUEST, Parse("LoginSettings"));
        Assert.Equal(MessageTypes.ErrorResponse, Parse("ErrorMessage"));
        // 026 imports only a file whose message reads "ConfigList"; log4net and 037 compare "ALL" as text.
        Assert.Equal("ConfigList", MessageTypes.GetConfigMessages.ToString());
        Assert.Equal("Error", MessageTypes.ErrorMessage.ToString());
        Assert.Equal("Success", MessageTypes.SuccessMessage.ToString());
        Assert.Equal("ALL", LoggingLevel.All.ToString());
        Assert.Equal("ERROR", LoggingLevel.Error.ToString());
        Assert.Equal("ActiveDirectory", LDAPServers.AD.ToString());
        Assert.Equal(28, (int)MessageErrorCodes.LicenseExpired);
        Assert.Equal(49, (int)MessageErrorCodes.ERR_UI_NOT_LICENSED);
    }

    [Fact]
    public void SlimDateTimeReadsShortFormat()
    {
        // The short format is six comma-separated numbers, year to second; 9999,1,1,0,0,0 prints
        // as Permanent and only three numbers leave the value uninitialized.
        var date = new SlimDateTime("2024,2,29,13,5,9");
        Assert.Equal(new DateTime(2024, 2, 29, 13, 5, 9), date.DateTime);
        Assert.Equal("2024,2,29,13,5,9", date.ToShortFormat());
        Assert.Equal("2024-02-29 13:05:09Z", date.StringFormatted);
        Assert.Equal("Permanent", new SlimDateTime("9999,1,1,0,0,0").StringFormatted);
        Assert.False(new SlimDateTime("2024,2,29").IsInitialized);
    }

    [Fact]
    public void LdapDomainXmlCarriesTheEncryptedPassword()
    {
        var domain = new LdapDomain { Id = 3, DomainName = "127.0.0.1:3890", User = "cn=admin", Password = " s3cret ", ServerType = LDAPServers.MicrosoftAD };
        domain.SyncDefinitions.Add(new LdapSyncDefinition { Name = "people" });

        var xml = domain.GetXmlElement(new XmlDocument(), addallSync: false);

        Assert.Equal("ActiveDirectory", xml.GetAttribute("ldap_server"));
        // The attribute holds the cTripleDES ciphertext, and decrypting gives s3cret without its
        // surrounding spaces; with addallSync false no sync definitions are written, while the
        // default adds one child each.
        Assert.NotEqual("s3cret", xml.GetAttribute("password"));
        Assert.Equal("s3cret", cTripleDES.Decrypt(xml.GetAttribute("password")));
        Assert.False(xml.HasChildNodes);
        Assert.Single(domain.GetXmlElement(new XmlDocument()).ChildNodes);
    }

    [Fact]
    public void NamedLockerSharesLocksByName()
    {
        var locker = new NamedLocker(caseSensitive: false);
        // With caseSensitive false, names differing only in case share one lock; after
        // LockRunAndFreeLock the name yields a new lock object, while RunWithLock passes back the
        // delegate's result.
        Assert.Same(locker.GetLock("Lic"), locker.GetLock("LIC"));
        Assert.NotSame(new NamedLocker().GetLock("a"), new NamedLocker().GetLock("a"));

        var held = locker.GetLock("job");
        Assert.Equal(5, locker.RunWithLock("job", () => 5));
        locker.LockRunAndFreeLock("job", () => { });
        Assert.NotSame(held, locker.GetLock("job"));
    }

    [Fact]
    public void ToolsConvertDatesAndText()
    {
        var utc = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        var seconds = Tools.Date2Num(utc, true, TimeUnit.Seconds);
        // 1714557600 is the seconds from 1970-01-01 UTC to 2024-05-01 10:00 UTC; the same date in
        // Minutes gives -1.
        Assert.Equal(1714557600, seconds);
        Assert.Equal(utc, Tools.NumberToUtcDate(seconds, TimeUnit.Second));
        Assert.Equal(-1, Tools.Date2Num(utc, true, TimeUnit.Minutes));
        // 2024-05-05 is a Sunday and maps to Monday 2024-04-29 at midnight, so weeks start on
        // Monday.
        Assert.Equal(new DateTime(2024, 4, 29), Tools.FirstDayOfWeek(new DateTime(2024, 5, 5, 8, 0, 0)));
        Assert.Equal(-1, Tools.ConvertToInt("12a"));
        Assert.Equal(TimeSpan.FromMinutes(90), Tools.ConvertToTimespan("01:30"));
        Assert.False(Tools.ConvertToBool("yes"));
    }
}
