/*
 * Exercises ConnectionParams saving and loading. The constructor moves any settings files of two
 * brokerages aside, so each test begins as a first start. Stored decrypts a brokerage's settings
 * file with its key so it can be compared with ToString. Dispose removes what the test wrote and
 * puts the saved files back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using SvcGuide;
using Xunit;

/// <summary>
/// Job 16: ConnectionParams in the encrypted kwayv2.cfg under APILib.GetAppDataPath (/usr/share under Mono).
/// The folders are made as an install makes them; the settings files (*.cfg, reset.txt) found there are put back afterwards.
/// </summary>
public class SettingsStorageTests : IDisposable
{
    const EnBrokerage Brok = EnBrokerage.EB_FENVIVIA, Other = EnBrokerage.EB_CAPITAL;
    readonly Dictionary<string, byte[]> saved = new Dictionary<string, byte[]>();

    public SettingsStorageTests()
    {
        foreach (EnBrokerage b in new[] { Brok, Other })
        {
            Directory.CreateDirectory(APILib.GetAppDataPath(b));
            foreach (string f in Files(b))
            {
                // Kept by full path and deleted, so LoadFromStorage finds no settings file.
                saved[f] = File.ReadAllBytes(f);
                File.Delete(f);
            }
        }
    }

    public void Dispose()
    {
        foreach (EnBrokerage b in new[] { Brok, Other })
            foreach (string f in Files(b))
                File.Delete(f);
        // Written after the test's own files are deleted, so a name present both times ends with
        // its old content.
        foreach (var f in saved)
            File.WriteAllBytes(f.Key, f.Value);
    }

    static IEnumerable<string> Files(EnBrokerage b)
    {
        string dir = APILib.GetAppDataPath(b);
        return Directory.GetFiles(dir, "*.cfg").Concat(Directory.GetFiles(dir, "reset.txt"));
    }

    static string Stored(EnBrokerage b)
    {
        byte[] raw = File.ReadAllBytes(ConnectionParams.SettingsFileName(b));
        return Encoding.ASCII.GetString(APILib.Decrypt(raw, ConnectionParams.Key(b)));
    }

    [Fact]
    public void SaveThenLoadRoundTripsThroughEncryptedFile()
    {
        var p = new ConnectionParams { Account = "ACC1", Pws = "pw1", Refresh = 70, IsTWMinute = false, ArkIP = "ark.localhost:21490",
            INTERConnect = true, SerID_Inter = "MKF", ArkAddress_Inter = "inter.localhost:21490", TWAfterConnect = true, blFilterRTdata = false };
        ConnectionParams.SaveToStorage(p, Brok);

        // The password must not appear as plain text in the file.
        Assert.DoesNotContain("pw1", Encoding.ASCII.GetString(File.ReadAllBytes(ConnectionParams.SettingsFileName(Brok))));
        Assert.Equal(p.ToString(), Stored(Brok));
        Assert.Equal(p.ToString(), ConnectionParams.LoadFromStorage(Brok).ToString());
        // Refresh is also written to the registry as the string value RefreshPeriod.
        Assert.True(APILib.LoadFromRegString(ConnectionParams.RegPath(Brok), "RefreshPeriod", out string refresh));
        Assert.Equal("70", refresh);
    }

    [Fact]
    public void AccountAndPasswordWithEqualsSignAndCommaRoundTrip()
    {
        // An '=' or ',' inside the account or password survives saving and loading.
        ConnectionParams.SaveToStorage(new ConnectionParams { Account = "A=1,B", Pws = "p=w,d" }, Brok);

        ConnectionParams q = ConnectionParams.LoadFromStorage(Brok);
        Assert.Equal("A=1,B", q.Account);
        Assert.Equal("p=w,d", q.Pws);
    }

    [Fact]
    public void FirstStartWritesPresets()
    {
        // With no settings file the presets are loaded (refresh 50, two server addresses joined by
        // ';') and written to the file at once.
        ConnectionParams p = ConnectionParams.LoadFromStorage(Brok);

        Assert.Equal(50, p.Refresh);
        Assert.Equal("QUOTE_DS_KW", p.SerID);
        Assert.Equal("svc-a12.example:21490;svc-a22.example:21490", p.ArkIP);
        Assert.Equal(p.ToString(), Stored(Brok));
    }

    [Fact]
    public void ResetFileRestoresPresetsOnce()
    {
        var p = new ConnectionParams { Account = "ACC1", Refresh = 70, ArkIP = "ark.localhost:21490" };
        ConnectionParams.SaveToStorage(p, Brok);
        string reset = APILib.GetAppDataPath(Brok) + @"\reset.txt";
        File.WriteAllText(reset, "");

        ConnectionParams q = ConnectionParams.LoadFromStorage(Brok);
        Assert.Equal(50, q.Refresh);
        Assert.Equal("svc-a12.example:21490;svc-a22.example:21490", q.ArkIP);
        // The reset brings back the preset Refresh and ArkIP but keeps the account. The result is
        // saved and reset.txt is deleted, so the next load does not reset again.
        Assert.Equal("ACC1", q.Account);
        Assert.Equal(q.ToString(), Stored(Brok));
        Assert.False(File.Exists(reset));
    }

    [Fact]
    public void LegacyXmlSettingsFileIsRead()
    {
        var p = new ConnectionParams { Account = "OLD", Refresh = 33 };
        var ms = new MemoryStream();
        APILib.Serialize(p, ms);
        // The older format: the XML serialization, encrypted with the same key, under
        // SettingsOldFileName. It is read when no current settings file exists.
        File.WriteAllBytes(ConnectionParams.SettingsOldFileName(Brok), APILib.Encrypt(ms.ToArray(), ConnectionParams.Key(Brok)));

        ConnectionParams q = ConnectionParams.LoadFromStorage(Brok);
        Assert.Equal("OLD", q.Account);
        Assert.Equal(33, q.Refresh);
    }

    [Fact]
    public void OtherBrokerageTakesAccountFromRegistryAndOwnInterAddress()
    {
        RegistryKey reg = Registry.CurrentUser.OpenSubKey("SOFTWARE", true).CreateSubKey(ConnectionParams.RegPath(Other));
        string key = ConnectionParams.Key(Other);
        object oldAcc = reg.GetValue("Account"), oldPws = reg.GetValue("Password");
        // Stored as encrypted byte arrays of the Encoding.Default bytes, as Create in TelveToTests
        // does for the host login.
        reg.SetValue("Account", APILib.Encrypt(Encoding.Default.GetBytes("REGACC"), key));
        reg.SetValue("Password", APILib.Encrypt(Encoding.Default.GetBytes("regpw"), key));
        try
        {
            var p = new ConnectionParams { Account = "FILEACC", Pws = "filepw" };
            // The preset for Other turns on INTERConnect with its own inter address, which is then
            // replaced to show that the saved value is kept.
            p.Preset(Other);
            Assert.True(p.INTERConnect);
            Assert.Equal("srvark01.broker-c.example:21490", p.ArkAddress_Inter);
            p.ArkAddress_Inter = "inter.localhost:21490";
            ConnectionParams.SaveToStorage(p, Other);

            ConnectionParams q = ConnectionParams.LoadFromStorage(Other);
            // Account and password come from the registry, not the FILEACC and filepw that were
            // saved.
            Assert.Equal("REGACC", q.Account);
            Assert.Equal("regpw", q.Pws);
            Assert.Equal("inter.localhost:21490", q.ArkAddress_Inter);
        }
        finally
        {
            // Values that did not exist before are deleted rather than left behind.
            if (oldAcc == null) reg.DeleteValue("Account"); else reg.SetValue("Account", oldAcc);
            if (oldPws == null) reg.DeleteValue("Password"); else reg.SetValue("Password", oldPws);
        }
    }
}
