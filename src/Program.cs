/*
 * Shows a borderless Windows Forms installer that unpacks a zip payload into a per-user program
 * folder. The same executable also runs an uninstaller, a payload self-check and a screenshot
 * preview; Main picks the mode from the command-line arguments. In the window, a Stage value
 * drives both painting and input. A 15 ms timer runs the fades and eases the progress bar toward a
 * target that the background Install call raises through a report callback. Install extracts into
 * a fresh sibling staging folder, swaps it in by rename with rollback, then writes registry
 * entries and shortcuts.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Acts as the installer window and also holds the static install and uninstall routines. All
/// layout uses fixed pixel coordinates inside the W×H client area, so the hit rectangles must stay
/// in step with what the drawing methods paint.
/// </summary>
internal class Installer : Form
{
    /// <summary>
    /// The install folder sits under the user's local application data. Staging and backup folders
    /// are created next to it as Root plus a suffix, and DeleteInstallTree and CleanLeftovers
    /// depend on that naming.
    /// </summary>
    static string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "GarneZo");
    /// <summary>
    /// Per-user uninstall entry under HKEY_CURRENT_USER. Install writes it only after a successful
    /// swap, and the clean uninstall path deletes the whole key.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarneZo";
    /// <summary>
    /// Fixed client size in pixels; every rectangle and text position in the drawing code is placed
    /// against these two values.
    /// </summary>
    const int W = 560, H = 400;
    static readonly Font TitleFont = Brand.Display(18f);
    static readonly Font BodyFont = Brand.Body(10.5f);
    static readonly Font SmallFont = Brand.Body(9.5f);
    static readonly Font LabelFont = Brand.Mono(8.25f);

    // Ready: offer install/update → Installing: staged files → Done: offer launch → Failed: retry.
    enum Stage { Ready, Installing, Done, Failed }

    /// <summary>
    /// Current step of the flow. Painting, mouse, keyboard and OnFormClosing all branch on it, and
    /// only Run changes it, on the UI thread.
    /// </summary>
    Stage stage = Stage.Ready;
    /// <summary>
    /// Computed once when the form is built. An existing main executable makes this run an update,
    /// which changes titles, button text, the confirmation prompt and where the startup switch gets
    /// its initial value.
    /// </summary>
    readonly bool updating = File.Exists(Path.Combine(Root, "GarneZo.exe"));
    /// <summary>
    /// Whether to register a startup entry. Fresh installs default to on. Run copies it into a
    /// local before starting Install, so the worker never reads this field.
    /// </summary>
    bool startup = true;
    /// <summary>
    /// progress is the drawn fraction and target the highest fraction reported so far. Animate
    /// closes 12% of the gap between them on each tick.
    /// </summary>
    float progress, target;
    string status = "";
    string failure = "";
    /// <summary>
    /// Phase text written by the worker thread through the phase callback and read by DrawProgress
    /// on the UI thread, hence volatile. Run also passes it with failure reports, so a failure
    /// names the step it happened in.
    /// </summary>
    volatile string operation = "Preparando…";
    /// <summary>
    /// Minimum free bytes CheckRoom requires: 1,000,000,000, which its error message rounds to 1
    /// GB.
    /// </summary>
    const long RoomNeeded = 1000000000L;

    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Drives Animate, which also requests every repaint. It stops only when the closing fade ends,
    /// or at once in preview mode.
    /// </summary>
    readonly System.Windows.Forms.Timer frame = new System.Windows.Forms.Timer { Interval = 15 };
    /// <summary>
    /// Start times in seconds on the clock. doneAt drives the check mark, closingAt the fade-out
    /// (negative means not closing), toggledAt the switch slide. The -10 start puts the first
    /// toggle frame long past its 0.28 s slide.
    /// </summary>
    double doneAt = -1, closingAt = -1, toggledAt = -10.0;
    /// <summary>
    /// pressed marks a left press that began on the main button. dragging marks a left press
    /// elsewhere that is moving the borderless window.
    /// </summary>
    bool pressed, dragging;
    /// <summary>
    /// (-1,-1) lies outside every hit rectangle, so no hover is drawn until the pointer enters.
    /// </summary>
    Point dragFrom, mouse = new Point(-1, -1);

    /// <summary>
    /// Hit rectangles shared by painting and mouse handling. ToggleRow is wider than ToggleRect, so
    /// a click on the switch label flips it too.
    /// </summary>
    Rectangle ButtonRect { get { return new Rectangle(332, 324, 196, 44); } }
    Rectangle ToggleRect { get { return new Rectangle(32, 252, 40, 22); } }
    Rectangle ToggleRow { get { return new Rectangle(32, 246, 400, 44); } }
    Rectangle CloseRect { get { return new Rectangle(W - 46, 14, 32, 32); } }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    public Installer()
    {
        Text = "Instalar GarneZo";
        ClientSize = new Size(W, H);
        // With no system border, this class draws the outline and close box and handles window
        // dragging itself.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Brand.Bg;
        DoubleBuffered = true;
        // The window starts fully transparent, and Animate raises Opacity to 1 over the first 0.28
        // s.
        Opacity = 0;
        // Uses the drawn brand mark as a fallback icon. The embedded icon resource below replaces
        // it when present, and a failure in either step keeps whatever icon is already set.
        try { Icon = Brand.MarkIcon(64); } catch (Exception) { }
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        try
        {
            // The icon resource is loaded at 48×48. Clone gives the form its own Icon, because app
            // is disposed at the end of the using.
            using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("GarneZoIcon"))
                if (icon != null)
                    using (Icon app = new Icon(icon, 48, 48))
                        Icon = (Icon)app.Clone();
        }
        catch (Exception) { }
        // On update, the switch mirrors whether the Run key already holds the startup value; a
        // fresh install keeps the default of on.
        if (updating)
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                startup = run != null && run.GetValue("GarneZo") != null;
        }
        // A non-empty status shows in the bottom-left line from the first frame.
        status = updating ? "Tu biblioteca y tus modelos se conservan." : "";
        frame.Tick += delegate { Animate(); };
        frame.Start();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Asks DWM for small rounded corners; errors are ignored so older Windows without this
        // attribute still open the window.
        try { int corners = 3; DwmSetWindowAttribute(Handle, 33, ref corners, 4); } catch (Exception) { }
    }

    double Now { get { return clock.Elapsed.TotalSeconds; } }

    /// <summary>
    /// Each tick either fades out during a close or fades in until opaque, then eases progress and
    /// repaints. Example: with target 0.6 and progress 0, one tick gives 0.072 and the next 0.135.
    /// </summary>
    void Animate()
    {
        double t = Now;
        if (closingAt >= 0)
        {
            // Example: 0.1 s after CloseSoftly, p = 0.5 and opacity is 0.5. At 0.2 s the timer
            // stops and Close runs, which OnFormClosing allows because the stage is then not
            // Installing.
            double p = (t - closingAt) / 0.2;
            if (p >= 1) { frame.Stop(); Close(); return; }
            Opacity = 1 - p;
        }
        else if (Opacity < 1) Opacity = Math.Min(1.0, t / 0.28);
        progress += (target - progress) * 0.12f;
        Invalidate();
    }

    /// <summary>
    /// Starts the fade only once. It is ignored while installing, so Escape and the close box
    /// cannot interrupt Install.
    /// </summary>
    void CloseSoftly()
    {
        if (closingAt < 0 && stage != Stage.Installing) closingAt = Now;
    }

    /// <summary>
    /// Redraws the whole window from current state on every tick. The outline and close box are
    /// drawn before the translate so they stay still, while everything after it slides during the
    /// entrance.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        double t = Now;
        float enter = Brand.EaseOut((float)(t / 0.28));
        // The entrance offset starts at 8 px and falls to 0 as the eased value reaches 1.
        float slide = (1f - enter) * 8f;

        // The half-pixel inset keeps the 1 px outline inside the client area.
        using (GraphicsPath edge = Brand.Rounded(new RectangleF(0.5f, 0.5f, W - 1f, H - 1f), 4f))
        using (Pen line = new Pen(Brand.Line2))
            g.DrawPath(line, edge);

        // The close box loses its hover and is drawn dimmed while installing, matching CloseSoftly
        // ignoring it then.
        bool over = CloseRect.Contains(mouse) && stage != Stage.Installing;
        if (over)
            using (GraphicsPath hover = Brand.Rounded(CloseRect, 2f))
            using (SolidBrush chip = new SolidBrush(Brand.Surface2))
                g.FillPath(chip, hover);
        using (Pen cross = new Pen(stage == Stage.Installing ? Brand.Line3 : over ? Brand.Text : Brand.Muted, 1.5f))
        {
            Rectangle c = CloseRect;
            // k insets the cross from each corner of the 32 px box, leaving a 10 px X.
            float k = 11f;
            g.DrawLine(cross, c.X + k, c.Y + k, c.Right - k, c.Bottom - k);
            g.DrawLine(cross, c.Right - k, c.Y + k, c.X + k, c.Bottom - k);
        }

        g.TranslateTransform(0, slide);

        using (GraphicsPath mark = Brand.Mark(32, 30, 28))
        using (SolidBrush text = new SolidBrush(Brand.Text))
            g.FillPath(text, mark);

        using (SolidBrush muted = new SolidBrush(Brand.Muted))
        {
            Brand.DrawLabel(g, "Windows 10 y 11", LabelFont, muted, 74f, 39f);
        }
        using (SolidBrush text = new SolidBrush(Brand.Text))
            g.DrawString(updating ? "Actualizar GarneZo" : "GarneZo para Windows",
                         TitleFont, text, 28f, 70f);

        using (GraphicsPath card = Brand.Rounded(new RectangleF(32, 116, W - 64, 122), 4f))
        using (SolidBrush fill = new SolidBrush(Brand.Surface))
            g.FillPath(fill, card);

        // Body text chosen by stage: the failure message, the finished message, or the
        // introduction for Ready and Installing.
        string info = stage == Stage.Failed
                    ? failure
                    : (stage == Stage.Done
                        ? "Listo. GarneZo quedó " + (updating ? "actualizado" : "instalado")
                          + ". Desde su logo lo abrís, reiniciás o desinstalás."
                        : "Procesá y guardá tus videos en esta PC. Tu cuenta y el editor están en clips.example.\n\nQueda junto al reloj. Necesita internet para la IA.");
        using (SolidBrush bodyBrush = new SolidBrush(stage == Stage.Failed ? Brand.Danger : Brand.Muted))
            g.DrawString(info, BodyFont, bodyBrush, new RectangleF(48, 130, W - 96, 100));

        // Toggle and progress share the same band below the card, so only one appears. The toggle
        // shows in exactly the stages where clicks and Space can flip it.
        if (stage == Stage.Ready || stage == Stage.Failed) DrawToggle(g, t);
        if (stage == Stage.Installing || stage == Stage.Done) DrawProgress(g, t);
        if (stage == Stage.Done) DrawCheck(g, t);

        // The status area is 284 px wide starting at x 32, so it ends before the button at x 332.
        if (status.Length > 0)
            using (SolidBrush text = new SolidBrush(stage == Stage.Failed ? Brand.Danger : Brand.Muted))
            using (StringFormat middle = new StringFormat { LineAlignment = StringAlignment.Center })
                g.DrawString(status, SmallFont, text, new RectangleF(32, H - 76, 284, 44), middle);

        DrawButton(g);

        g.ResetTransform();
    }

    /// <summary>
    /// knob is the switch position from 0 (off) to 1 (on). Because toggledAt is reset on each flip,
    /// it eases from the old side to the new: turning on runs p from 0 to 1, and turning off runs 1
    /// - p.
    /// </summary>
    void DrawToggle(Graphics g, double t)
    {
        Rectangle box = ToggleRect;
        float p = Brand.EaseOut((float)((t - toggledAt) / 0.28));
        float knob = startup ? p : 1f - p;
        using (GraphicsPath track = Brand.Rounded(box, 2f))
        using (SolidBrush fill = new SolidBrush(Brand.Mix(Brand.Surface3, Brand.Accent, knob)))
            g.FillPath(fill, track);
        float size = box.Height - 6f;
        // Example: the track is 40×22, so the thumb is 16 px and travels 40 - 16 - 6 = 18 px, from
        // x 35 to x 53.
        float x = box.X + 3 + (box.Width - size - 6f) * knob;
        using (GraphicsPath thumb = Brand.Rounded(new RectangleF(x, box.Y + 3, size, size), 1f))
        using (SolidBrush fill = new SolidBrush(Brand.Mix(Brand.Text, Brand.AccentInk, knob)))
            g.FillPath(fill, thumb);

        using (SolidBrush ink = new SolidBrush(Brand.Text))
            g.DrawString("Abrir al iniciar Windows", BodyFont, ink, box.Right + 12, box.Y + 1);
    }

    void DrawProgress(Graphics g, double t)
    {
        RectangleF track = new RectangleF(32, 253, W - 64, 4);
        using (SolidBrush back = new SolidBrush(Brand.Surface2))
            g.FillRectangle(back, track);
        // The bar is at least 4 px so something shows at 0%, and it is capped at full width.
        // Example: progress 0.5 on the 496 px track draws 248 px.
        float width = Math.Max(4f, track.Width * Math.Min(1f, progress));
        using (SolidBrush bar = new SolidBrush(Brand.Accent))
        {
            g.FillRectangle(bar, track.X, track.Y, width, track.Height);
            if (stage == Stage.Installing)
            {
                // The leading-edge marker is clamped 1 px inside the track end so it never runs
                // past the track at 100%.
                float x = Math.Min(track.Right - 1f, track.X + width);
                g.FillRectangle(bar, x - 1f, track.Y - 5f, 2f, track.Height + 10f);
                g.FillRectangle(bar, x - 4f, track.Y - 11f, 8f, 8f);
            }
        }
        string line = stage == Stage.Done ? (updating ? "Actualizado" : "Instalado") : operation;
        using (SolidBrush muted = new SolidBrush(Brand.Muted))
            g.DrawString(line, SmallFont, muted, new RectangleF(32, 268, W - 132, 44));
        using (SolidBrush text = new SolidBrush(Brand.Text))
        {
            // The first DrawLabel call passes no brush, and its returned width is used to
            // right-align the percentage 32 px from the window edge.
            string n = (int)Math.Round(Math.Min(1f, progress) * 100) + "%";
            float w = Brand.DrawLabel(g, n, LabelFont, null, 0, 0);
            Brand.DrawLabel(g, n, LabelFont, text, W - 32 - w, 272);
        }
    }

    /// <summary>
    /// The badge fades in with p while the tick draws in two strokes: the first half of p draws
    /// a→b, the second half b→d. Example: p = 0.75 gives p1 = 1 (first stroke complete) and p2 =
    /// 0.5 (second stroke halfway).
    /// </summary>
    void DrawCheck(Graphics g, double t)
    {
        float p = Brand.EaseOut((float)((t - doneAt) / 0.28));
        PointF c = new PointF(W - 44, H - 98);
        using (GraphicsPath badge = Brand.Rounded(new RectangleF(c.X - 12, c.Y - 12, 24, 24), 2f))
        using (SolidBrush fill = new SolidBrush(Color.FromArgb((int)(255 * p), Brand.Accent)))
            g.FillPath(fill, badge);
        PointF a = new PointF(c.X - 5.5f, c.Y);
        PointF b = new PointF(c.X - 1.5f, c.Y + 4f);
        PointF d = new PointF(c.X + 6f, c.Y - 4.5f);
        using (Pen mark = new Pen(Brand.AccentInk, 2.2f)
        {
            StartCap = LineCap.Square, EndCap = LineCap.Square, LineJoin = LineJoin.Miter
        })
        {
            float p1 = Math.Min(1f, p * 2f), p2 = Math.Max(0f, p * 2f - 1f);
            g.DrawLine(mark, a, new PointF(a.X + (b.X - a.X) * p1, a.Y + (b.Y - a.Y) * p1));
            if (p2 > 0) g.DrawLine(mark, b, new PointF(b.X + (d.X - b.X) * p2, b.Y + (d.Y - b.Y) * p2));
        }
    }

    void DrawButton(Graphics g)
    {
        Rectangle r = ButtonRect;
        bool working = stage == Stage.Installing;
        bool over = r.Contains(mouse) && !working;
        // The face sinks 1 px on each side only while a press is held and the pointer is still
        // over the button.
        float sink = (pressed && over) ? 1f : 0f;
        RectangleF face = new RectangleF(r.X + sink, r.Y + sink, r.Width - sink * 2f, r.Height - sink * 2f);
        using (GraphicsPath back = Brand.Rounded(face, 2f))
        using (SolidBrush fill = new SolidBrush(working ? Brand.Surface2 : (over ? Brand.Accent2 : Brand.Accent)))
            g.FillPath(fill, back);

        string label = stage == Stage.Done ? "Abrir GarneZo"
                     : stage == Stage.Failed ? "Reintentar"
                     : working ? (updating ? "Actualizando…" : "Instalando…")
                     : (updating ? "Actualizar GarneZo" : "Instalar GarneZo");
        using (SolidBrush ink = new SolidBrush(working ? Brand.Faint : Brand.AccentInk))
        {
            // As with the percentage, a brushless call measures the label so it can be centred,
            // with a 1 px downward nudge.
            float w = Brand.DrawLabel(g, label, LabelFont, null, 0, 0);
            float lh = LabelFont.GetHeight(g);
            Brand.DrawLabel(g, label, LabelFont, ink, face.X + (face.Width - w) / 2f,
                            face.Y + (face.Height - lh) / 2f + 1f);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // During a drag the window moves by the pointer's offset from the press point. Since e is
        // in client coordinates and the window moves with the pointer, dragFrom stays valid, and
        // hover state is not updated.
        if (dragging) { Location = new Point(Location.X + e.X - dragFrom.X, Location.Y + e.Y - dragFrom.Y); return; }
        mouse = e.Location;
        // The hand cursor covers exactly the areas OnMouseUp acts on in the current stage.
        bool hand = ButtonRect.Contains(mouse) && stage != Stage.Installing
                 || CloseRect.Contains(mouse) && stage != Stage.Installing
                 || ToggleRow.Contains(mouse) && (stage == Stage.Ready || stage == Stage.Failed);
        Cursor = hand ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving the window clears hover and cancels a pending button press.
        mouse = new Point(-1, -1);
        pressed = false;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        if (ButtonRect.Contains(e.Location)) { pressed = true; return; }
        // Presses on the close box or the toggle row do nothing here and act on release. Any other
        // left press outside the button starts a window drag.
        if (CloseRect.Contains(e.Location) || ToggleRow.Contains(e.Location)) return;
        dragging = true;
        dragFrom = e.Location;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // A button tap counts only if the press began on the button and the release lands on it.
        // Releasing always ends a drag.
        bool tap = pressed && ButtonRect.Contains(e.Location);
        pressed = false;
        dragging = false;
        if (e.Button != MouseButtons.Left) return;
        // The close box is checked first, then the toggle row, which only flips in Ready or
        // Failed.
        if (CloseRect.Contains(e.Location)) CloseSoftly();
        else if (ToggleRow.Contains(e.Location) && (stage == Stage.Ready || stage == Stage.Failed))
        { startup = !startup; toggledAt = Now; }
        else if (tap) Run();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) CloseSoftly();
        // Enter stands in for the button in every stage; Run itself returns early while
        // installing.
        if (e.KeyCode == Keys.Return) Run();
        if (e.KeyCode == Keys.Space && (stage == Stage.Ready || stage == Stage.Failed))
        { startup = !startup; toggledAt = Now; }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Refuses any close request while files are being replaced. This includes the fade's own
        // Close, which CloseSoftly never starts in that stage anyway.
        if (stage == Stage.Installing) e.Cancel = true;
        else base.OnFormClosing(e);
    }

    /// <summary>
    /// Runs on the UI thread from a click or Enter. In Done it launches the installed app and fades
    /// out. Otherwise it asks for confirmation on updates, then awaits Install on a pool thread and
    /// resumes on the UI thread to set Done or Failed, so Retry simply calls it again.
    /// </summary>
    async void Run()
    {
        if (stage == Stage.Installing) return;
        if (stage == Stage.Done)
        {
            try { Process.Start(new ProcessStartInfo(Path.Combine(Root, "GarneZo.exe")) { UseShellExecute = true }); }
            catch (Exception) { }
            CloseSoftly();
            return;
        }
        if (updating && MessageBox.Show(
                "GarneZo se reinicia: esperá a que terminen los clips en curso. ¿Actualizar ahora?",
                "Actualizar GarneZo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        stage = Stage.Installing;
        status = "";
        progress = 0f;
        target = 0.02f;
        // The startup choice is copied into a local so the worker gets a fixed value.
        bool auto = startup;
        int lastReported = -1;
        try
        {
            await Task.Run(() => Install(auto, delegate(int value)
            {
                // Drops reports that are not above the last one and posts the rest to the UI
                // thread, where target only grows. Example: reports 30, 30, 25, 31 post only 30
                // and 31.
                if (value <= lastReported) return;
                lastReported = value;
                BeginInvoke(new Action(delegate { target = Math.Max(target, value / 100f); }));
            }, delegate(string text) { operation = text; }));
            // Success sets target to 1 and starts the check-mark animation from doneAt. It then
            // launches the app once, ignoring launch errors.
            target = 1f;
            doneAt = Now;
            stage = Stage.Done;
            status = "Se abre junto al reloj.";
            try { Process.Start(new ProcessStartInfo(Path.Combine(Root, "GarneZo.exe")) { UseShellExecute = true }); }
            catch (Exception) { }
        }
        catch (Exception error)
        {
            // Failed brings back the toggle and a Reintentar button. GetBaseException yields the
            // innermost message, which is shown in the card and sent with the phase text through
            // FailureReport.Send.
            stage = Stage.Failed;
            failure = error.GetBaseException().Message;
            status = "No se pudo instalar.";
            FailureReport.Send("install", failure, operation);
        }
    }

    /// <summary>
    /// Returns the embedded zip resource when it exists. Otherwise it reads three lines from the
    /// release resource: URL, byte size, and a third value passed on as sha. It rejects URLs
    /// outside a fixed prefix, and opens the file path returned by PayloadDownload.Fetch from the
    /// installer cache folder.
    /// </summary>
    static Stream OpenPayload(Action<int> report, Action<string> phase)
    {
        Stream embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("GarneZoPayload");
        if (embedded != null) return embedded;
        using (Stream release = Assembly.GetExecutingAssembly().GetManifestResourceStream("GarneZoRelease"))
        using (StreamReader reader = new StreamReader(release))
        {
            string url = reader.ReadLine();
            // A missing or malformed size line throws here, which Run reports as an install
            // failure.
            long size = long.Parse(reader.ReadLine());
            string sha = reader.ReadLine();
            if (!url.StartsWith("https://clips.example/downloads/", StringComparison.Ordinal))
                throw new IOException("Servidor de descarga inválido.");
            string cache = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarneZo", "installer-cache");
            return File.OpenRead(PayloadDownload.Fetch(url, size, sha, cache,
                delegate(long bytes)
                {
                    // Sizes are shown in whole megabytes by integer division: 1,234,567 bytes
                    // shows as 1.
                    phase(bytes >= size ? "Verificando descarga…"
                        : "Descargando… " + (bytes / 1000000) + " / " + (size / 1000000) + " MB");
                    // The download fills 0–60 of the bar. Example: 300 MB of 600 MB reports 30.
                    report((int)(bytes * 60 / size));
                }));
        }
    }

    /// <summary>
    /// Skips the check when the drive cannot be queried, so only a measured shortage blocks
    /// installation. Example: 500,000,000 free bytes throws with "quedan 500 MB".
    /// </summary>
    static void CheckRoom()
    {
        // The path root is the drive root, with the trailing backslash trimmed for the message.
        string drive = Path.GetPathRoot(Root);
        long free;
        try { free = new DriveInfo(drive).AvailableFreeSpace; }
        catch (ArgumentException) { return; }
        catch (IOException) { return; }
        catch (UnauthorizedAccessException) { return; }
        if (free < RoomNeeded)
            throw new IOException("Falta espacio en " + drive.TrimEnd('\\') + " (hace falta 1 GB, quedan "
                                  + free / 1000000 + " MB). Liberá espacio y tocá Reintentar.");
    }

    /// <summary>
    /// Runs on the worker thread in a fixed order: 64-bit check, free space, extraction into
    /// staging, required-file check, folder swap, then registry, shortcuts, cleanup and the final
    /// 100. Any exception before the swap completes skips all registration.
    /// </summary>
    static void Install(bool startup, Action<int> report, Action<string> phase)
    {
        if (!Environment.Is64BitOperatingSystem) throw new Exception("Se necesita Windows de 64 bits.");
        CheckRoom();
        // The staging folder is a sibling of Root, so the later Directory.Move is a rename on one
        // volume. The GUID keeps each attempt's folder unique.
        string staged = Root + ".stage-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staged);
        try
        {
            using (Stream input = OpenPayload(report, phase))
            using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read))
            {
                long total = 0;
                // Sums uncompressed entry sizes so extraction progress can be computed per byte
                // written.
                foreach (ZipArchiveEntry item in archive.Entries) total += item.Length;
                long copied = 0;
                phase("Instalando archivos…");
                // A downloaded payload fills 60–90 % of the bar; an embedded one owns the whole 0–90 %.
                bool downloaded = Assembly.GetExecutingAssembly().GetManifestResourceInfo("GarneZoPayload") == null;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Resolves each entry against staging and refuses any that lands outside it.
                    // The appended separator stops a sibling such as "<staged>x" from passing the
                    // prefix test.
                    string destination = Path.GetFullPath(Path.Combine(staged, entry.FullName));
                    if (!destination.StartsWith(staged + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Archivo inválido.");
                    // Zip directory entries end with "/" and only need their folder created.
                    if (entry.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (Stream source = entry.Open())
                    using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 131072, FileOptions.SequentialScan))
                    {
                        byte[] buffer = new byte[131072];
                        int n;
                        while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, n);
                            copied += n;
                            // Example: for a downloaded payload with 200 MB total, after 100 MB
                            // copied it reports 60 + 15 = 75; an embedded one reports 45. Max(1,
                            // total) avoids dividing by zero when every entry is empty.
                            report((downloaded ? 60 : 0) + (int)(copied * (downloaded ? 30 : 90) / Math.Max(1L, total)));
                        }
                    }
                }
            }
            // The same four names that --verify checks; a payload lacking any of them never
            // replaces the existing install.
            foreach (string file in new[] { "GarneZo.exe", "GarneZoService.exe", "Uninstall.exe", "GarneZo.ico" })
                if (!File.Exists(Path.Combine(staged, file))) throw new Exception("El instalador está incompleto.");
            phase("Finalizando…");
            ReplaceInstallation(staged);
        }
        finally
        {
            // Removes staging if the swap did not move it. Errors are ignored because
            // CleanLeftovers later sweeps ".stage-*" folders.
            try { if (Directory.Exists(staged)) DeleteInstallTree(staged); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // UninstallString runs Uninstall.exe with --uninstall, which Main routes to the two-stage
        // uninstall.
        using (RegistryKey uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            uninstall.SetValue("DisplayName", "GarneZo");
            uninstall.SetValue("DisplayVersion", "2.1.11");
            uninstall.SetValue("Publisher", "GarneZo");
            uninstall.SetValue("InstallLocation", Root);
            uninstall.SetValue("DisplayIcon", Path.Combine(Root, "GarneZo.ico"));
            uninstall.SetValue("URLInfoAbout", "https://clips.example/");
            uninstall.SetValue("UninstallString", "\"" + Path.Combine(Root, "Uninstall.exe") + "\" --uninstall");
            uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
            uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            // Startup entries launch the main executable with --background. Turning the option off
            // removes the value without error if it is absent.
            if (startup) run.SetValue("GarneZo", "\"" + Path.Combine(Root, "GarneZo.exe") + "\" --background");
            else run.DeleteValue("GarneZo", false);
        }
        // Shortcut failures are ignored, since the app is already installed. An older .url desktop
        // shortcut is removed in favour of the .lnk.
        try
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string url = Path.Combine(desktop, "GarneZo.url");
            if (File.Exists(url)) File.Delete(url);
            CreateShortcut(Path.Combine(desktop, "GarneZo.lnk"), "GarneZo.exe", "");
        }
        catch (Exception) { }
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "GarneZo");
            Directory.CreateDirectory(folder);
            CreateShortcut(Path.Combine(folder, "GarneZo.lnk"), "GarneZo.exe", "");
            CreateShortcut(Path.Combine(folder, "Desinstalar GarneZo.lnk"), "Uninstall.exe", "--uninstall");
        }
        catch (Exception) { }
        CleanLeftovers();
        report(100);
    }

    /// <summary>
    /// Deletes the download cache and any ".previous-*" or ".stage-*" siblings left by earlier
    /// runs. Each failure is ignored, so cleanup never fails an install or uninstall.
    /// </summary>
    static void CleanLeftovers()
    {
        try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarneZo", "installer-cache"), true); }
        catch (Exception) { }
        foreach (string pattern in new[] { ".previous-*", ".stage-*" })
            try
            {
                // Example: with Root at …\Programs\<name>, this lists folders in …\Programs
                // matching "<name>.stage-*", and DeleteInstallTree checks each again.
                foreach (string directory in Directory.GetDirectories(Path.GetDirectoryName(Root), Path.GetFileName(Root) + pattern))
                    try { DeleteInstallTree(directory); }
                    catch (Exception) { }
            }
            catch (Exception) { }
    }

    /// <summary>
    /// Recursive delete that only accepts Root itself or a ".stage-" or ".previous-" folder beside
    /// it; any other path throws before anything is removed.
    /// </summary>
    static void DeleteInstallTree(string path)
    {
        string full = Path.GetFullPath(path);
        if (!string.Equals(full, Root, StringComparison.OrdinalIgnoreCase)
            && !full.StartsWith(Root + ".stage-", StringComparison.OrdinalIgnoreCase)
            && !full.StartsWith(Root + ".previous-", StringComparison.OrdinalIgnoreCase))
            throw new Exception("Ruta de instalación inválida.");
        // The prefix test alone would also accept a nested path such as "<Root>.stage-x\inner";
        // the parent check pins the folder to one level.
        if (Path.GetDirectoryName(full) != Path.GetDirectoryName(Root))
            throw new Exception("Ruta fuera de la instalación.");
        Directory.Delete(full, true);
    }

    /// <summary>
    /// Builds a .lnk through the WScript.Shell COM object by late binding. Target, icon and working
    /// directory are all taken relative to Root. The finally releases both COM objects even if a
    /// property setter or Save throws.
    /// </summary>
    static void CreateShortcut(string path, string target, string arguments)
    {
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        object link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        try
        {
            foreach (string[] item in new[]
            {
                new[] { "TargetPath", Path.Combine(Root, target) },
                new[] { "Arguments", arguments },
                new[] { "WorkingDirectory", Root },
                new[] { "IconLocation", Path.Combine(Root, "GarneZo.ico") }
            })
                link.GetType().InvokeMember(item[0], BindingFlags.SetProperty, null, link, new object[] { item[1] });
            link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
        finally
        {
            Marshal.FinalReleaseComObject(link);
            Marshal.FinalReleaseComObject(shell);
        }
    }

    // Asks a running service to close through a marker file, then ends every process
    // started from the installed tree.
    static void StopOwnProcesses(string why)
    {
        // First pass: notes whether a service process is running from under Root. Processes whose
        // MainModule cannot be read are treated as not belonging to the install.
        bool serviceRunning = false;
        foreach (Process process in Process.GetProcessesByName("GarneZoService"))
            using (process)
                try
                {
                    serviceRunning |= Path.GetFullPath(process.MainModule.FileName).StartsWith(
                        Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                }
                catch (System.ComponentModel.Win32Exception) { }
                catch (InvalidOperationException) { }

        // Writes the reason to closing.txt, then polls every 100 ms for up to 3 s for the file to
        // disappear, and deletes it afterwards either way.
        if (serviceRunning)
        {
            string closing = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarneZo", "logs", "closing.txt");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(closing));
                File.WriteAllText(closing, why);
                DateTime deadline = DateTime.Now.AddSeconds(3);
                while (File.Exists(closing) && DateTime.Now < deadline) Thread.Sleep(100);
            }
            catch (Exception) { }
            try { File.Delete(closing); }
            catch (Exception) { }
        }

        // Second pass ends every process whose executable lies under Root, skipping the current
        // process, which may itself run from there.
        int self = Process.GetCurrentProcess().Id;
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                if (process.Id == self) continue;
                bool ours = false;
                try
                {
                    ours = Path.GetFullPath(process.MainModule.FileName).StartsWith(
                        Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                }
                catch (System.ComponentModel.Win32Exception) { }
                catch (InvalidOperationException) { }
                if (!ours) continue;

                // For the service, the reason is also written to last-stop.txt before it is
                // killed.
                if (process.ProcessName.Equals("GarneZoService", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarneZo", "logs");
                        Directory.CreateDirectory(logDir);
                        File.WriteAllText(Path.Combine(logDir, "last-stop.txt"), why);
                    }
                    catch (Exception) { }
                }
                try
                {
                    // taskkill /T /F ends the process and its child tree. If either wait exceeds
                    // 10 s, the IOException message becomes the failure text the user sees. An
                    // InvalidOperationException from a process that is already gone is ignored.
                    using (Process killer = Process.Start(new ProcessStartInfo("taskkill.exe", "/PID " + process.Id + " /T /F")
                        { UseShellExecute = false, CreateNoWindow = true }))
                        if (!killer.WaitForExit(10000))
                            throw new IOException("GarneZo se está cerrando. Esperá unos segundos y tocá Reintentar.");
                    if (!process.WaitForExit(10000))
                        throw new IOException("GarneZo se está cerrando. Esperá unos segundos y tocá Reintentar.");
                }
                catch (InvalidOperationException) { }
            }
        }
    }

    /// <summary>
    /// Retries a folder rename while the error looks like a lock. Other IOExceptions rethrow at
    /// once. Example: attempts 0–40 give 41 tries with 40 pauses of 250 ms, about 10 s, before the
    /// final message.
    /// </summary>
    static void MoveWithRetry(string source, string destination)
    {
        for (int attempt = 0; ; attempt++)
        {
            try { Directory.Move(source, destination); return; }
            catch (IOException error)
            {
                // The low 16 bits of HResult hold the Win32 error code; only the three listed
                // codes count as locked.
                int code = error.HResult & 0xFFFF;
                bool locked = code == 5 || code == 32 || code == 33;
                if (!locked) throw;
                if (attempt >= 40) break;
            }
            catch (UnauthorizedAccessException)
            {
                if (attempt >= 40) break;
            }
            Thread.Sleep(250);
        }
        throw new IOException("Otro programa está usando los archivos de GarneZo. Cerrá los otros instaladores y sus carpetas, y tocá Reintentar. Si sigue, reiniciá Windows y volvé a instalar.");
    }

    /// <summary>
    /// Stops running processes, moves the current install aside, then moves staging into Root. If
    /// the second move fails, the old folder is moved back before rethrowing, so Root is never left
    /// empty by a failed swap.
    /// </summary>
    static void ReplaceInstallation(string staged)
    {
        StopOwnProcesses("update");
        string previous = Root + ".previous-" + Guid.NewGuid().ToString("N");
        bool had = Directory.Exists(Root);
        if (had) MoveWithRetry(Root, previous);
        try
        {
            MoveWithRetry(staged, Root);
        }
        catch
        {
            if (had) MoveWithRetry(previous, Root);
            throw;
        }
        if (had)
        {
            // Backup deletion errors are ignored; CleanLeftovers sweeps ".previous-*" folders
            // later.
            try { DeleteInstallTree(previous); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    [STAThread]
    static void Main(string[] args)
    {
        // Renders the first frame to a PNG. The timer is stopped so no fade or close runs, and
        // CreateControl creates the handle before DrawToBitmap.
        if (args.Length == 2 && args[0] == "--preview")
        {
            // Deterministic screenshots without a display capture or a live installation.
            Application.EnableVisualStyles();
            using (Installer view = new Installer())
            using (Bitmap bitmap = new Bitmap(W, H))
            {
                view.frame.Stop();
                view.CreateControl();
                view.DrawToBitmap(bitmap, new Rectangle(0, 0, W, H));
                bitmap.Save(Path.GetFullPath(args[1]), ImageFormat.Png);
            }
            return;
        }

        // Exit codes: 0 when every entry reads, 2 when a required file is missing, 3 on any
        // exception, including a corrupt entry or failed download.
        if (Array.IndexOf(args, "--verify") >= 0)
        {
            // Opens the payload the way an install does and reads every entry, without
            // touching the machine.
            try
            {
                using (Stream input = OpenPayload(delegate(int n) { }, delegate(string text) { }))
                using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read))
                {
                    if (archive.GetEntry("GarneZoService.exe") == null
                        || archive.GetEntry("GarneZo.exe") == null
                        || archive.GetEntry("Uninstall.exe") == null
                        || archive.GetEntry("GarneZo.ico") == null)
                        Environment.Exit(2);
                    foreach (ZipArchiveEntry item in archive.Entries)
                        using (Stream source = item.Open()) source.CopyTo(Stream.Null);
                }
                Environment.Exit(0);
            }
            catch { Environment.Exit(3); }
            return;
        }

        Application.EnableVisualStyles();
        // Uninstall runs when either flag is given or when this executable is named Uninstall.exe.
        if (Array.IndexOf(args, "--uninstall") >= 0 || Array.IndexOf(args, "--uninstall-clean") >= 0
            || string.Equals(Path.GetFileName(Assembly.GetExecutingAssembly().Location), "Uninstall.exe", StringComparison.OrdinalIgnoreCase))
        {
            // First stage: confirm, copy this executable to a temp file and relaunch the copy with
            // --uninstall-clean. The process that deletes Root then does not run from inside it.
            if (Array.IndexOf(args, "--uninstall-clean") < 0)
            {
                if (MessageBox.Show("¿Desinstalar GarneZo? Tus videos, clips y modelos se conservan.",
                    "GarneZo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                string copy = Path.Combine(Path.GetTempPath(), "GarneZo-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Assembly.GetExecutingAssembly().Location, copy);
                Process.Start(new ProcessStartInfo(copy, "--uninstall-clean") { UseShellExecute = false, CreateNoWindow = true });
            }
            else
            {
                // Second stage: stop processes, remove the startup value and uninstall key, delete
                // the shortcuts, then delete Root.
                StopOwnProcesses("uninstall");
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    if (run != null) run.DeleteValue("GarneZo", false);
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                foreach (string shortcut in new[] { "GarneZo.url", "GarneZo.lnk" })
                {
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), shortcut);
                    if (File.Exists(path)) File.Delete(path);
                }
                string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "GarneZo");
                foreach (string shortcut in new[] { "GarneZo.lnk", "Desinstalar GarneZo.lnk" })
                {
                    string path = Path.Combine(startMenu, shortcut);
                    if (File.Exists(path)) File.Delete(path);
                }
                // The Start menu folder is removed only when nothing else is left in it.
                if (Directory.Exists(startMenu) && Directory.GetFileSystemEntries(startMenu).Length == 0) Directory.Delete(startMenu);
                try
                {
                    // Loops until Root is gone. After the 21st failed attempt, 250 ms apart, the
                    // error reaches the message box and cleanup stops.
                    for (int attempt = 0; Directory.Exists(Root); attempt++)
                    {
                        try { DeleteInstallTree(Root); }
                        catch (IOException) { if (attempt >= 20) throw; Thread.Sleep(250); }
                        catch (UnauthorizedAccessException) { if (attempt >= 20) throw; Thread.Sleep(250); }
                    }
                }
                catch (Exception error)
                {
                    MessageBox.Show("No se pudo quitar toda la app: " + error.Message, "GarneZo");
                    return;
                }
                CleanLeftovers();
                MessageBox.Show("GarneZo se desinstaló. Tus archivos se conservan.");
            }
            return;
        }
        // Only one installer window per user at a time.
        bool first;
        // The mutex name is per user in the Local namespace, and WaitOne(0) tests ownership
        // without waiting.
        using (Mutex guard = new Mutex(false, @"Local\GarneZo-Installer-" + Environment.UserName))
        {
            try { first = guard.WaitOne(0); }
            catch (AbandonedMutexException) { first = true; }   // the previous try died, its lock is there
            if (!first)
            {
                MessageBox.Show("Ya hay un instalador de GarneZo abierto. Usá esa ventana.",
                    "GarneZo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The mutex is released by the same thread that acquired it, once the window has
            // closed.
            try { Application.Run(new Installer()); }
            finally { guard.ReleaseMutex(); }
        }
    }
}
