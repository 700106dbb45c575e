// 受信アプリの本体画面（設定画面）とタスクトレイ。
//
// 【つなぐもの】
//   設定（AppSettings）を読み、Wi-Fi（SlideServer）・USB（UsbMuxLink）・Bluetooth（BleLink）の
//   3 経路と聴衆向け時計（ClockForm）を作って動かす。ポインター／リモート入力の静的ファサードへ
//   UI スレッドと設定を渡す。
// 【画面】
//   接続の状態欄・3 経路の状態カード・設定の各行。行を変えたらすぐ設定へ保存して反映する。
//   ×で閉じてもタスクトレイに残り、「終了」でだけ終わる。

using System.Diagnostics;

namespace PresenterWin;

internal sealed class MainForm : Form
{
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly SlideServer _server;
    private readonly UsbMuxLink _usb;
    private readonly BleLink _ble;
    private readonly ClockForm _clock;
    private readonly NotifyIcon _tray = new();

    private readonly Panel _body = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(244, 245, 247) };
    private readonly LinkBanner _banner = new();
    private readonly StatusCard _wifiCard = new("wifi", "Wi-Fi", true);
    private readonly StatusCard _usbCard = new("usb", "USB", false);
    private readonly StatusCard _bleCard = new("bluetooth", "Bluetooth", false);
    private readonly StatusActionRow _firewall = new("shield");
    private readonly List<CardPanel> _cards = new();
    private bool _laying;
    private bool _quitting;

    public MainForm()
    {
        Text = "PreGuru Receiver";
        Icon = AppIcon.Window();
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(Ui.S(460), Ui.S(720));
        MinimumSize = new Size(Ui.S(360), Ui.S(360));

        PointerOverlayManager.Ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        PointerOverlayManager.Settings = _settings;
        RemoteInputManager.Settings = _settings;

        _server = new SlideServer(_settings);
        _usb = new UsbMuxLink(_server);
        _ble = new BleLink(_server, () => _usb.Connected);
        _clock = new ClockForm(AppIcon.Window()!, _settings);
        _server.Changed += RefreshStatus;
        _usb.Changed += RefreshStatus;
        _ble.Changed += RefreshStatus;

        BuildRows();
        Controls.Add(_body);
        _body.Resize += (_, _) => LayoutAll();

        var menu = new ContextMenuStrip();
        menu.Items.Add(Loc.T("画面を開く"), null, (_, _) => ShowWindow());
        menu.Items.Add(Loc.T("時計を開く"), null, (_, _) => _clock.ShowClock());
        menu.Items.Add(Loc.T("終了"), null, (_, _) => Quit());
        _tray.Icon = AppIcon.Tray();
        _tray.Text = "PreGuru Receiver";
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.Visible = true;

        _ = Handle; // 受信スレッドからの状態通知を BeginInvoke で受けられるように先に作る
        _server.Start();
        if (_settings.UsbEnabled) _usb.Start();
        if (_settings.BluetoothEnabled) _ble.Start();
        ShowFirewall(FirewallManager.Inspect());
        LayoutAll();
        RefreshStatus();
    }

    // ---- 画面の組み立て ----

    private void BuildRows()
    {
        _body.Controls.Add(_banner);
        _body.Controls.Add(_wifiCard);
        _body.Controls.Add(_usbCard);
        _body.Controls.Add(_bleCard);

        var link = Card(Loc.T("接続"));
        link.AddRow(Toggle("lock", Loc.T("ペアリングコードを求める"), Loc.T("コード") + ": " + _settings.PairingCode,
            _settings.RequirePairing, v => { _settings.RequirePairing = v; _settings.Save(); }), false);
        link.AddRow(Toggle("usb", Loc.T("USB 接続"), Loc.T("iTunes（Apple Mobile Device Service）が必要です。"),
            _settings.UsbEnabled, v => { _settings.UsbEnabled = v; _settings.Save(); if (v) _usb.Start(); else _usb.Stop(); }));
        link.AddRow(Toggle("bluetooth", Loc.T("Bluetooth 接続"), null,
            _settings.BluetoothEnabled, v => { _settings.BluetoothEnabled = v; _settings.Save(); if (v) _ble.Start(); else _ble.Stop(); }));
        _firewall.ActionRequested += (_, _) =>
        {
            FirewallManager.RequestConfiguration();
            ShowFirewall(FirewallManager.Inspect());
        };
        link.AddRow(Fit(_firewall));
        link.AddRow(Note(Loc.T("iPhone の PreGuru で、同じ Wi-Fi につながったこの PC を選んでください。")));

        var clock = Card(Loc.T("聴衆向け時計"));
        clock.AddRow(Toggle("clock", Loc.T("時間表示"), null, _settings.ShowTime,
            v => { _settings.ShowTime = v; _settings.Save(); _clock.Invalidate(); }), false);
        clock.AddRow(Toggle("clock", Loc.T("タイマー表示"), null, _settings.ShowTimer,
            v => { _settings.ShowTimer = v; _settings.Save(); _clock.Invalidate(); }));
        clock.AddRow(Toggle("clock", Loc.T("時計 明"), Loc.T("明るい背景で表示します。"), _settings.ClockLightBG,
            v => { _settings.ClockLightBG = v; _settings.Save(); _clock.SetLight(v); }));
        clock.AddRow(Toggle("clock", Loc.T("最前面に浮かせる"), Loc.T("オフにすると普通の窓になり、ダブルクリックで全画面になります。"),
            _settings.ClockFloatOnTop, v => _clock.FloatOnTop = v));
        clock.AddRow(ActionItem("clock", Loc.T("時計を開く"), Ui.Azure, () => _clock.ShowClock()));

        var pointer = Card(Loc.T("ポインター"));
        pointer.AddRow(Toggle("pointer", Loc.T("ポインターを表示"), null, _settings.PointerEnabled,
            v => PointerOverlayManager.Enabled = v), false);
        var screens = Fit(new ChoiceRow("pointer", Loc.T("表示する画面"), Loc.T("ポインターとスタンプを出す画面です。")));
        screens.SetChoices(PointerOverlayManager.ScreenNames, PointerOverlayManager.ScreenIndex);
        screens.SelectedChanged += (_, _) => PointerOverlayManager.ScreenIndex = screens.SelectedIndex;
        pointer.AddRow(screens);
        pointer.AddRow(ActionItem("folder", Loc.T("スタンプのフォルダーを開く"), Ui.Azure, OpenStampsFolder));
        pointer.AddRow(Note(Loc.T("PNG などの画像をこのフォルダーに入れると、iPhone からスタンプとして使えます。")));

        var input = Card(Loc.T("リモート入力"));
        input.AddRow(Toggle("mouse", Loc.T("マウス・キー入力を受け付ける"), null, _settings.RemoteInputEnabled,
            v => RemoteInputManager.Enabled = v), false);
        var zoom = Fit(new ChoiceRow("key", Loc.T("ズームの方法"), Loc.T("iPhone のズーム操作で使う方法です。")));
        zoom.SetChoices(new[] { Loc.T("拡大鏡"), Loc.T("Ctrl + ホイール") }, _settings.ZoomMode == "ctrl" ? 1 : 0);
        zoom.SelectedChanged += (_, _) => { _settings.ZoomMode = zoom.SelectedIndex == 1 ? "ctrl" : "magnifier"; _settings.Save(); };
        input.AddRow(zoom);

        var app = Card(null);
        app.AddRow(ActionItem("exit", Loc.T("終了"), Color.FromArgb(255, 59, 48), Quit), false);
    }

    private CardPanel Card(string? title)
    {
        if (title != null) _body.Controls.Add(new SectionHeader(title) { BackColor = _body.BackColor });
        var card = new CardPanel();
        _cards.Add(card);
        _body.Controls.Add(card);
        return card;
    }

    private ToggleRow Toggle(string glyph, string title, string? subtitle, bool on, Action<bool> apply)
    {
        var row = new ToggleRow(glyph, title, subtitle) { Checked = on };
        row.Toggled += (_, _) => apply(row.Checked);
        row.LayoutNeeded += (_, _) => LayoutAll();
        return row;
    }

    private static ActionRow ActionItem(string glyph, string title, Color color, Action run)
    {
        var row = new ActionRow(glyph, title, color);
        row.Clicked += (_, _) => run();
        return row;
    }

    private NoteRow Note(string text) => Fit(new NoteRow("i", text, Ui.Sub));

    /// <summary>高さの変わる行：変わったら並べ直す</summary>
    private T Fit<T>(T row) where T : Control
    {
        EventHandler relayout = (_, _) => LayoutAll();
        switch (row)
        {
            case ChoiceRow c: c.LayoutNeeded += relayout; break;
            case StatusActionRow s: s.LayoutNeeded += relayout; break;
            case NoteRow n: n.LayoutNeeded += relayout; break;
        }
        return row;
    }

    /// <summary>状態欄・カード・各節を上から順に積む</summary>
    private void LayoutAll()
    {
        if (_laying) return;
        _laying = true;
        try
        {
            int pad = Ui.S(16), gap = Ui.S(10);
            int x = pad - _body.HorizontalScroll.Value, y = pad + _body.AutoScrollPosition.Y;
            int w = Math.Max(Ui.S(200), _body.ClientSize.Width - pad * 2);
            _banner.SetBounds(x, y, w, _banner.Height);
            y += _banner.Height + gap;
            int cw = (w - gap * 2) / 3;
            _wifiCard.SetBounds(x, y, cw, Ui.S(84));
            _usbCard.SetBounds(x + cw + gap, y, cw, Ui.S(84));
            _bleCard.SetBounds(x + (cw + gap) * 2, y, cw, Ui.S(84));
            y += Ui.S(84) + gap;
            foreach (Control c in _body.Controls)
            {
                if (c is SectionHeader h)
                {
                    y += gap;
                    h.SetBounds(x, y, w, h.Height);
                    y += h.Height + Ui.S(6);
                }
                else if (c is CardPanel card)
                {
                    card.Width = w;
                    card.Reflow();
                    card.Reflow(); // 幅が決まって行の高さが変わった分をもう一度
                    card.Location = new Point(x, y);
                    y += card.Height + gap;
                }
            }
        }
        finally { _laying = false; }
    }

    // ---- 状態の表示 ----

    /// <summary>経路の状態が変わった（受信スレッドからも呼ばれる）</summary>
    private void RefreshStatus()
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(RefreshStatus)); } catch { }
            return;
        }
        bool wifi = _server.ActiveClientCount > 0, usb = _usb.Connected, ble = _ble.State == BleLink.LinkState.Connected;
        string via = wifi ? "Wi-Fi" : usb ? "USB" : ble ? "Bluetooth" : "";
        string last = _server.LastCommand is { Length: > 0 } cmd ? Loc.T("最後の操作") + ": " + cmd : _server.ServiceName;
        _banner.SetState(via.Length > 0, Loc.T("iPhone との接続"),
            via.Length > 0 ? Loc.T("接続中") + "（" + via + "）" : Loc.T("iPhone を待っています"),
            last, wifi ? "wifi" : usb ? "usb" : ble ? "bluetooth" : "phone");
        _wifiCard.Update(_server.ClientCount > 0, _server.ClientCount.ToString());
        _usbCard.Update(usb, _usb.State switch
        {
            UsbMuxLink.LinkState.ServiceMissing => Loc.T("サービスなし"),
            UsbMuxLink.LinkState.NoCable => Loc.T("ケーブルなし"),
            UsbMuxLink.LinkState.AppNotReady => Loc.T("アプリ待ち"),
            UsbMuxLink.LinkState.Connected => Loc.T("接続中"),
            _ => Loc.T("オフ"),
        });
        string detail = _ble.Detail == "other" ? Loc.T("Wi-Fi/USB を優先") : _ble.Detail;
        _bleCard.Update(ble, (_ble.State switch
        {
            BleLink.LinkState.Searching => Loc.T("検索中"),
            BleLink.LinkState.Connecting => Loc.T("接続処理中"),
            BleLink.LinkState.Connected => Loc.T("接続中"),
            BleLink.LinkState.Unavailable => Loc.T("使用不可"),
            _ => Loc.T("オフ"),
        }) + (detail.Length > 0 ? "（" + detail + "）" : ""));
    }

    private void ShowFirewall(FirewallCheck check)
    {
        Color ok = Color.FromArgb(39, 174, 96), warn = Color.FromArgb(230, 126, 34);
        switch (check.State)
        {
            case FirewallState.Ready:
                _firewall.SetState(Loc.T("ファイアウォール：許可済み"), Loc.T("Wi-Fi の接続を受け付けます。"), ok, null);
                break;
            case FirewallState.RulesMissing:
                _firewall.SetState(Loc.T("ファイアウォール：未設定"), Loc.T("Wi-Fi で接続するには受信の許可が必要です。"), warn, Loc.T("設定する"));
                break;
            case FirewallState.PublicNetwork:
                _firewall.SetState(Loc.T("パブリック ネットワーク"), Loc.T("Wi-Fi で接続するには、このネットワークをプライベートにしてください。"), warn, null);
                break;
            case FirewallState.ManagedNetwork:
                _firewall.SetState(Loc.T("管理されたネットワーク"), Loc.T("ファイアウォールは管理者が設定します。"), Ui.Sub, null);
                break;
            default:
                _firewall.SetState(Loc.T("ファイアウォールを確認できません"), check.Detail ?? "", Ui.Sub, null);
                break;
        }
    }

    // ---- 操作 ----

    private void OpenStampsFolder()
    {
        try
        {
            Directory.CreateDirectory(PointerOverlayManager.StampsFolder);
            Process.Start(new ProcessStartInfo(PointerOverlayManager.StampsFolder) { UseShellExecute = true });
        }
        catch { }
    }

    private void ShowWindow()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>経路を止め、OS カーソルを戻して終わる</summary>
    internal void Quit()
    {
        _quitting = true;
        _ble.Stop();
        _usb.Stop();
        _server.Stop();
        PointerOverlayManager.TearDown();
        SystemCursorHider.Restore();
        _tray.Visible = false;
        _tray.Dispose();
        Application.Exit();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible) LayoutAll(); // 隠れている間は行が見えない扱いで積めないので、出たときに積み直す
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_quitting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true; // ×はタスクトレイへしまうだけ
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }
}
