/*
 * Shows a base64-decoded image whose view transform is the single matrix _m copied into Xform.
 * Wheel input scales the matrix around the cursor, dragging translates it, and a double-click or
 * any viewport resize resets it to identity. Zoom stays between 1 and MaxZoomFactor, so the image
 * never shrinks below its laid-out size.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalmeNex.Raya.Ui
{
    /// <summary>
    /// Preview popup — mouse-wheel zoom anchored at the cursor, drag-pan, double-click reset.
    /// </summary>
    public partial class PreviewWindow : Window
    {
        /// <summary>
        /// Upper limit for the zoom factor read from _m.M11.
        /// </summary>
        private const double MaxZoomFactor = 8.0;

        /// <summary>
        /// Stays null when decoding fails, and wheel zoom then does nothing.
        /// </summary>
        private BitmapSource _bmp;
        /// <summary>
        /// Only uniform scaling and translation are applied, so M11 always equals the current zoom
        /// factor.
        /// </summary>
        private Matrix _m = Matrix.Identity;
        private bool _panning;
        private Point _lastPos;

        /// <summary>Construct + show. <paramref name="owner"/> null = standalone window.</summary>
        public static void ShowFor(string base64, string mime, Window owner)
        {
            try
            {
                var win = new PreviewWindow(base64, mime);
                if (owner != null) win.Owner = owner;
                else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                win.Show();
            }
            catch { }
        }

        public PreviewWindow(string base64, string mime)
        {
            InitializeComponent();
            try
            {
                var bytes = Convert.FromBase64String(base64);
                var bi = new BitmapImage();
                using (var ms = new MemoryStream(bytes))
                {
                    bi.BeginInit();
                    // OnLoad reads all bytes during EndInit, which lets the stream be disposed
                    // right after. Freeze makes the bitmap immutable. Invalid base64 leaves the
                    // window empty.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = ms;
                    bi.EndInit();
                }
                bi.Freeze();
                _bmp = bi;
                Img.Source = bi;
            }
            catch { }

            // Any size change, including the first layout, discards zoom and pan.
            Viewport.SizeChanged += (s, e) => ResetView();
        }

        private void ResetView()
        {
            _m = Matrix.Identity;
            Apply();
        }

        private void OnWheel(object sender, MouseWheelEventArgs e)
        {
            if (_bmp == null) return;
            double cur = _m.M11;
            // For example, zoom 1.0 with wheel up gives 1.15, and at 1.15 wheel down gives 1.0,
            // which resets. At 7.5, wheel up gives 8.625, which is clamped to 8, so f ≈ 1.067.
            double target = cur * (e.Delta > 0 ? 1.15 : (1.0 / 1.15));
            if (target <= 1.0)
            {
                ResetView();
                return;
            }
            if (target > MaxZoomFactor) target = MaxZoomFactor;
            double f = target / cur;
            // Already at the cap, the clamped target equals the current zoom, so f is 1 and
            // nothing changes.
            if (Math.Abs(f - 1.0) < 1e-6) return;
            var p = e.GetPosition(Viewport);
            // Scaling about the cursor point keeps the pixel under the pointer fixed.
            _m.ScaleAt(f, f, p.X, p.Y);
            Apply();
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                ResetView();
                return;
            }
            _panning = true;
            _lastPos = e.GetPosition(Viewport);
            // Capturing the mouse keeps move and up events arriving while the drag leaves the
            // viewport.
            Viewport.CaptureMouse();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_panning) return;
            var p = e.GetPosition(Viewport);
            // The translation is in viewport pixels, so the image follows the pointer exactly at
            // any zoom.
            _m.Translate(p.X - _lastPos.X, p.Y - _lastPos.Y);
            _lastPos = p;
            Apply();
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            _panning = false;
            Viewport.ReleaseMouseCapture();
        }

        private void Apply()
        {
            Xform.Matrix = _m;
        }
    }
}
