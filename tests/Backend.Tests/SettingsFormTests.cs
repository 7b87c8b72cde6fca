using System.Windows.Forms;
using DataFeed;
using SvcGuide;
using Xunit;

/// <summary>Job 13: the properties dialog, run as TelveTo.ShowProperties runs it (under Xvfb).</summary>
[Collection("Forms")]
public class SettingsFormTests
{
    static Settings Run(ConnectionParams p, string arkIP, string button)
    {
        Settings dlg = new Settings(p, EnBrokerage.kwBrokerage);
        dlg.Shown += delegate
        {
            dlg.Controls.Find("arkIP_textBox", true)[0].Text = arkIP;
            ((Button)dlg.Controls.Find(button, true)[0]).PerformClick();
        };
        dlg.ShowDialog();
        return dlg;
    }

    [Fact]
    public void OkSavesTheEditedCopyCancelKeepsTheOld()
    {
        System.IO.Directory.CreateDirectory(APILib.GetAppDataPath(EnBrokerage.kwAddin));
        ConnectionParams p = ConnectionParams.LoadFromStorage(EnBrokerage.kwAddin);
        string old = p.ArkIP;

        Settings dlg = Run(p, "cancelled.localhost:21490", "cancel_button");
        Assert.Equal(DialogResult.Cancel, dlg.DialogResult);
        Assert.Same(p, dlg.Params);
        Assert.Equal(old, p.ArkIP);

        dlg = Run(p, "localhost:21491", "ok_button");
        Assert.Equal(DialogResult.OK, dlg.DialogResult);
        Assert.Equal("localhost:21491", dlg.Params.ArkIP);
        Assert.Equal(p.Refresh, dlg.Params.Refresh);
        Assert.Equal(old, p.ArkIP);
        ConnectionParams.SaveToStorage(dlg.Params, EnBrokerage.kwAddin);
        Assert.Equal("localhost:21491", ConnectionParams.LoadFromStorage(EnBrokerage.kwAddin).ArkIP);
        ConnectionParams.SaveToStorage(p, EnBrokerage.kwAddin);
    }
}
