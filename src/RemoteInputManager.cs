// iPhone からのリモート入力（マウス・キー・ズーム）を PC への入力に置き換える静的ファサード。
//
// 受け付けるかどうか（RemoteInputEnabled）とズーム方式（ZoomMode）は AppSettings が正本。
// 受け付けない間の扱い（inp で状態を知らせる）は各リンクが決める。ここは来たものを注入するだけ。
//
//   ・mouse → move / down / up / click / scroll（ノッチ数）
//   ・key   → key（修飾キー付き）/ text / zoom
//   ・zoom  → "magnifier"：Win + ＋ / − 、0 は Win + Esc（拡大鏡を閉じる）
//             "ctrl"     ：Ctrl + ホイール、0 は Ctrl + 0
namespace PresenterWin;

/// <summary>リモート入力の受け付けと注入を受け持つ静的ファサード</summary>
public static class RemoteInputManager
{
    private const ushort VK_CONTROL = 0x11, VK_ESCAPE = 0x1B, VK_LWIN = 0x5B, VK_OEM_PLUS = 0xBB, VK_OEM_MINUS = 0xBD;

    /// <summary>本体設定（有効／ズーム方式の正本）</summary>
    public static AppSettings? Settings { get; set; }

    /// <summary>リモート入力の有効／無効（設定と連動）。無効にしたら押したままのボタンを離す</summary>
    public static bool Enabled
    {
        get => Settings?.RemoteInputEnabled ?? true;
        set
        {
            if (Settings is null) return;
            Settings.RemoteInputEnabled = value;
            Settings.Save();
            if (!value) MouseInjector.ReleaseAll();
        }
    }

    /// <summary>iPhone へ知らせる今の状態（inp 行）</summary>
    public static InputMsg StateMessage() => new() { T = "state", On = Enabled, Zoom = Settings?.ZoomMode ?? "magnifier" };

    /// <summary>mouse 行の処理</summary>
    public static void HandleMouse(InputMsg m)
    {
        int dx = (int)Math.Round(m.Dx ?? 0), dy = (int)Math.Round(m.Dy ?? 0);
        switch (m.T)
        {
            case "move": MouseInjector.Move(dx, dy); break;
            case "down": MouseInjector.Down(Button(m.B)); break;
            case "up": MouseInjector.Up(Button(m.B)); break;
            case "click": MouseInjector.Click(Button(m.B)); break;
            case "scroll":
                if (dy != 0) MouseInjector.Wheel(dy);
                if (dx != 0) MouseInjector.HWheel(dx);
                break;
        }
    }

    /// <summary>key 行の処理</summary>
    public static void HandleKey(InputMsg m)
    {
        switch (m.T)
        {
            case "key":
                if (Vk(m.K) is { } vk)
                    KeyInjector.Press(vk, (m.Mods ?? new()).Where(Mods.ContainsKey).Select(x => Mods[x]).ToArray());
                break;
            case "text":
                if (!string.IsNullOrEmpty(m.S)) KeyInjector.Text(m.S!);
                break;
            case "zoom":
                Zoom(m.Dir ?? 0);
                break;
        }
    }

    private static void Zoom(int dir)
    {
        if (Settings?.ZoomMode == "ctrl")
        {
            if (dir == 0) { KeyInjector.Press(0x30, VK_CONTROL); return; } // Ctrl + 0
            KeyInjector.Down(VK_CONTROL);
            MouseInjector.Wheel(Math.Sign(dir));
            KeyInjector.Up(VK_CONTROL);
        }
        else
        {
            KeyInjector.Press(dir > 0 ? VK_OEM_PLUS : dir < 0 ? VK_OEM_MINUS : VK_ESCAPE, VK_LWIN);
        }
    }

    private static MouseButtons Button(string? b) => b switch
    {
        "right" => MouseButtons.Right,
        "middle" => MouseButtons.Middle,
        _ => MouseButtons.Left,
    };

    // キー名 → 仮想キー。表に無い 1 文字の英数字はその文字のキー
    private static ushort? Vk(string? k)
    {
        if (k is null) return null;
        if (Named.TryGetValue(k, out ushort vk)) return vk;
        if (k.Length == 1 && k[0] < 0x80 && char.IsLetterOrDigit(k[0])) return char.ToUpperInvariant(k[0]);
        return null;
    }

    private static readonly Dictionary<string, ushort> Named = new()
    {
        ["enter"] = 0x0D, ["esc"] = 0x1B, ["tab"] = 0x09, ["space"] = 0x20, ["backspace"] = 0x08, ["delete"] = 0x2E,
        ["left"] = 0x25, ["up"] = 0x26, ["right"] = 0x27, ["down"] = 0x28,
        ["home"] = 0x24, ["end"] = 0x23, ["pageup"] = 0x21, ["pagedown"] = 0x22, ["f5"] = 0x74,
    };

    private static readonly Dictionary<string, ushort> Mods = new()
    {
        ["ctrl"] = VK_CONTROL, ["shift"] = 0x10, ["alt"] = 0x12, ["win"] = VK_LWIN,
    };
}
