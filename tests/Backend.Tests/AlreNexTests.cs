/*
 * Drives the tray program end to end. Run writes the brokerage account into the registry, points
 * MDC_DATA_FILE at a temporary copy of the announcement script and builds DesForm with the
 * updater's log hooked. It then runs a test body on the same thread and tears everything down
 * afterwards. Bodies pump the message loop with Pump until the announcement, warning and list
 * forms appear. They find those forms through Application.OpenForms, reach controls by name and
 * reach private fields or handlers by reflection. One test builds an AnnounceForm on its own to
 * check how pages are counted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using alreNex;
using DataFeed;
using MdcCSApi;
using Microsoft.Win32;
using SvcGuide;
using Xunit;

/// <summary>
/// The form tests share the X display, MDC_DATA_FILE and the brokerage's registry account: they run alone,
/// after the parallel ones.
/// </summary>
[CollectionDefinition("Forms", DisableParallelization = true)]
public class FormsCollection
{
}

/// <summary>
/// Jobs 1-6: the tray program as Program.Main joins it (DesForm, its UpdateCenter and guide), signed in
/// to the native stand-in on the data below. Under Xvfb; the forms are read through their controls.
/// </summary>
[Collection("Forms")]
public class AlreNexTests
{
    /// <summary>
    /// Used to reach DesForm's private fields "updater" and "nicon_" and MenuForm's private cell
    /// click handler.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    // The stand-in's format (stubs/mdcapi/sample.txt): login and common announcements at sign-in, then the
    // live ones, the first at once and the next a second later.
    const string Data = "DELAY|1000\n" +
        "AL|系統公告|歡迎使用。\\n服務時間 08:00-14:00|0\n" +
        "AL|版本更新通知|請立即更新。\\n更新程式: alreNexUpdate.exe|1\n" +
        "AC|休市公告|詳見 https://www.example.com/notice|0\n" +
        "AC|緊急公告|系統維護|1\n" +
        "LIVE\nAC|盤中公告|漲跌幅調整|0\nAC|收盤公告|明日照常|0\n";
    /// <summary>
    /// The main form of the current Run; TrayMenu, Item and MenuTitles read it, so they only work
    /// inside a body.
    /// </summary>
    DesForm form_;
    /// <summary>
    /// Lines reported by the updater's OnLog; every read and write takes a lock on the list because
    /// the handler runs wherever the updater raises it.
    /// </summary>
    readonly List<string> log_ = new List<string>();

    /// <summary>Starts the program, runs the body on this thread and closes what is left open.</summary>
    void Run(Action body)
    {
        // Both the registry path and the encryption key below are derived from the brokerage this
        // returns.
        EnBrokerage brok = GuideData.Install();
        // The tray program's brokerage signs in with the account the platform keeps in the registry.
        string key = ConnectionParams.Key(brok).Split(',')[0];
        // Opens HKCU\SOFTWARE writable and creates or opens the brokerage's subkey; finally
        // removes the two values but leaves the subkey.
        RegistryKey reg = Registry.CurrentUser.OpenSubKey("SOFTWARE", true).CreateSubKey(ConnectionParams.RegPath(brok));
        reg.SetValue("Account", APILib.Encrypt(Encoding.Default.GetBytes("TRAY"), key));
        reg.SetValue("Password", APILib.Encrypt(Encoding.Default.GetBytes("pw"), key));
        // A fresh temporary file per run, deleted in finally.
        string data = Path.GetTempFileName();
        File.WriteAllText(data, Data);
        Environment.SetEnvironmentVariable("MDC_DATA_FILE", data);
        // DesForm reads its tray icon from Application.StartupPath, which here is the test host's folder.
        string ico = Path.Combine(Application.StartupPath, "fenvivia1.ico");
        // Records whether this run copied the icon, so finally deletes only its own copy and
        // leaves a pre-existing icon in place.
        bool put = !File.Exists(ico);
        if (put)
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fenvivia1.ico"), ico);
        try
        {
            // The argument becomes the pipe name's suffix: the first test expects kwBrokerage +
            // "_AlreNexTests".
            form_ = new DesForm(new[] { "AlreNexTests" });
            // The handler is attached after the constructor returns, so any line logged during
            // construction is not collected.
            UpdateCenter updater = (UpdateCenter)typeof(DesForm).GetField("updater", Private).GetValue(form_);
            updater.OnLog += l => { lock (log_) log_.Add(l); };
            form_.Visible = true;       // as Application.Run: the first show only makes the handle
            // The body runs on the thread that owns the forms, so nothing on screen advances
            // unless it calls Pump.
            body();
        }
        finally
        {
            // Warnings still open are dismissed through their noUpdate_button before the generic
            // close below.
            foreach (ForceUpdateForm f in Forms<ForceUpdateForm>())
                Click(f, "noUpdate_button");
            // ToArray takes a snapshot, because closing a form removes it from
            // Application.OpenForms during the loop.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Namespace == "alreNex").ToArray())
                f.Close();
            form_.Close();
            File.Delete(data);
            reg.DeleteValue("Account");
            reg.DeleteValue("Password");
            if (put)
                File.Delete(ico);
        }
    }

    /// <summary>
    /// Calls DoEvents every 10 ms until done is true or ms (10 s by default) elapse, then asks done
    /// once more, so a condition met on the last pass still counts.
    /// </summary>
    static bool Pump(Func<bool> done, int ms = 10000)
    {
        for (DateTime end = DateTime.Now.AddMilliseconds(ms); !done() && DateTime.Now < end; Thread.Sleep(10))
            Application.DoEvents();
        return done();
    }

    static T[] Forms<T>() => Application.OpenForms.OfType<T>().ToArray();
    /// <summary>
    /// Find searches nested controls; indexing [0] throws when no control has the name, and the
    /// cast throws when its type differs.
    /// </summary>
    static T Ctl<T>(Form f, string name) where T : Control => (T)f.Controls.Find(name, true)[0];
    static void Click(Form f, string button) => Ctl<Button>(f, button).PerformClick();
    /// <summary>
    /// Announcement windows are matched by their full title, "title (page/total)"; null when none
    /// is open.
    /// </summary>
    static AnnounceForm Announce(string title) => Forms<AnnounceForm>().FirstOrDefault(f => f.Text == title);

    /// <summary>
    /// The tray menu is the ContextMenu of the private NotifyIcon field nicon_.
    /// </summary>
    Menu.MenuItemCollection TrayMenu() => ((NotifyIcon)typeof(DesForm).GetField("nicon_", Private).GetValue(form_)).ContextMenu.MenuItems;
    /// <summary>
    /// Items are matched by prefix because each text ends in "(S&amp;)"; First throws when none
    /// matches.
    /// </summary>
    MenuItem Item(string text) => TrayMenu().Cast<MenuItem>().First(m => m.Text.StartsWith(text));
    /// <summary>
    /// Opens the announcement list from the tray, reads column 0 of every MenuView row and closes
    /// the list again, so calling it inside a Pump loop leaves no windows behind; Last picks the
    /// newest list.
    /// </summary>
    string[] MenuTitles()
    {
        Item("查看公告").PerformClick();
        MenuForm menu = Forms<MenuForm>().Last();
        string[] titles = Ctl<DataGridView>(menu, "MenuView").Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value as string).ToArray();
        menu.Close();
        return titles;
    }

    /// <summary>
    /// Sign-in counts as done when the paged window and one forced update warning are open. In the
    /// script, the AL line ending in 1 is the version warning and the AC line ending in 1 is
    /// urgent. That leaves 系統公告 and 休市公告 as the two pages, hence "(1/2)".
    /// </summary>
    bool LoginShown() => Pump(() => Announce("系統公告 (1/2)") != null && Forms<ForceUpdateForm>().Length == 1);

    [Fact]
    public void StartStaysInTheTrayOpensThePipeAndSignsIn() => Run(() =>
    {
        // The form stays hidden after Visible = true; the program lives in the tray.
        Assert.False(form_.Visible);
        Assert.Equal(new[] { "檢查更新(S&)", "查看公告(S&)", "今日不再顯示公告(S&)", "結束(S&)" }, TrayMenu().Cast<MenuItem>().Select(m => m.Text));
        Assert.True(LoginShown());
        string pipe = EnBrokerage.kwBrokerage + "_AlreNexTests";
        // The pipe's opening is recorded in Announce(alreNex).log in today's data feed log folder.
        Assert.Contains("[Pipe] open " + pipe, File.ReadAllText(Path.Combine(FindDelay.SetDataFeedLogPath(), "Announce(alreNex).log")));
        // Connect throws TimeoutException after 5 s if no server listens on the pipe, failing the
        // test.
        using (NamedPipeClientStream c = new NamedPipeClientStream(".", pipe, PipeDirection.InOut))
            c.Connect(5000);
        lock (log_)
            Assert.Contains("[Connect] Logon OK Id:1[TW]", log_);
    });

    [Fact]
    public void AnnouncementsArePagedUrgentCannotBeHiddenVersionWarningCountsDown() => Run(() =>
    {
        Assert.True(LoginShown());
        AnnounceForm pages = Announce("系統公告 (1/2)");
        // The script's literal "\\n" arrives as a real newline in the announcement text.
        Assert.Equal("歡迎使用。\n服務時間 08:00-14:00", Ctl<LinkLabel>(pages, "annText").Text);
        // On the first page the up button is hidden; on the last page down is hidden and close
        // appears.
        Assert.False(Ctl<Button>(pages, "up_button").Visible);
        Click(pages, "down_button");
        Assert.Equal("休市公告 (2/2)", pages.Text);
        Assert.Equal("https://www.example.com/notice", Ctl<LinkLabel>(pages, "annText").Links[0].LinkData);
        Assert.False(Ctl<Button>(pages, "down_button").Visible);
        Assert.True(Ctl<Button>(pages, "close_button").Visible);
        Click(pages, "up_button");
        Assert.Equal("系統公告 (1/2)", pages.Text);

        // The urgent common announcement gets its own one-page window without the checkbox.
        Assert.False(Ctl<CheckBox>(Announce("緊急公告 (1/1)"), "todayNoShow_checkBox").Visible);
        ForceUpdateForm warn = Forms<ForceUpdateForm>()[0];
        Assert.True(Pump(() => warn.Text.StartsWith("版本更新通知 (") && warn.Text.EndsWith("秒後自動更新)")));
        // The countdown sets the title on the form's own thread.
        int setOn = 0;
        warn.TextChanged += delegate { setOn = Thread.CurrentThread.ManagedThreadId; };
        Assert.True(Pump(() => setOn != 0));
        Assert.Equal(Thread.CurrentThread.ManagedThreadId, setOn);
        // The two LIVE lines come after sign-in, the second 1000 ms later as DELAY sets; each
        // opens its own window.
        Assert.True(Pump(() => Announce("盤中公告 (1/1)") != null && Announce("收盤公告 (1/1)") != null));
    });

    [Fact]
    public void PagesAreTheItemsShownWhenCountIsTheTotal()
    {
        // Each list holds one plain item and one marked item (urgent or version warning); only the
        // plain ones become pages.
        AnnounceCommon[] commons = { new AnnounceCommon { Title = "休市公告", Text = "明日休市" }, new AnnounceCommon { Title = "緊急公告", Text = "系統維護", IsUrgent = true } };
        AnnounceLogin[] logins = { new AnnounceLogin { Title = "系統公告", Text = "歡迎" }, new AnnounceLogin { Title = "版本更新通知", Text = "請更新", IsWarningVersion = true } };
        using (AnnounceForm form = new AnnounceForm())
        {
            form.Show();
            // With only commons, the urgent one is left out, so the single page reads "(1/1)".
            form.SetAnnounce(new AnnounceCommonList { AnnounceCommons = commons.ToList() }, 2);
            Assert.Equal("休市公告 (1/1)", form.Text);
            // Login items come before commons: 系統公告 is page 1 and 休市公告 page 2 of 2.
            form.SetAnnounce(new AnnounceLoginList { AnnounceLogins = logins.ToList(), AnnounceCommons = commons.ToList() }, 4);
            Assert.Equal("系統公告 (1/2)", form.Text);
            Click(form, "down_button");
            Assert.Equal("休市公告 (2/2)", form.Text);
            Assert.False(Ctl<Button>(form, "down_button").Visible);
        }
    }

    [Fact]
    public void MenuListsTheTitlesAndOpensTheOneClicked() => Run(() =>
    {
        Assert.True(LoginShown());
        Item("查看公告").PerformClick();
        MenuForm menu = Forms<MenuForm>().Single();
        DataGridView view = Ctl<DataGridView>(menu, "MenuView");
        // The list shows the script's titles in order, login ones before common ones, ahead of any
        // live ones.
        Assert.Equal(new[] { "系統公告", "版本更新通知", "休市公告", "緊急公告" }, view.Rows.Cast<DataGridViewRow>().Take(4).Select(r => r.Cells[0].Value));
        MethodInfo click = typeof(MenuForm).GetMethod("MenuView_CellContentClick", Private);
        // The handler is invoked directly with column 0 and a row index; rows 0 and 2 open their
        // announcements alone, each as "(1/1)".
        click.Invoke(menu, new object[] { view, new DataGridViewCellEventArgs(0, 0) });
        click.Invoke(menu, new object[] { view, new DataGridViewCellEventArgs(0, 2) });
        Assert.NotNull(Announce("系統公告 (1/1)"));
        Assert.NotNull(Announce("休市公告 (1/1)"));
    });

    [Fact]
    public void HideTodayHidesLaterAnnouncementsAndTheMenuFollows() => Run(() =>
    {
        // Waits for the first live announcement so that only the later one arrives after hiding.
        Assert.True(LoginShown() && Pump(() => Announce("盤中公告 (1/1)") != null));
        AnnounceForm pages = Announce("系統公告 (1/2)");
        Ctl<CheckBox>(pages, "todayNoShow_checkBox").Checked = true;
        // Close only shows on the last page, so the window is paged down first.
        Click(pages, "down_button");
        Click(pages, "close_button");
        Assert.True(form_.item2.Checked);

        // The later live announcement still reaches the list even though no window opens for it.
        Assert.True(Pump(() => MenuTitles().Contains("收盤公告")));
        Assert.Null(Announce("收盤公告 (1/1)"));

        form_.item2.PerformClick();
        Assert.False(form_.item2.Checked);
    });

    [Fact]
    public void CheckUpdateHandsOverToTheUpdaterAndEnds() => Run(() =>
    {
        Assert.True(LoginShown());
        // The sign-in warning is dismissed first, so Single below sees only the one the tray item
        // opens.
        Click(Forms<ForceUpdateForm>()[0], "noUpdate_button");
        Assert.Empty(Forms<ForceUpdateForm>());

        Item("檢查更新").PerformClick();
        ForceUpdateForm warn = Forms<ForceUpdateForm>().Single();
        Assert.StartsWith("版本更新通知", warn.Text);
        // Updating now ends the program and logs the update program's path under
        // Application.StartupPath.
        Click(warn, "nowUpdate_button");
        Assert.True(form_.IsDisposed);
        lock (log_)
            Assert.Contains("[Update] " + Path.Combine(Application.StartupPath, "alreNexUpdate.exe"), log_);
    });

    [Fact]
    public void ExitEndsTheProgram() => Run(() =>
    {
        Assert.True(LoginShown());
        Item("結束").PerformClick();
        Assert.True(form_.IsDisposed);
        // After exit nothing listens on the pipe, so a 300 ms Connect times out.
        using (NamedPipeClientStream c = new NamedPipeClientStream(".", EnBrokerage.kwBrokerage + "_AlreNexTests", PipeDirection.InOut))
            Assert.Throws<TimeoutException>(() => c.Connect(300));
    });
}
