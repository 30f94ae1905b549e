// Stand-in for ScottPlot.WPF's WpfPlot control (the ScottPlot.WPF package is not served here). Only the
// members the add-in uses: it renders the real ScottPlot.Plot into a transparent WPF bitmap at
// ActualWidth/Height × DisplayScale, re-renders on load and resize, and hands mouse input to ScottPlot's own
// UserInputProcessor while that is enabled.
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScottPlot.Interactivity;
using ScottPlot.Interactivity.UserActions;
using SkiaSharp;
using MouseButton = System.Windows.Input.MouseButton;

namespace ScottPlot.WPF
{
    public class WpfPlot : FrameworkElement, IPlotControl
    {
        WriteableBitmap _bitmap;

        public Plot Plot { get; private set; }
        public IMultiplot Multiplot { get; set; }
        public UserInputProcessor UserInputProcessor { get; }
        public IPlotMenu Menu { get; set; }
        public GRContext GRContext => null;
        public float DisplayScale { get; set; } = 1f;

        public WpfPlot()
        {
            Reset(new Plot());
            UserInputProcessor = new UserInputProcessor(this);
            Focusable = true;
            Loaded += (s, e) => { DisplayScale = DetectDisplayScale(); Refresh(); };
            SizeChanged += (s, e) => Refresh();
        }

        public float DetectDisplayScale()
        {
            var source = PresentationSource.FromVisual(this);
            return source?.CompositionTarget == null ? 1f : (float)source.CompositionTarget.TransformToDevice.M11;
        }

        public void Reset() => Reset(new Plot());

        public void Reset(Plot plot)
        {
            Plot = plot;
            Multiplot = new Multiplot(plot);
        }

        public void Refresh()
        {
            int width = (int)(ActualWidth * DisplayScale);
            int height = (int)(ActualHeight * DisplayScale);
            if (width < 1 || height < 1) return;
            if (_bitmap == null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
                _bitmap = new WriteableBitmap(width, height, 96 * DisplayScale, 96 * DisplayScale, PixelFormats.Pbgra32, null);
            _bitmap.Lock();
            try
            {
                var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
                using (var surface = SKSurface.Create(info, _bitmap.BackBuffer, _bitmap.BackBufferStride))
                {
                    surface.Canvas.Clear(SKColors.Transparent);
                    Multiplot.Render(surface.Canvas, new PixelRect(0, width, height, 0));
                }
                _bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            }
            finally { _bitmap.Unlock(); }
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (_bitmap != null) dc.DrawImage(_bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
        }

        public Pixel GetPlotPixelPosition(MouseEventArgs e)
        {
            Point p = e.GetPosition(this);
            return new Pixel((float)(p.X * DisplayScale), (float)(p.Y * DisplayScale));
        }

        /// <summary>
        /// Does nothing in this stub, unlike ScottPlot.WPF's control, which opens its context menu
        /// at the given position.
        /// </summary>
        public void ShowContextMenu(Pixel position) { }

        /// <summary>
        /// Leaves the mouse cursor unchanged in this stub, unlike ScottPlot.WPF's control, which
        /// switches it to the requested shape.
        /// </summary>
        public void SetCursor(ScottPlot.Cursor cursor) { }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (UserInputProcessor.IsEnabled && ProcessButton(e, true)) CaptureMouse();
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (UserInputProcessor.IsEnabled && ProcessButton(e, false)) ReleaseMouseCapture();
        }

        bool ProcessButton(MouseButtonEventArgs e, bool down)
        {
            Pixel px = GetPlotPixelPosition(e);
            IUserAction action = e.ChangedButton switch
            {
                MouseButton.Left => down ? new LeftMouseDown(px) : new LeftMouseUp(px),
                MouseButton.Right => down ? new RightMouseDown(px) : new RightMouseUp(px),
                MouseButton.Middle => down ? new MiddleMouseDown(px) : new MiddleMouseUp(px),
                _ => null,
            };
            if (action == null) return false;
            UserInputProcessor.Process(action);
            return true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!UserInputProcessor.IsEnabled) return;
            UserInputProcessor.Process(new MouseMove(GetPlotPixelPosition(e)));
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!UserInputProcessor.IsEnabled) return;
            Pixel px = GetPlotPixelPosition(e);
            IUserAction action = e.Delta > 0
                ? new MouseWheelUp(px)
                : new MouseWheelDown(px);
            UserInputProcessor.Process(action);
        }
    }
}
