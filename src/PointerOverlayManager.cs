// ポインターオーバーレイの生成・管理（静的ファサード）。
//
// ポインター系メッセージ（pointer / clear-pointer）やカーソル設定は受信スレッドからも
// 飛んで来るので、Windows.Forms（必ず UI スレッドから触る必要がある API）越しに
// PointerOverlayForm を生成・表示・更新するには SynchronizationContext（.NET の「呼び出し
// 先スレッドに処理を流し込む仕掛け」）で受け渡す。
//
// 【設定の正本】
//   有効／無効と表示画面は AppSettings が持ち、ローカル設定メニューと共有ソケットの
//   両方から操作できる。画面は `Screen.AllScreens`（0 始まり連番）。
//   フォームがない間（オーバーレイ OFF / 未生成）は、`EnsureForm()` が最後に渡された
//   SetCursor の状態を復元する。
//
//   ・pointer / clear-pointer → PointerOverlayForm.Apply() へそのまま渡す
//   ・TearDown               → オーバーレイフォームごと閉じる（Hide() ではない）
using System.Text.Json;
using System.IO;

namespace PresenterWin;

/// <summary>画面上のポインター（ポインターアプリ）オーバーレイを管理する静的ファサード</summary>
public static class PointerOverlayManager
{
    // ---- 外部から注入する UI スレッドのコンテキスト・設定 ----

    /// <summary>UI スレッドのキャプチャ済み SynchronizationContext</summary>
    public static SynchronizationContext? Ui { get; set; }

    /// <summary>本体設定（有効／画面の正本）</summary>
    public static AppSettings? Settings { get; set; }

    /// <summary>オーバーレイの有効／無効（設定と連動）。無効化したら即 TearDown する</summary>
    public static bool Enabled
    {
        // Without injected settings, the overlay counts as enabled, so Handle still draws pointers
        // before Settings is assigned.
        get => Settings?.PointerEnabled ?? true;
        set
        {
            // Without settings, the setter does nothing: the value is not stored, not saved and
            // the form is not torn down.
            if (Settings is null) return;
            Settings.PointerEnabled = value;
            Settings.Save();
            // Only disabling acts at once; enabling waits for the next pointer message or
            // SetCursor call, which creates the form through EnsureForm.
            if (!value)
            {
                // The order matters: TearDown clears _form and posts Close first, so the
                // EnsureForm that RestoreCursorIfActive posts afterwards runs after the close and
                // builds a new form.
                TearDown();
                RestoreCursorIfActive(); // カーソル表示中ならフォームを作り直してカーソルだけ残す
            }
        }
    }

    /// <summary>表示する画面（Screen.AllScreens の連番）。変更は即時反映</summary>
    public static int ScreenIndex
    {
        // Defaults to 0 without settings; out-of-range values are not rejected here but fall back
        // in TargetScreen.
        get => Settings?.PointerScreen ?? 0;
        set
        {
            if (Settings is null) return;
            // Any assignment, even of the current index, saves and rebuilds the form, because the
            // screen is only passed to the form when it is constructed.
            Settings.PointerScreen = value;
            Settings.Save();
            TearDown();
            RestoreCursorIfActive();
        }
    }

    /// <summary>有効なオーバーレイフォームを用意する。<b>無ければ生成して保存済みのカーソル状態を復元する</b>。UI スレッドから呼ぶ</summary>
    private static PointerOverlayForm EnsureForm()
    {
        // A form closed elsewhere stays referenced but disposed, so both a null and a disposed
        // form lead to a new one.
        if (_form is null || _form.IsDisposed)
        {
            // TargetScreen is read only at creation, which is why changing the screen needs
            // TearDown plus re-creation.
            _form = new PointerOverlayForm(TargetScreen());
            _form.Show();
            // フォームを閉じた後の「OFF→ON」再生成でも、保存済みのカーソル状態を引き継ぐ
            if (_cursorStyle != "none")
                _form.SetCursor(_cursorStyle, _cursorName, _cursorSize, _cursorImg, _cursorHot);
        }
        return _form;
    }

    // ---- オーバーレイカーソル（設定メニューと共有ソケットの両方から操作）----
    //   style∈{"none","arrowL","arrowR","dot","hand","stamp"}、name＝スタンプ名、
    //   size＝表示サイズ（null＝規定値）。

