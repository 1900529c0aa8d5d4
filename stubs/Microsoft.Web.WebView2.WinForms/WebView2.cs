// Sustituto del control WebView2 de Microsoft.Web.WebView2.WinForms para los sistemas que no son
// Windows. Pinta los fotogramas de Page.startScreencast del Chromium sin ventana que arranca
// CoreWebView2 y le pasa los clics, la rueda y las teclas. Solo los miembros que usa Program.cs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Image _frame;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            if (environment == null) environment = await CoreWebView2Environment.CreateAsync(null, null, null);
            // Chromium's page size is fixed from Width and Height at this call and never follows
            // later resizes, unlike WebView2, which resizes with its control.
            CoreWebView2 = await CoreWebView2.StartAsync(environment, Width, Height);
            CoreWebView2.DevToolsEvent += OnDevToolsEvent;
            await CoreWebView2.Send("Page.startScreencast", new { format = "jpeg", quality = 85 });
        }

        void OnDevToolsEvent(string method, Dictionary<string, object> p)
        {
            if (method != "Page.screencastFrame") return;
            CoreWebView2.Send("Page.screencastFrameAck", new { sessionId = p["sessionId"] });
            Image old = _frame;
            _frame = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)p["data"])));
            if (old != null) old.Dispose();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (_frame != null) e.Graphics.DrawImage(_frame, 0, 0, _frame.Width, _frame.Height);
            base.OnPaint(e);
        }

        void Forward(string method, object args)
        {
            if (CoreWebView2 != null) CoreWebView2.Send(method, args);
        }

        /// <summary>
        /// Mouse moves are not forwarded, the middle button arrives as left and every click counts
        /// once, unlike WebView2, which passes all mouse input to the page.
        /// </summary>
        void Mouse(string type, MouseEventArgs e)
        {
            Forward("Input.dispatchMouseEvent", new
            {
                type, x = e.X, y = e.Y, button = e.Button == MouseButtons.Right ? "right" : "left", clickCount = 1
            });
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            Mouse("mousePressed", e);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            Mouse("mouseReleased", e);
            base.OnMouseUp(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            Forward("Input.dispatchMouseEvent", new { type = "mouseWheel", x = e.X, y = e.Y, deltaX = 0, deltaY = -e.Delta });
            base.OnMouseWheel(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar)) Forward("Input.insertText", new { text = e.KeyChar.ToString() });
            base.OnKeyPress(e);
        }

        // Las teclas de edicion que no escriben texto: Backspace, Delete, Enter y las flechas.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            Keys k = e.KeyCode;
            string key = k == Keys.Back ? "Backspace" : k == Keys.Delete ? "Delete" : k == Keys.Enter ? "Enter"
                : k >= Keys.Left && k <= Keys.Down ? "Arrow" + k : null;
            if (key != null)
            {
                var a = new Dictionary<string, object>
                {
                    { "type", "rawKeyDown" }, { "key", key }, { "code", key }, { "windowsVirtualKeyCode", (int)k }
                };
                if (k == Keys.Enter)
                {
                    a["type"] = "keyDown";
                    a["text"] = "\r";
                }
                Forward("Input.dispatchKeyEvent", a);
                a.Remove("text");
                a["type"] = "keyUp";
                Forward("Input.dispatchKeyEvent", a);
            }
            base.OnKeyDown(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
