/*
 * Exercises the data-feed helper library with xUnit: brokerage ID and folder mappings, key-based
 * encryption, hex digests and code page 950 text, XML loading, per-user registry strings, XOR
 * coding, date and time packing, and text parsing. Each test stands alone. The registry test
 * creates a uniquely named key and deletes it in a finally block. The ParseUtils tests reach that
 * internal type by reflection through the Parse helper.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DataFeed;
using Microsoft.Win32;
using SvcGuide;
using TSSupport.DataFeeds;
using Xunit;

/// <summary>Job 20: APILib, EncryptUtil, DateTimeKit, ParseUtils.</summary>
public class UtilitiesTests
{
    [Theory]
    [InlineData(EnBrokerage.EB_FENVIVIA, "QUOTE_DS_KW", "QUOTE_FF_KW", "MultiCharts64")]
    [InlineData(EnBrokerage.EB_CONCORD, "MO", "MOF", "Concord MultiCharts64")]
    [InlineData(EnBrokerage.EB_OBBERA, "MY", "MYF", "Obbera MultiCharts64")]
    [InlineData(EnBrokerage.EB_CAPITAL, "MK", "MKF", "Capital MultiCharts64")]
    [InlineData(EnBrokerage.EB_TALLALIO, "MH", "MHF", "TallaLio MultiCharts64")]
    [InlineData(EnBrokerage.kwAddin, "MP", "MPF", "President MultiCharts64")]
    [InlineData(EnBrokerage.EB_EVTAVIK, "MG", "MGF", "EVTAVIK MultiCharts64")]
    [InlineData(EnBrokerage.EB_JALVIRIO, "ML", "MLF", "Jalvirio MultiCharts64")]
    public void BrokerageIdsAndFoldersMapBothWays(EnBrokerage brok, string serId, string interSerId, string folder)
    {
        // Each row checks both directions, so each brokerage and its ID must convert back to each
        // other.
        Assert.Equal(serId, APILib.ToSerID(brok));
        Assert.Equal(brok, APILib.ToBrokerage(serId));
        Assert.Equal(interSerId, APILib.ToInterSerID(brok));
        Assert.Equal(brok, APILib.ToInterBrokerage(interSerId));
        // The expected path joins the common application data folder with backslash separators and
        // ends in a trailing backslash.
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\TS Support\" + folder + @"\",
            APILib.GetAppDataPath(brok));
    }

    [Fact]
    public void EncryptDecryptRoundTripAndWrongKeyFails()
    {
        byte[] plain = Encoding.ASCII.GetBytes("Account=A1,Refresh=50");
        byte[] enc = APILib.Encrypt(plain, "k1");
        // The 21-byte plaintext must come back as exactly 32 bytes, so the output length is not
        // the input length.
        Assert.Equal(32, enc.Length);
        Assert.Equal(plain, APILib.Decrypt(enc, "k1"));
        // A wrong key must raise an exception, not return altered bytes.
        Assert.ThrowsAny<CryptographicException>(() => APILib.Decrypt(enc, "k2"));
    }

    [Fact]
    public void Md5AndCodePage950()
    {
        // The same text hashed as UTF-8 and as Big5 bytes gives different digests, because the
        // input bytes differ.
        Assert.Equal("A7BAC2239FCDCB3A067903D8077C4A07", APILib.EncryptUTF8("中文"));
        Assert.Equal("CF44CAE32B117AD696E85EB4AEC6B43A", APILib.EncryptBIG5("中文"));
        // In code page 950, each of the two characters takes two bytes.
        Assert.Equal(new byte[] { 0xA4, 0xA4, 0xA4, 0xE5 }, EncryptUtil.StringToBytes("中文"));
        Assert.Equal("中文", EncryptUtil.BytesToString(new byte[] { 0xA4, 0xA4, 0xA4, 0xE5 }));
    }

    [Fact]
    public void XmlDeSerializeRefusesDtd()
    {
        string xml = "<?xml version=\"1.0\"?><!DOCTYPE ConnectionParams [<!ENTITY e \"X\">]><ConnectionParams><Account>&e;</Account></ConnectionParams>";
        // The inline DTD declares an entity; the exception must wrap the reader's XmlException.
        var ex = Assert.Throws<InvalidOperationException>(() => APILib.DeSerialize<ConnectionParams>(new MemoryStream(Encoding.UTF8.GetBytes(xml))));
        Assert.IsAssignableFrom<System.Xml.XmlException>(ex.InnerException);
    }

    [Fact]
    public void RegistryStringRoundTripAndMisses()
    {
        // The GUID keeps test runs from sharing a key, and the cleanup trims the trailing
        // backslash before deleting.
        string path = @"TS Support\Backend.Tests " + Guid.NewGuid().ToString("N") + @"\";
        Assert.True(APILib.SaveToRegString(path, "RefreshPeriod", "70"));
        try
        {
            Assert.True(APILib.LoadFromRegString(path, "RefreshPeriod", out string v));
            Assert.Equal("70", v);
            Assert.False(APILib.LoadFromRegString(path, "Missing", out v));
            // A missing subkey also returns false and leaves the out value empty.
            Assert.False(APILib.LoadFromRegString(path + @"none\", "RefreshPeriod", out v));
            Assert.Equal("", v);
        }
        finally
        {
            // Deletes under HKCU\SOFTWARE, where the saved key is expected to be.
            Registry.CurrentUser.OpenSubKey("SOFTWARE", true).DeleteSubKeyTree(path.TrimEnd('\\'));
        }
    }

    [Fact]
    public void XorRepeatsKeyAndUndoesItself()
    {
        byte[] key = { 1, 2 }, text = { 0x61, 0x62, 0x63 };
        byte[] enc = EncryptUtil.XorEncrypt(key, text);
        // The key repeats: 0x61^1=0x60, 0x62^2=0x60, 0x63^1=0x62.
        Assert.Equal(new byte[] { 0x60, 0x60, 0x62 }, enc);
        Assert.Equal(text, EncryptUtil.XorDecrypt(key, enc));
        // Here the text comes before the key, the reverse of XorEncrypt's argument order.
        Assert.True(EncryptUtil.XorToBase64String(text, key, out string b64));
        Assert.Equal("YGBi", b64);
    }

    [Fact]
    public void DateTimeKitConversions()
    {
        var dt = new DateTime(2024, 1, 2, 13, 45, 30, 123); // a Tuesday
        DateTimeKit.DT2JD(dt, out int jd, out int jt);
        Assert.Equal(45293, jd);
        // The time part is seconds of the day: 13*3600+45*60+30=49530, so the milliseconds are
        // lost on the way back.
        Assert.Equal(49530, jt);
        Assert.Equal(new DateTime(2024, 1, 2, 13, 45, 30), DateTimeKit.JD2DT(jd, jt));
        Assert.Equal(20240102, DateTimeKit.ToYYYYMMDD(dt));
        Assert.Equal(134530123, DateTimeKit.ToHHMMSSfff(dt));
        Assert.Equal("2024/01/02 13:45:30.123", DateTimeKit.toYMDHmSs(dt));
        // Tuesday counts two whole days, so the week starts on Sunday at minute 0:
        // 2880+780+45=3705.
        Assert.Equal(2 * 1440 + 13 * 60 + 45, DateTimeKit.ToWeekMinute(dt));
        // Minute 1500 of the week holding this Tuesday is Monday 01:00 (1440+60).
        Assert.Equal(new DateTime(2024, 1, 1, 1, 0, 0), DateTimeKit.AdjustWeekMinute(dt, 1500));
    }

    /// <summary>ParseUtils is internal: called by reflection.</summary>
    static object Parse(string name, params object[] args)
    {
        Type t = typeof(EncryptUtil).Assembly.GetType("DataFeed.ParseUtils");
        // The overload is picked by the exact runtime types of the arguments, so an int and a
        // double select different methods.
        return t.GetMethod(name, args.Select(a => a.GetType()).ToArray()).Invoke(null, args);
    }

    [Fact]
    public void ParseUtilsTextToValues()
    {
        Assert.Equal(new DateTime(2024, 1, 2, 13, 45, 30), Parse("Todatetime", "20240102134530"));
        // Text that is not a number gives 0 instead of throwing.
        Assert.Equal(0, Parse("Toint", "12x"));
        // 12.1 with step 0.5 becomes 12.5 and -12.1 becomes -12.5; passing false returns the value
        // unchanged.
        Assert.Equal(12.5, Parse("ExtractPrice", "12.1", 0.5, 1));
        Assert.Equal(-12.5, Parse("ExtractPrice", "-12.1", 0.5, 1));
        Assert.Equal(12.1, Parse("ExtractPrice", "12.1", 0.5, 1, false));
        // H and Z are the futures month letters for March and December.
        Assert.Equal("H24", Parse("yymm2xyy", "2403"));
        Assert.Equal("2412", Parse("xyy2yymm", "Z24"));
    }

    [Theory]
    [InlineData(1, PriceScaleCodes.BASECODE_E)]
    [InlineData(100, PriceScaleCodes.BASECODE_M)]
    [InlineData(3, PriceScaleCodes.BASECODE_E)]
    public void DenominatorToPriceScaleCode(int denominator, PriceScaleCodes code)
    {
        Assert.Equal(code, Parse("DenominatorToPriceScaleCode", denominator));
    }
}