    private static string _cursorStyle = "none";
    /// <summary>
    /// These fields keep the last requested cursor; SetCursor writes them on the calling thread and
    /// EnsureForm replays them on the UI thread.
    /// </summary>
    private static string? _cursorName = null;
    private static double? _cursorSize = null;
    /// <summary>
    /// Holds the last image that decoded successfully; a later call with no image or an undecodable
    /// one leaves it as it was.
    /// </summary>
    private static System.Drawing.Image? _cursorImg = null;
    /// <summary>
    /// Likewise keeps the last hotspot; a call that gives neither coordinate does not clear it.
    /// </summary>
    private static System.Drawing.PointF? _cursorHot = null;

    /// <summary>
    /// オーバーレイカーソルを適用する（共有ソケット／設定メニューの双方から呼ばれる）。
    /// style は none/arrowL/arrowR/dot/hand/stamp に制限し、それ以外は "none" として扱う。
    /// フォームが閉じていても、OFF 中でも、保持して次に開いたとき（EnsureForm）に反映する
    /// （値だけ記録しておき、UI 反映は Ui.Post）。
    /// </summary>
    public static void SetCursor(
        string style,
        string? name,
        double? size,
        string? imgB64 = null,
        double? hx = null,
        double? hy = null
    )
    {
        // Matching is exact and case-sensitive, so for example "Dot", "" or "arrow" all become
        // "none".
        string st = (style == "arrowL" || style == "arrowR" || style == "dot" || style == "hand" || style == "stamp") ? style : "none";
        // Stored before any UI work so that a form created later, even after an OFF→ON cycle or
        // with no UI context yet, gets this cursor.
        _cursorStyle = st;
        _cursorName = name;
        _cursorSize = size;

        // オーバーレイカーソルを描く間は OS カーソルを隠し、"none" で戻す
        if (st == "none")
        {
            // The OS cursor changes immediately on the calling thread, whether or not the overlay
            // is enabled or a form exists.
            SystemCursorHider.Restore();
        }
        else
        {
            SystemCursorHider.Hide();
        }
        System.Drawing.Image? img = null;
        if (!string.IsNullOrEmpty(imgB64))
        {
            try
            {
                // Base64 decoding and image loading share one try block; bad Base64 or bytes that
                // are not an image leave img null and _cursorImg unchanged.
                img = System.Drawing.Image.FromStream(new MemoryStream(
                    Convert.FromBase64String(imgB64), writable: false));
                _cursorImg = img;
            }
            catch { img = null; }
        }

        // A hotspot exists only if at least one coordinate is given; a missing one becomes 0.5 and
        // each is clamped to 0..1, e.g. hx=1.4, hy=null gives (1.0, 0.5).
        System.Drawing.PointF? hot =
            (hx is null && hy is null) ? null
            : new System.Drawing.PointF(
                (float)Math.Clamp(hx ?? 0.5, 0.0, 1.0),
                (float)Math.Clamp(hy ?? 0.5, 0.0, 1.0));

        // A call without any hotspot leaves the stored one in place for EnsureForm to replay.
        if (hot is not null)
            _cursorHot = hot;

        // フォーム（PointerOverlayForm.SetCursor）は UI スレッド専用のため UI スレッドへ流す。
        SynchronizationContext? ui = Ui;
        // Without a UI context, only the stored state and the OS cursor change; nothing is drawn.
        if (ui is null) return;
        // The posted closure uses st, name, size, img and hot as computed for this call, not the
        // shared fields at the time it runs.
        ui.Post(_ =>
        {
            try
            {
                if (st == "none")
                {
                    // フォームを新規生成しない（OFF なのに浮かないように）
                    PointerOverlayForm? form = _form;
                    // For "none", only an existing live form is updated, so switching the cursor
                    // off never creates a window.
                    if (form is not null && !form.IsDisposed) form.SetCursor("none", null, null, null, null);
                }
                else
                {
                    // フォームが無ければここで作ってから、引数の状態を適用する
                    EnsureForm().SetCursor(st, name, size, img, hot);
                }
            }
            catch { }
        }, null);
    }

    /// <summary>カーソル表示中（"none" 以外）なら、フォームを（無ければ）作り直して保存済みのカーソル状態を再適用する</summary>
    private static void RestoreCursorIfActive()
    {
        // カーソル OFF（"none"）なら何もしない：形状なしのフォームを生成してしまうのを防ぐ
        if (_cursorStyle == "none") return;
        // Posted so that form creation happens on the UI thread and, after TearDown, behind its
        // posted Close.
        Ui?.Post(_ =>
        {
            // A failed creation is swallowed; the stored cursor state remains for the next
            // EnsureForm.
            try { EnsureForm(); } catch { }
        }, null);
    }

    // ============================================
    //   画面選択
    // ============================================

