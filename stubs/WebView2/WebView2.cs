// Stand-in for the WebView2 WinForms control off Windows: shows the loaded page's text and turns
// right-clicks and key presses into the page's DOM events.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public WebView2() => ForeColor = Color.White;

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button == MouseButtons.Right) CoreWebView2?.Dispatch("contextmenu", null, false, false);
    }

    // Mono hands the keyboard focus to every form it shows, even one shown without activation, such
    // as the player's toast: take it back, as the real control keeps it.
    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        if (!Disposing && !IsDisposed) BeginInvoke(new Action(() => Focus()));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var key = e.KeyCode == Keys.Escape ? "Escape"
            : e.KeyCode is >= Keys.A and <= Keys.Z && !e.Shift ? e.KeyCode.ToString().ToLowerInvariant()
            : e.KeyCode.ToString();
        CoreWebView2?.Dispatch("keydown", key, e.Control, e.Shift);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
}
