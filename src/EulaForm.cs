// 使用許諾の画面。文面は読むだけ。「同意する」＝ OK、「同意しない」＝ Cancel。

namespace PresenterWin;

internal sealed class EulaForm : Form
{
    public EulaForm()
    {
        Text = Loc.T("PreGuru Receiver 使用許諾契約");
        Icon = AppIcon.Window();
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(Ui.S(520), Ui.S(420));

        var text = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White,
            Font = new Font("Yu Gothic UI", 9.5f),
            Bounds = new Rectangle(Ui.S(12), Ui.S(12), ClientSize.Width - Ui.S(24), ClientSize.Height - Ui.S(70)),
            Text = Loc.T("この使用許諾契約（以下「本契約」）は、PreGuru Receiver（以下「本ソフトウェア」）の使用条件を定めます。")
                + "\r\n\r\n" + Loc.T("1. 本ソフトウェアは、iPhone の PreGuru からこの PC のプレゼンテーションを操作するためにだけ使用できます。")
                + "\r\n\r\n" + Loc.T("2. 本ソフトウェアの複製・改変・再配布・逆コンパイル・リバースエンジニアリングを禁じます。")
                + "\r\n\r\n" + Loc.T("3. 本ソフトウェアは現状のまま提供され、いかなる保証もありません。使用によって生じた損害について、作者は責任を負いません。")
                + "\r\n\r\n" + Loc.T("「同意する」を押すと、本契約に同意したものとみなします。同意しない場合は本ソフトウェアを使用できません。"),
        };
        var accept = new Button
        {
            Text = Loc.T("同意する"),
            DialogResult = DialogResult.OK,
            Size = new Size(Ui.S(110), Ui.S(32)),
            Location = new Point(ClientSize.Width - Ui.S(244), ClientSize.Height - Ui.S(46)),
        };
        var decline = new Button
        {
            Text = Loc.T("同意しない"),
            DialogResult = DialogResult.Cancel,
            Size = new Size(Ui.S(110), Ui.S(32)),
            Location = new Point(ClientSize.Width - Ui.S(122), ClientSize.Height - Ui.S(46)),
        };
        Controls.Add(text);
        Controls.Add(accept);
        Controls.Add(decline);
        ActiveControl = accept; // 文面を全選択にしない
        AcceptButton = accept;
        CancelButton = decline;
    }
}
