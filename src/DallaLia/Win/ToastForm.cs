/*
 * Shows a small borderless, topmost hint near the bottom centre of the owner's screen and hides it
 * after a given time. It is created once and reused: each Display call updates the text, size and
 * position and restarts the hide timer.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DallaLia.Win;

internal sealed class ToastForm : Form
{
    private readonly Label _label = new();
    private readonly System.Windows.Forms.Timer _hide = new();

    public ToastForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = ColorTranslator.FromHtml("#16244D");

        _label.Dock = DockStyle.Fill;
        _label.ForeColor = Color.White;
        _label.TextAlign = ContentAlignment.MiddleCenter;
        _label.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
        Controls.Add(_label);

        _hide.Tick += (_, _) => { _hide.Stop(); Hide(); };
    }

    /// <summary>
    /// Showing without activation leaves keyboard focus on the player window, so the second Esc
    /// still reaches the page.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    public void Display(Form owner, string text, int ms)
    {
        _label.Text = text;
        var size = TextRenderer.MeasureText(text, _label.Font);
        // Size is the measured text plus padding; for example, text measuring 300×22 gives a
        // 370×52 window, which sits 90 px above the screen's bottom edge.
        Width = size.Width + 70;
        Height = size.Height + 30;
        var bounds = Screen.FromControl(owner).Bounds;
        Left = bounds.Left + (bounds.Width - Width) / 2;
        Top = bounds.Top + bounds.Height - Height - 90;
        _hide.Interval = ms;
        // Stopping before starting restarts the countdown, so a repeated call gets the full
        // interval again.
        _hide.Stop();
        _hide.Start();
        if (!Visible) Show();
        BringToFront();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hide.Dispose();
            _label.Dispose();
        }
        base.Dispose(disposing);
    }
}
