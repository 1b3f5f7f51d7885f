/*
 * The browser window and the ITabHost of every tab: a toolbar, a tab strip with a button per tab,
 * the content panel that holds every tab's View (only the current one visible) and a status line.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace LiteBrowser;

public sealed class MainForm : Form, ITabHost
{
    /// <summary>
    /// Tabs lists the open tabs in the same order as their strip buttons, and CloseTab uses that
    /// order to pick a neighbour. Current is null until the first tab is selected, and briefly
    /// while CloseTab hands over to another tab.
    /// </summary>
    internal readonly List<BrowserTab> Tabs = [];
    internal BrowserTab? Current;
    /// <summary>
    /// Each open tab's strip button. OpenTabAsync adds it before the tab initializes and CloseTab
    /// removes it, so TabChanged ignores a tab it no longer finds here.
    /// </summary>
    private readonly Dictionary<BrowserTab, Button> _tabButtons = [];

    private readonly ToolStrip _toolbar = new() { GripStyle = ToolStripGripStyle.Hidden };
    private readonly ToolStripButton _back = new("◀"), _forward = new("▶"), _reload = new("⟳"), _home = new("⌂"), _newTab = new("+");
    internal readonly ToolStripTextBox Address = new AddressBox();
    internal readonly ToolStripMenuItem BlockAds = new("Block ads") { CheckOnClick = true },
        BlockImages = new("Block images") { CheckOnClick = true },
        BlockMedia = new("Block media") { CheckOnClick = true },
        BlockYouTube = new("Block YouTube ads") { CheckOnClick = true },
        SavePasswords = new("Save passwords") { CheckOnClick = true, Checked = BrowserTab.SavePasswords },
        SleepOtherTabs = new("Sleep other tabs");
    private readonly FlowLayoutPanel _strip = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(2) };
    private readonly Button _plus = new() { Text = "+", Width = 28, Height = 28 };
    private readonly Panel _content = new() { Dock = DockStyle.Fill, BackColor = Theme.Field };
    private readonly StatusStrip _statusStrip = new();
    internal readonly ToolStripStatusLabel Status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// The window state from before the page entered full screen, restored when it leaves.
    /// </summary>
    private FormWindowState _windowState;
    /// <summary>
    /// The feed that Check for updates uses; only the Updates dialog changes it, and it is kept in
    /// this field alone.
    /// </summary>
    private string _updateFeed = Updater.DefaultFeed;

    public CoreWebView2Environment Environment { get; private set; } = null!;

    public MainForm(bool updated)
    {
        Text = "White Tide";
        Size = new Size(1100, 750);
        var settings = new ToolStripDropDownButton("Settings") { Alignment = ToolStripItemAlignment.Right };
        settings.DropDownItems.AddRange([BlockAds, BlockImages, BlockMedia, BlockYouTube, SavePasswords,
            new ToolStripSeparator(), new ToolStripMenuItem("Updates...", null, (_, _) => ShowUpdates()), SleepOtherTabs,
            new ToolStripMenuItem("Developer tools", null, (_, _) => Current?.OpenDevTools())]);
        _toolbar.Items.AddRange([_back, _forward, _reload, _home, _newTab, Address, settings]);
        _statusStrip.Items.Add(Status);
        _strip.Controls.Add(_plus);
        // WinForms docks controls from the end of this collection, so the status strip, toolbar
        // and tab strip claim their edges first, with the toolbar above the tab strip, and the
        // Fill panel at index 0 takes what remains.
        Controls.AddRange([_content, _strip, _toolbar, _statusStrip]);

        _back.Click += (_, _) => Current?.GoBack();
        _forward.Click += (_, _) => Current?.GoForward();
        // One button acts as Stop while the tab loads and as Reload otherwise; TabChanged switches
        // its glyph to match.
        _reload.Click += (_, _) => { if (Current?.IsLoading == true) Current.Stop(); else Current?.Reload(); };
        _home.Click += (_, _) => { if (Current != null) Go(Current, ""); };
        // The task is not awaited, so the click returns at once while the new tab initializes.
        _newTab.Click += (_, _) => _ = OpenTabAsync("");
        _plus.Click += (_, _) => _ = OpenTabAsync("");
        Address.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || Current == null) return;
            e.SuppressKeyPress = true;
            Go(Current, Address.Text);
            // TabChanged skips the box while it is focused and modified. Focus stays here after
            // Enter, so this flag is cleared to let TabChanged write the tab's address back.
            Address.TextBox.Modified = false;
        };
        foreach (var item in new[] { BlockAds, BlockImages, BlockMedia, BlockYouTube })
            item.CheckedChanged += (_, _) => Tabs.ForEach(ApplyBlocking);
        SavePasswords.CheckedChanged += (_, _) =>
        {
            BrowserTab.SavePasswords = SavePasswords.Checked;
            Tabs.ForEach(t => t.ApplyPasswordSaving());
        };
        SleepOtherTabs.Click += (_, _) =>
        {
            foreach (var tab in Tabs)
                if (tab != Current && !tab.ShouldStayAwake) tab.Suspend();
        };
        if (updated) Status.Text = "White Tide was updated to version " + Updater.CurrentVersion + ".";
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The profile lives in a WhiteTide folder under local application data; the first tab
        // opens only after this environment is assigned.
        Environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "WhiteTide"));
        await OpenTabAsync("");
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Tabs.ForEach(t => t.Dispose());
        base.OnFormClosed(e);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
        Shortcut(keyData) || base.ProcessCmdKey(ref msg, keyData);

    /// <summary>Navigates as the address box does; an empty template means BrowserTab's own
    /// default search.</summary>
    internal static void Go(BrowserTab tab, string text) => tab.Navigate(text, "");

    private void ApplyBlocking(BrowserTab tab) =>
        tab.ConfigureResourceBlocking(BlockAds.Checked, BlockImages.Checked, BlockMedia.Checked, BlockYouTube.Checked);

    /// <summary>Opens a selected tab; it navigates to <paramref name="text"/> unless that is null,
    /// as for a popup whose page the opener loads.</summary>
    internal async Task<BrowserTab> OpenTabAsync(string? text)
    {
        // The tab is listed, given a button, and has its View placed in the content panel before
        // it initializes. Blocking is then applied and the tab selected, and only after that does
        // it navigate, so its first load already runs under the blocking rules.
        var tab = new BrowserTab(this);
        Tabs.Add(tab);
        var button = new Button
        {
            Width = 180, Height = 28, Text = tab.Title, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
            ImageAlign = ContentAlignment.MiddleLeft, TextImageRelation = TextImageRelation.ImageBeforeText,
        };
        button.Click += (_, _) => _ = SelectAsync(tab);
        button.MouseUp += (_, e) => { if (e.Button == MouseButtons.Middle) CloseTab(tab); };
        _tabButtons[tab] = button;
        _strip.Controls.Add(button);
        _strip.Controls.SetChildIndex(_plus, _strip.Controls.Count - 1);
        _content.Controls.Add(tab.View);
        await tab.InitializeAsync();
        ApplyBlocking(tab);
        await SelectAsync(tab);
        if (text != null) Go(tab, text);
        return tab;
    }

    internal async Task SelectAsync(BrowserTab tab)
    {
        if (tab == Current) return;
        if (Current is { } old)
        {
            old.SetForeground(false);
            old.View.Visible = false;
            _tabButtons[old].BackColor = SystemColors.Control;
        }
        // Current changes before the resume is awaited, so calls made during the await already see
        // the new tab.
        Current = tab;
        tab.View.Visible = true;
        _tabButtons[tab].BackColor = Theme.Field;
        if (tab.IsSuspended) await tab.ResumeAsync();
        tab.SetForeground(true);
        TabChanged(tab);
    }

    internal void CloseTab(BrowserTab tab)
    {
        var index = Tabs.IndexOf(tab);
        // A tab that is already closed is ignored, so a second close request does nothing.
        if (index < 0) return;
        Tabs.RemoveAt(index);
        _tabButtons[tab].Dispose();
        _tabButtons.Remove(tab);
        _content.Controls.Remove(tab.View);
        tab.Dispose();
        if (Tabs.Count == 0) Close();
        else if (tab == Current)
        {
            // Cleared first because SelectAsync would otherwise treat the closed tab as the old
            // one and look up its button, which is already removed from _tabButtons and would
            // throw KeyNotFoundException.
            Current = null;
            // Selects the tab that moved into the closed one's place, or the new last tab: closing
            // index 1 of 4 selects the former index 2; closing index 3 of 4 gives Math.Min(3, 2) =
            // 2.
            _ = SelectAsync(Tabs[Math.Min(index, Tabs.Count - 1)]);
        }
    }

    /// <summary>The window's shortcuts, for keys pressed anywhere in it or in a page.</summary>
    internal bool Shortcut(Keys keys)
    {
        switch (keys)
        {
            case Keys.Control | Keys.T: _ = OpenTabAsync(""); return true;
            case Keys.Control | Keys.W: if (Current != null) CloseTab(Current); return true;
            case Keys.Control | Keys.L: Address.Focus(); Address.SelectAll(); return true;
            case Keys.F5: Current?.Reload(); return true;
            case Keys.Alt | Keys.Left: Current?.GoBack(); return true;
            case Keys.Alt | Keys.Right: Current?.GoForward(); return true;
            case Keys.F12: Current?.OpenDevTools(); return true;
            default: return false;
        }
    }

    public void TabChanged(BrowserTab tab)
    {
        if (!_tabButtons.TryGetValue(tab, out var button)) return;
        button.Text = tab.Title;
        var icon = button.Image;
        // The button gets its own 16 by 16 copy of the favicon. The previous image is disposed
        // only after it has been replaced, so the button never shows a disposed bitmap.
        button.Image = tab.Favicon is { } favicon ? new Bitmap(favicon, 16, 16) : null;
        icon?.Dispose();
        if (tab != Current) return;
        // Left alone while the user is typing a new address.
        if (!(Address.Focused && Address.TextBox.Modified)) Address.Text = tab.IsHome ? "" : tab.Url;
        _back.Enabled = tab.CanGoBack;
        _forward.Enabled = tab.CanGoForward;
        _reload.Text = tab.IsLoading ? "✕" : "⟳";
        Text = tab.Title + " - White Tide";
        var fullScreen = tab.WebView?.CoreWebView2?.ContainsFullScreenElement == true;
        // FormBorderStyle.None marks full screen, so nothing changes when the form already matches
        // the page. Otherwise the window state is saved on entry, before maximizing, and restored
        // on exit. For example, a Normal window goes borderless and Maximized with its bars
        // hidden, then returns to Normal. Selecting a tab that is not full screen also leaves full
        // screen.
        if (fullScreen == (FormBorderStyle == FormBorderStyle.None)) return;
        if (fullScreen) _windowState = WindowState;
        _toolbar.Visible = _strip.Visible = _statusStrip.Visible = !fullScreen;
        FormBorderStyle = fullScreen ? FormBorderStyle.None : FormBorderStyle.Sizable;
        WindowState = fullScreen ? FormWindowState.Maximized : _windowState;
    }

    public void TabStatus(BrowserTab tab, string message)
    {
        if (tab == Current) Status.Text = message;
    }

    public void TabNavigated(BrowserTab tab)
    {
        // When the current tab navigates, a leftover "Couldn't load page" message is cleared; any
        // other status text stays.
        if (tab == Current && Status.Text.StartsWith("Couldn't load page")) Status.Text = "";
    }

    /// <summary>The start page's command {"wt":"navigate","text":"..."}.</summary>
    public void TabWebMessage(BrowserTab tab, string json)
    {
        // Messages whose wt is not navigate, or that lack a text property, are ignored; a JSON
        // null text navigates with empty text, as the Home button does.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.TryGetProperty("wt", out var wt) && wt.GetString() == "navigate"
            && root.TryGetProperty("text", out var text))
            Go(tab, text.GetString() ?? "");
    }

    public void TabDownload(BrowserTab tab, CoreWebView2DownloadOperation op)
    {
        // Shown for downloads from any tab, not only the current one; the handler below replaces
        // the text when the download completes or is interrupted.
        Status.Text = "Downloading " + Path.GetFileName(op.ResultFilePath) + "...";
        op.StateChanged += (_, _) =>
        {
            if (op.State == CoreWebView2DownloadState.Completed) Status.Text = "Downloaded to " + op.ResultFilePath;
            else if (op.State == CoreWebView2DownloadState.Interrupted) Status.Text = "Download failed: " + Path.GetFileName(op.ResultFilePath);
        };
    }

    /// <summary>
    /// The popup tab opens selected but without a navigation, so the opener can load it.
    /// </summary>
    public Task<BrowserTab> TabPopupAsync(BrowserTab opener) => OpenTabAsync(null);

    public void TabCloseRequested(BrowserTab tab) => CloseTab(tab);

    public bool TabShortcut(BrowserTab tab, Keys keyData) => Shortcut(keyData);

    /// <summary>Settings > Updates: the update feed, prefilled with the build's own, and Check for
    /// updates.</summary>
    private void ShowUpdates()
    {
        var feed = new TextBox { Dock = DockStyle.Top, Text = _updateFeed };
        var check = new Button { Text = "Check for updates", Dock = DockStyle.Bottom, Height = 30 };
        // The dialog docks from the end of its control list: the label goes at the top, the feed
        // box under it and the button at the bottom.
        using var dialog = new Form
        {
            Text = "Updates", Size = new Size(520, 140), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            Controls = { check, feed, new Label { Text = "Update feed (web address, update.json file or folder):", Dock = DockStyle.Top } },
        };
        // The feed is saved and the dialog closed before the check starts; the check's message
        // boxes belong to the main window.
        check.Click += async (_, _) =>
        {
            _updateFeed = feed.Text;
            dialog.Close();
            await CheckForUpdatesAsync();
        };
        dialog.ShowDialog(this);
    }

    /// <summary>Every failure is shown as its message, and nothing is installed then.</summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var info = await Updater.CheckAsync(_updateFeed);
            if (info is null)
            {
                MessageBox.Show(this, $"White Tide {Updater.CurrentVersion} is up to date.", "Updates");
                return;
            }
            if (MessageBox.Show(this, $"White Tide {info.Version} is available.\n\n{info.Notes}\n\nInstall it now?",
                    "Updates", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            var progress = new Progress<int>(p => Status.Text = $"Downloading update... {p}%");
            // Self-update needs both Updater's approval and a package; a manifest that names only
            // an installer leaves PackageLocation empty, so the installer runs instead.
            if (Updater.CanSelfUpdate() && info.PackageLocation.Length > 0)
                Updater.ApplyAndRestart(await Updater.StageAsync(info, progress));
            else
                await Updater.RunInstallerAsync(info, progress);
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Updates", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Status.Text = ""; // after the box: a queued progress report lands while it is open
        }
    }

    /// <summary>The address box takes the toolbar's spare width.</summary>
    private sealed class AddressBox : ToolStripTextBox
    {
        public override Size GetPreferredSize(Size constrainingSize) =>
            new(Math.Max(200, (Owner?.Width ?? 800) - 240), base.GetPreferredSize(constrainingSize).Height);

        protected override void OnBoundsChanged()
        {
            base.OnBoundsChanged();
            TextBox.Bounds = Bounds; // Mono leaves the hosted box at its first size
        }
    }
}
