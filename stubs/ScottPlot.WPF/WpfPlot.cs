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

        public void ShowContextMenu(Pixel position) { }

        public void SetCursor(ScottPlot.Cursor cursor) { }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (!UserInputProcessor.IsEnabled) return;
            Pixel px = GetPlotPixelPosition(e);
            IUserAction action = e.ChangedButton switch
            {
                MouseButton.Left => new ScottPlot.Interactivity.UserActions.LeftMouseDown(px),
                MouseButton.Right => new ScottPlot.Interactivity.UserActions.RightMouseDown(px),
                MouseButton.Middle => new ScottPlot.Interactivity.UserActions.MiddleMouseDown(px),
                _ => null,
            };
            if (action == null) return;
            CaptureMouse();
            UserInputProcessor.Process(action);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (!UserInputProcessor.IsEnabled) return;
            Pixel px = GetPlotPixelPosition(e);
            IUserAction action = e.ChangedButton switch
            {
                MouseButton.Left => new ScottPlot.Interactivity.UserActions.LeftMouseUp(px),
                MouseButton.Right => new ScottPlot.Interactivity.UserActions.RightMouseUp(px),
                MouseButton.Middle => new ScottPlot.Interactivity.UserActions.MiddleMouseUp(px),
                _ => null,
            };
            if (action == null) return;
            ReleaseMouseCapture();
            UserInputProcessor.Process(action);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!UserInputProcessor.IsEnabled) return;
            UserInputProcessor.Process(new ScottPlot.Interactivity.UserActions.MouseMove(GetPlotPixelPosition(e)));
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!UserInputProcessor.IsEnabled) return;
            Pixel px = GetPlotPixelPosition(e);
            IUserAction action = e.Delta > 0
                ? new ScottPlot.Interactivity.UserActions.MouseWheelUp(px)
                : new ScottPlot.Interactivity.UserActions.MouseWheelDown(px);
            UserInputProcessor.Process(action);
        }
    }
}
