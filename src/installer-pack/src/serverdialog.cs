/*
 * Dialog that asks for a server address and accepts it only when Program.NormalizeServer turns the
 * text into a URL, which it then exposes through Url together with DialogResult.OK; any other text
 * keeps it open with an error under the box. Every size is given in 96-DPI pixels and scaled
 * through S.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// 填服务器地址的小对话框：服务器 IP、公司名称或网址都行；认不出来就留在框里报错
internal class ServerDialog : Form {
  /// <summary>
  /// Screen DPI over 96, e.g. 1.5 at 144 DPI, so Px(440) gives 660.
  /// </summary>
  readonly float S;
  public string Url { get; private set; }
  /// <summary>
  /// current pre-fills the box, with null becoming empty; first only chooses the title.
  /// </summary>
  internal ServerDialog(string current, bool first) {
    using (Graphics g = CreateGraphics()) S = g.DpiX / 96f;
    Text = first ? "连接服务器" : "更换服务器地址";
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterParent;
    BackColor = MainForm.Bar; ForeColor = MainForm.Ink; Font = new Font("Microsoft YaHei UI", 13 * S, GraphicsUnit.Pixel);
    ClientSize = new Size(Px(440), Px(230));
    Label head = new Label { Text = Text, Font = new Font(Font.FontFamily, 19 * S, FontStyle.Bold, GraphicsUnit.Pixel), Bounds = new Rectangle(Px(24), Px(18), Px(392), Px(30)) };
    Label tip = new Label { Text = "填公司的服务器 IP、公司名称，或服务器网址", ForeColor = MainForm.Mute, Bounds = new Rectangle(Px(24), Px(54), Px(392), Px(22)) };
    TextBox box = new TextBox { Text = current ?? "", BackColor = MainForm.Bar, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Bounds = new Rectangle(Px(24), Px(84), Px(392), Px(30)) };
    Label err = new Label { ForeColor = Color.FromArgb(255, 107, 94), Bounds = new Rectangle(Px(24), Px(122), Px(392), Px(40)) };
    // ok has no DialogResult of its own, so clicking it closes the form only when the handler
    // below sets one; no closes directly with Cancel.
    Button ok = new Button { Text = "确定", FlatStyle = FlatStyle.Flat, BackColor = MainForm.Orange, ForeColor = Color.White, Bounds = new Rectangle(Px(216), Px(172), Px(96), Px(36)) };
    Button no = new Button { Text = "取消", FlatStyle = FlatStyle.Flat, ForeColor = MainForm.Ink, DialogResult = DialogResult.Cancel, Bounds = new Rectangle(Px(320), Px(172), Px(96), Px(36)) };
    ok.FlatAppearance.BorderColor = MainForm.Orange;
    ok.Click += delegate {
      string u = Program.NormalizeServer(box.Text);
      // A null result leaves Url unset, shows the message and puts the focus back in the box for
      // another try.
      if (u == null) { err.Text = "⚠ 认不出这个地址：填服务器 IP（比如 203.0.113.10）、公司名称或 https:// 开头的网址"; box.Focus(); return; }
      Url = u; DialogResult = DialogResult.OK;
    };
    // AcceptButton lets Enter run the same check as clicking ok, and CancelButton lets Escape
    // cancel.
    AcceptButton = ok; CancelButton = no;
    Controls.AddRange(new Control[] { head, tip, box, err, ok, no });
  }
  int Px(float v) { return (int)Math.Round(v * S); }
}