    /// <summary>
    /// 画面の並び順（Screen.AllScreens の 0 始まり連番）。
    /// 戻り値：Screen 0 から順に、各画面の表示名。
    /// </summary>
    public static string[] ScreenNames =>
        Screen.AllScreens.Select(s => s.DeviceName.TrimStart('\\', '.')).ToArray();

    // 指定インデックスの画面（無ければ主画面、主画面も無ければ先頭の画面）
    private static Screen TargetScreen()
    {
        Screen[] screens = Screen.AllScreens;
        int idx = ScreenIndex;
        // Fallback example: with two screens, an index of 2 or -1 picks the primary screen;
        // screens[0] is used only when PrimaryScreen is null.
        return (idx < 0 || idx >= screens.Length) ? (Screen.PrimaryScreen ?? screens[0]) : screens[idx];
    }

    // ============================================
    //   メッセージ処理（受信スレッドから呼ばれる。UI は Ui.Post で乗せ替え）
    // ============================================

    /// <summary>pointer／clear-pointer をオーバーレイへ対応づける</summary>
    /// <param name="m">受信したポインター系メッセージ（JSON と同形の値オブジェクト）</param>
    public static void Handle(PointerMsg m)
    {
        // Cursor messages skip the Enabled check, so a cursor can be set while pointers are off; a
        // missing Style becomes "none", which restores the OS cursor.
        if (m.T == "cursor") { SetCursor(m.Style ?? "none", m.Name, m.Size, m.Img, m.Hx, m.Hy); return; }
        // Pointer and clear-pointer messages are dropped while disabled, so no form is created for
        // them.
        if (!Enabled) return; // オーバーレイ OFF（設定で無効化中）は表示しない
        SynchronizationContext? ui = Ui;
        if (ui is null) return;
        ui.Post(_ =>
        {
            try
            {
                // The message is passed unchanged, and the form is created on demand if none is
                // open.
                EnsureForm().Apply(m);
            }
            catch { }
        }, null);
    }

    // ============================================
    //   名前付きスタンプ（StampLibrary への窓口）
    // ============================================

    /// <summary>受信者が呼び出せる追加スタンプの名前</summary>
    public static List<string> StampNames()
    {
        // Each call reloads the library and returns its current names.
        List<string> names = _library.Reload();
        // 開いているオーバーレイ側のスタンプも追随させる（フォームが無ければ何もしない）
        SynchronizationContext? ui = Ui;
        // _form is copied to a local so the check and the posted closure refer to the same form
        // even if TearDown clears the field meanwhile.
        PointerOverlayForm? form = _form;
        if (ui is not null && form is not null && !form.IsDisposed)
        {
            // The names are returned without waiting for the form to reload its stamps.
            ui.Post(_ => { try { form.ReloadStamps(); } catch { } }, null);
        }
        return names;
    }

    /// <summary>スタンプ収蔵庫のフォルダ（案内文に使う）</summary>
    public static string StampsFolder => StampLibrary.Folder;

    /// <summary>
    /// 受信アプリ → PreGuru の「収蔵の報告」（stamps）を組み立てる。
    /// 受信者スタンプには見本画像（thumbs）も添えて、中身を見られるようにする。
    /// </summary>
    public static PointerMsg StampCatalogue()
    {
        // Goes through StampNames, so building the catalogue also reloads the library and
        // refreshes an open form.
        List<string> names = StampNames();
        var thumbs = new Dictionary<string, string>();
        foreach (string n in names)
        {
            string? t = _library.ThumbnailBase64(n);
            // Names without a thumbnail still appear in Names but get no entry in Thumbs.
            if (t is not null) thumbs[n] = t;
        }
        return new PointerMsg { T = "stamps", Names = names, Thumbs = thumbs };
    }

    /// <summary>オーバーレイフォームを閉じる（TearDown／無効化時）</summary>
    public static void TearDown()
    {
        // _form is cleared at once on the calling thread, so any EnsureForm that runs afterwards
        // builds a new form even before the posted Close runs.
        PointerOverlayForm? f = _form;
        _form = null;
        if (f is null) return;
        SynchronizationContext? ui = Ui;
        // With a UI context, the close is posted to it; without one, the form is closed directly
        // on the calling thread.
        if (ui is not null)
            ui.Post(_ => { try { if (!f.IsDisposed) f.Close(); } catch { } }, null);
        else
        {
            try { if (!f.IsDisposed) f.Close(); } catch { }
        }
    }

    // ---- シングルトン保持 ----
    private static PointerOverlayForm? _form = null;
    // 追加スタンプ収蔵庫
    private static readonly StampLibrary _library = new();
}
