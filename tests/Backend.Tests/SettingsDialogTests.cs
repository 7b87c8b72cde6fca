/*
 * Opens the plug-in's properties dialog through ItsSupplier.ShowProperties and answers it from an
 * Application.Idle handler. It checks that Cancel leaves the stored ArkIP as it was, and that OK
 * saves the typed address while Refresh stays.
 */
using System;
using System.Windows.Forms;
using DataFeed;
using kwPresident64ProxyInterop;
using SvcGuide;
using Xunit;

/// <summary>Job 13: the properties dialog, opened by TelveTo.ShowProperties as the platform calls it (under Xvfb).</summary>
public partial class TelveToTests
{
    /// <summary>Opens the plug-in's properties, types the server address and presses the button.</summary>
    static void ShowProperties(string arkIP, string button)
    {
        // Declared first so the handler can remove itself once it has acted.
        EventHandler idle = null;
        idle = delegate
        {
            Settings dlg = null;
            foreach (Form f in Application.OpenForms)
                dlg = f as Settings ?? dlg;
            // Returns until a Settings form is on screen, then types and clicks once.
            if (dlg == null || !dlg.Visible)
                return;
            Application.Idle -= idle;
            dlg.Controls.Find("arkIP_textBox", true)[0].Text = arkIP;
            ((Button)dlg.Controls.Find(button, true)[0]).PerformClick();
        };
        Application.Idle += idle;
        ((ItsSupplier)Feed).ShowProperties(1);
    }

    [Fact]
    public void OkSavesTheEditedSettingsCancelKeepsThem()
    {
        System.IO.Directory.CreateDirectory(APILib.GetAppDataPath(EnBrokerage.kwAddin));
        ConnectionParams old = ConnectionParams.LoadFromStorage(EnBrokerage.kwAddin);

        ShowProperties("cancelled.localhost:21490", "cancel_button");
        Assert.Equal(old.ArkIP, ConnectionParams.LoadFromStorage(EnBrokerage.kwAddin).ArkIP);

        ShowProperties("localhost:21491", "ok_button");
        ConnectionParams saved = ConnectionParams.LoadFromStorage(EnBrokerage.kwAddin);
        Assert.Equal("localhost:21491", saved.ArkIP);
        Assert.Equal(old.Refresh, saved.Refresh);
        // Puts back the settings found before the test.
        ConnectionParams.SaveToStorage(old, EnBrokerage.kwAddin);
    }
}
