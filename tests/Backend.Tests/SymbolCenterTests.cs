using System;
using System.IO;
using SvcGuide;
using Xunit;

/// <summary>
/// Job 17: the guide's SymbolCenter loaded from the shipped SymbMapping.txt (006_SvcGuide/data, installed
/// into the brokerage's data folder as the README says).
/// </summary>
public class SymbolCenterTests
{
    [Fact]
    public void MapsNamesBothWaysWithMonthCodesAndFields()
    {
        SymbolCenter sc = new ConnectGuide(GuideData.Install(), "SymbolTest", "1.0.0.0").SymbolCenter;
        DataField f;
        string root;

        Assert.Equal("TXFL6", sc.McName2Mdc("TAIFEX", "TXFZ26", out f));         // TXF{mYY} -> TXF{mY}
        Assert.Equal(DataField.Tick, f);
        Assert.Equal("TXFA7", sc.McName2Mdc("TAIFEX", "TXFF27_B1", out f));      // suffix gives the field
        Assert.Equal(DataField.Buy1, f);
        Assert.Equal("TXF1", sc.McName2Mdc("TAIFEX", "TXF1", out f));            // continuous code
        Assert.Equal("TXFZ26", sc.MdcName2Mc("TAIFEX", "TXFL6"));
        Assert.Equal("TXFF27", sc.MdcName2Mc("TXFA7", "TAIFEX", out root));
        Assert.Equal("TXF", root);
        Assert.Equal("2330", sc.McName2Mdc("TWSE", "2330", out f));              // {*}: same on both sides
        Assert.Null(sc.McName2Mdc("TAIFEX", "MXFZ26", out f));                   // no mapping
        Assert.Null(sc.MdcName2Mc("TAIFEX", "TXFM6"));                           // no 13th month

        Assert.Equal("台積電(買1)", SymbolCenter.FieldCommodityName(DataField.Buy1, "台積電"));
        Assert.Equal("台積電", SymbolCenter.FieldCommodityName(DataField.Tick, "台積電"));
        Assert.Equal("TXFZ26_S5", SymbolCenter.FieldCommodityCode(DataField.Sell5, "TXFZ26"));
        string n = "2330_XX";
        Assert.False(SymbolCenter.McName2Field(ref n, out f));
        Assert.Equal("2330_XX", n);
    }
}

/// <summary>
/// The install step of the README: the shipped data files into APILib.GetAppDataPath of the brokerage.
/// </summary>
static class GuideData
{
    public const EnBrokerage Brok = EnBrokerage.EB_PRESIDENT;

    public static string Repo(string path)
    {
        for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "006_SvcGuide/data/SymbMapping.txt")))
                return Path.Combine(d.FullName, path);
        throw new DirectoryNotFoundException("006_SvcGuide/data");
    }

    static bool installed_;

    public static EnBrokerage Install()
    {
        lock (typeof(GuideData))
        {
            string dir = APILib.GetAppDataPath(Brok);
            Directory.CreateDirectory(dir);
            foreach (string f in installed_ ? new string[0] : Directory.GetFiles(Repo("006_SvcGuide/data")))
                File.Copy(f, dir + Path.GetFileName(f), true);
            installed_ = true;
        }
        return Brok;
    }
}
