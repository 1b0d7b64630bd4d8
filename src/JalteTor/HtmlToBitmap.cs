/*
 * Renders an HTML string to a Bitmap by loading it into a WinForms WebBrowser control and drawing
 * the control into an image sized to the page. Render runs RenderLocal on a dedicated thread and
 * blocks until it returns. RenderLocal pumps messages until the DocumentCompleted handler has
 * resized the control and captured it. A nested helper draws a COM object through
 * IViewObject::Draw onto an image's device context.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace JalteTor
{
    public class HtmlToBitmap
    {
        /// <summary>
        /// Create an image representation of the supplied html, automatically sizing the image 
        /// height to accommodate the html when renderd at the specified width
        /// </summary>
        /// <param name="html">The html to render</param>
        /// <param name="width">The width of the final image</param>
        /// <returns></returns>
        public static Bitmap Render(string html, int width)
        {
            Bitmap bitmap = null;

            // The WebBrowser control is an ActiveX control that needs a single-threaded apartment,
            // so the work runs on a new thread whose apartment state is set before Start.
            Thread m_thread = new Thread(()=> {

                bitmap = new HtmlToBitmap().RenderLocal(html, width);
            });

            m_thread.SetApartmentState(ApartmentState.STA);
            m_thread.Start();
            // Join blocks the caller until the thread ends, so bitmap has been assigned by the
            // handler before it is returned.
            m_thread.Join();

            return bitmap ;
        }

        Bitmap RenderLocal(string html, int width)
        {
            Bitmap result = null;
            using (WebBrowser browser = new WebBrowser())
            {
                // The height of 10 is only a starting value; the handler replaces it with the
                // document's scroll height, so a page 850 pixels tall rendered at width 600 yields
                // a 600×850 bitmap.
                browser.Size = new Size(width, 10);
                browser.ScrollBarsEnabled = false;

                bool seguir = false;

                browser.DocumentCompleted += delegate(object sender, WebBrowserDocumentCompletedEventArgs args)
                {
                    // Growing the control to the full scroll height lets one capture hold the
                    // whole page.
                    browser.Height = browser.Document.Body.ScrollRectangle.Height;

                    result = new Bitmap(browser.Width, browser.Height);
                    browser.DrawToBitmap(result, new Rectangle(0, 0, result.Width, result.Height));

                    seguir = true;
                };

                // Assigning DocumentText starts an asynchronous load, and DocumentCompleted is
                // raised later through this thread's message loop.
                browser.DocumentText = html;
                // DoEvents pumps messages so the handler can run; the loop ends once it sets
                // seguir, and only then is the browser disposed.
                while(!seguir)
                {
                    Application.DoEvents();
                }
            }

            return result;
        }

        private class NativeMethods
        {
            private const int SM_CXVSCROLL = 2;

            [ComImport, Guid("0000010D-0000-0000-C000-000000000046"),
       InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IViewObject
            {
                void Draw([MarshalAs(UnmanagedType.U4)] uint dwAspect, int lindex,
                    IntPtr pvAspect, [In] IntPtr ptd,
                    IntPtr hdcTargetDev, IntPtr hdcDraw,
                    [MarshalAs(UnmanagedType.Struct)] ref Rect lprcBounds,
                    [In]
            IntPtr lprcWBounds, IntPtr pfnContinue, [MarshalAs(UnmanagedType.U4)] uint dwContinue);
            }

            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            public struct Rect
            {
                public int Left;
                public int Top;
                public int Right;
                public int Bottom;
            }

            public static void GetImage(Object obj, Image destination, Color backgroundColor)
            {
                using (Graphics destinationGraphics = Graphics.FromImage(destination))
                {
                    IntPtr destinationDeviceContext = IntPtr.Zero;
                    // Left and Top default to zero, so the bounds cover the whole destination
                    // image.
                    var r = new Rect { Right = destination.Width, Bottom = destination.Height };
                    destinationGraphics.Clear(backgroundColor);
                    try
                    {
                        destinationDeviceContext = destinationGraphics.GetHdc();
                        var objComObject = obj as IViewObject;
                        // Aspect 1 is DVASPECT_CONTENT and lindex -1 requests the whole object. If
                        // obj does not implement IViewObject, objComObject is null and this call
                        // throws.
                        objComObject.Draw(1, -1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                            destinationDeviceContext, ref r, IntPtr.Zero, IntPtr.Zero, 0);

                    }
                    finally
                    {
                        // The handle is released only if it was obtained, and the Graphics object
                        // stays unusable until it is released.
                        if (destinationDeviceContext != IntPtr.Zero)
                            destinationGraphics.ReleaseHdc(destinationDeviceContext);
                    }
                }
            }
        }
    }
}
