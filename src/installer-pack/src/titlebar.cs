/*
 * Custom-drawn caption for MainForm. OnPaint draws the logo, the form's title, optionally the
 * server host, and three caption buttons laid out from the right edge, and records where the host
 * text went in host; Hit combines that with Btn to map an x position to an index. Mouse move and
 * leave keep hot in step for hover painting, a left click dispatches on the same index to
 * MainForm, and the hit-test message lets every other point fall through to the parent as caption.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

// 自绘标题栏：标志、标题、远程模式下的服务器（点一下换服务器），右边最小化 / 最大化 / 关闭
internal class TitleBar : Control {
  static readonly Color Hover = Color.FromArgb(45, 47, 54);
  static readonly Color Red = Color.FromArgb(232, 17, 35);
  /// <summary>
  /// Caption button width in 96-DPI pixels; Btn scales it with Px.
  /// </summary>
  const int BtnW = 46;
  readonly MainForm form;
  readonly float S;
  Rectangle host;                 // 服务器地址占的地方；没显示时为空
  int hot = -1;                   // 鼠标停在哪：0 最小化 1 最大化 2 关闭 3 服务器
  internal TitleBar(MainForm f) {
    form = f;
    using (Graphics g = f.CreateGraphics()) S = g.DpiX / 96f;
    BackColor = MainForm.Bar; DoubleBuffered = true;
  }
  int Px(float v) { return (int)Math.Round(v * S); }
  /// <summary>
  /// Index 0 is minimize, 1 maximize, 2 close, counted leftward from the right edge: with Width 800
  /// and S 1, Btn(0) spans 662–708, Btn(1) 708–754 and Btn(2) 754–800.
  /// </summary>
  Rectangle Btn(int i) { return new Rectangle(Width - Px(BtnW) * (3 - i), 0, Px(BtnW), Height); }
  int Hit(int x) {
    for (int i = 0; i < 3; i++) if (x >= Btn(i).Left && x < Btn(i).Right) return i;
    // Buttons are tested first; host counts only once OnPaint has given it a width, so before the
    // first paint, or with no server shown, only the buttons hit.
    return host.Width > 0 && x >= host.Left && x < host.Right ? 3 : -1;
  }
  // 按钮和服务器地址以外都算标题栏（MainForm 的命中测试据此回 HTCAPTION：拖动、双击最大化）
  public bool OverButton(int x) { return Hit(x) >= 0; }

  // 产品标志：橙色圆角方块里一笔白色的 Z
  public static void Logo(Graphics g, float x, float y, float size) {
    // Corner radius is 24% of the side; four quarter arcs, clockwise from the top-left, then
    // CloseFigure form the rounded square.
    float r = size * 0.24f;
    using (GraphicsPath p = new GraphicsPath()) {
      p.AddArc(x, y, 2 * r, 2 * r, 180, 90); p.AddArc(x + size - 2 * r, y, 2 * r, 2 * r, 270, 90);
      p.AddArc(x + size - 2 * r, y + size - 2 * r, 2 * r, 2 * r, 0, 90); p.AddArc(x, y + size - 2 * r, 2 * r, 2 * r, 90, 90);
      p.CloseFigure();
      using (SolidBrush b = new SolidBrush(MainForm.Orange)) g.FillPath(b, p);
    }
    // The stroke runs top-left, top-right, bottom-left, bottom-right across the middle 44% of the
    // width and 40% of the height, e.g. size 22 at x 14 spans x from about 20.2 to 29.8.
    float a = x + size * 0.28f, c = x + size * 0.72f, t = y + size * 0.3f, d = y + size * 0.7f;
    using (Pen w = new Pen(Color.White, size * 0.11f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
      g.DrawLines(w, new[] { new PointF(a, t), new PointF(c, t), new PointF(a, d), new PointF(c, d) });
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    Logo(g, Px(14), (Height - Px(22)) / 2f, Px(22));
    // host is rebuilt on every paint so hit-testing matches what is drawn; it stays empty whenever
    // the condition below fails.
    host = Rectangle.Empty;
    using (Font f = new Font("Microsoft YaHei UI", 13 * S, GraphicsUnit.Pixel))
    using (SolidBrush ink = new SolidBrush(MainForm.Ink)) using (SolidBrush mute = new SolidBrush(MainForm.Mute)) {
      SizeF ts = g.MeasureString(form.Text, f);
      g.DrawString(form.Text, f, ink, Px(46), (Height - ts.Height) / 2);
      Uri u;
      // The host appears only for Remote, non-popup windows whose ServerUrl parses as an absolute
      // URI.
      if (Program.Remote && !form.popup && Uri.TryCreate(Program.ServerUrl, UriKind.Absolute, out u)) {
        SizeF hs = g.MeasureString(u.Host, f);
        // Placed 12 px right of the measured title, full bar height, 4 px wider than the host
        // text.
        host = new Rectangle(Px(46) + (int)ts.Width + Px(12), 0, (int)hs.Width + Px(4), Height);
        g.DrawString(u.Host, f, hot == 3 ? ink : mute, host.X, (Height - hs.Height) / 2);
      }
    }
    for (int i = 0; i < 3; i++) {
      Rectangle r = Btn(i);
      // Only the hovered button gets a background, red for close.
      if (hot == i) using (SolidBrush b = new SolidBrush(i == 2 ? Red : Hover)) g.FillRectangle(b, r);
      float cx = r.X + r.Width / 2f, cy = r.Height / 2f, k = Px(5);
      using (Pen p = new Pen(MainForm.Ink, S)) {
        if (i == 0) g.DrawLine(p, cx - k, cy, cx + k, cy);
        else if (i == 2) { g.DrawLine(p, cx - k, cy - k, cx + k, cy + k); g.DrawLine(p, cx - k, cy + k, cx + k, cy - k); }
        else if (form.WindowState == FormWindowState.Maximized) {       // 还原：两个叠着的框
          g.DrawRectangle(p, cx - k, cy - k + Px(2), 2 * k - Px(2), 2 * k - Px(2));
          g.DrawLines(p, new[] { new PointF(cx - k + Px(2), cy - k), new PointF(cx + k, cy - k), new PointF(cx + k, cy + k - Px(2)) });
        } else g.DrawRectangle(p, cx - k, cy - k, 2 * k, 2 * k);
      }
    }
  }

  protected override void OnMouseMove(MouseEventArgs e) {
    base.OnMouseMove(e);
    int h = Hit(e.X);
    // Cursor and repaint change only when the hovered index changes, not on every move; index 3
    // gets the hand cursor.
    if (h != hot) { hot = h; Cursor = h == 3 ? Cursors.Hand : Cursors.Default; Invalidate(); }
  }
  /// <summary>
  /// Leaving the bar clears the hover so no button stays highlighted.
  /// </summary>
  protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = -1; Invalidate(); }
  protected override void OnMouseClick(MouseEventArgs e) {
    base.OnMouseClick(e);
    // Only the left button acts; the switch reuses Hit, so 1 calls ToggleMax and 3 ChangeServer,
    // and a click on caption space (-1) does nothing.
    if (e.Button != MouseButtons.Left) return;
    switch (Hit(e.X)) {
      case 0: form.WindowState = FormWindowState.Minimized; break;
      case 1: form.ToggleMax(); break;
      case 2: form.Close(); break;
      case 3: form.ChangeServer(); break;
    }
  }
  // 按钮以外回 HTTRANSPARENT（-1），让 MainForm 的 WndProc 把这里当标题栏
  protected override void WndProc(ref Message m) {
    // 0x0084 is WM_NCHITTEST; its lParam packs screen x in the low word and y in the high word,
    // each cast to short so positions left of or above the primary screen stay negative, then
    // converted to client x for OverButton.
    if (m.Msg == 0x0084 && !OverButton(PointToClient(new Point((short)((long)m.LParam & 0xFFFF), (short)(((long)m.LParam >> 16) & 0xFFFF))).X)) {
      m.Result = new IntPtr(-1); return;
    }
    base.WndProc(ref m);
  }
}
