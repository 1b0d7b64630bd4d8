// Plain stand-in for the Internet Explorer engine behind WinForms' WebBrowser (Mono has none): draws the
// page's text only, black on white, wrapped at the width; no styles, tables or images. It takes the
// place of System.Windows.Forms.WebBrowser in HtmlToBitmap, with just the members that it uses.
using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JalteTor
{
    public class WebBrowser : IDisposable
    {
        Font font = new Font(FontFamily.GenericSansSerif, 10);
        string text = "";

        public event WebBrowserDocumentCompletedEventHandler DocumentCompleted;

        public int Width { get; set; }
        public int Height { get; set; }
        public Size Size
        {
            get { return new Size(Width, Height); }
            set { Width = value.Width; Height = value.Height; }
        }
        public bool ScrollBarsEnabled { get; set; }

        // Document.Body.ScrollRectangle: here the page is its own document and body
        public WebBrowser Document { get { return this; } }
        public WebBrowser Body { get { return this; } }
        public Rectangle ScrollRectangle { get; private set; }

        // lays the page's text out at the width, then the document is complete: no engine to wait for
        public string DocumentText
        {
            set
            {
                string html = Regex.Replace(value, @"\s+", " ");
                html = Regex.Replace(html, @"<br\s*/?>|</(p|div|tr|li|h[1-6])\s*>", "\n", RegexOptions.IgnoreCase);
                text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
                text = Regex.Replace(text, @" *\n *", "\n").Trim();
                using (Bitmap measure = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(measure))
                {
                    SizeF size = g.MeasureString(text, font, Width);
                    ScrollRectangle = new Rectangle(0, 0, Width, (int)Math.Ceiling(size.Height));
                }
                // DocumentCompleted fires before this setter returns, unlike WinForms' WebBrowser,
                // which raises it later from the message loop once the page has loaded.
                if (DocumentCompleted != null)
                    DocumentCompleted(this, new WebBrowserDocumentCompletedEventArgs(new Uri("about:blank")));
            }
        }

        public void DrawToBitmap(Bitmap bitmap, Rectangle targetBounds)
        {
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.DrawString(text, font, Brushes.Black, targetBounds);
            }
        }

        public void Dispose()
        {
            font.Dispose();
        }
    }
}
