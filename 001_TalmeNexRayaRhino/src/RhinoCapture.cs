/*
 * Captures the active Rhino viewport as a base64 JPEG for the panel, answering through the reply
 * callback with data and MIME type, or with (null, null) when there is no document or view, the
 * capture returns nothing, or any step throws.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using TalmeNex.Raya.Ui;
using Rhino;
using Rhino.Display;

namespace TalmeNex.Raya.Rhino
{
    internal static class RhinoCapture
    {
        private const int MaxSide = 2048;

        public static void Capture(Action<string, string> reply)
        {
            if (reply == null) { return; }
            try
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                if (doc == null) { RayaLog.Write("capture: no ActiveDoc"); reply(null, null); return; }
                RhinoView view = doc.Views.ActiveView;
                if (view == null) { RayaLog.Write("capture: no ActiveView"); reply(null, null); return; }

                Size size = view.Size;
                int w = size.Width, h = size.Height;
                // A view reporting a zero or negative size is captured at 1600x1000 instead.
                if (w <= 0 || h <= 0) { w = 1600; h = 1000; }
                if (w > MaxSide || h > MaxSide)
                {
                    // Scales so the longer side equals MaxSide while keeping the aspect ratio;
                    // e.g. 4096x2160 gives scale 0.5 and 2048x1080.
                    double scale = MaxSide / (double)Math.Max(w, h);
                    // Math.Max(1, ...) keeps a very thin view from truncating to a zero dimension.
                    w = Math.Max(1, (int)(w * scale));
                    h = Math.Max(1, (int)(h * scale));
                }
                RayaLog.Write("capture view " + w + "x" + h);

                using (Bitmap bmp = view.CaptureToBitmap(new Size(w, h), false, false, false))
                {
                    if (bmp == null) { RayaLog.Write("capture: CaptureToBitmap returned null"); reply(null, null); return; }
                    using (var ms = new MemoryStream())
                    {
                        bmp.Save(ms, ImageFormat.Jpeg);
                        string b64 = Convert.ToBase64String(ms.ToArray());
                        RayaLog.Write("capture ok b64len=" + b64.Length);
                        reply(b64, "image/jpeg");
                    }
                }
            }
            catch (Exception ex)
            {
                RayaLog.Write("capture failed", ex);
                reply(null, null);
            }
        }
    }
}
