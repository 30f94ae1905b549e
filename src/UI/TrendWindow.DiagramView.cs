/*
 * Draws annotation shapes and labels and hit-tests them, and places and adjusts a diagram image
 * with pin boxes over the chart's data area. BgGeometry turns the data area, the bitmap size and
 * the _dgOpt zoom and offsets into an on-screen scale and origin, and LayoutBgDiagram,
 * BgPointToImage and the wheel and mouse handlers all work from it. Pins keep positions as
 * fractions of the image, so they follow it through zoom and pan. In adjust mode, BgDown starts
 * either a pin drag or a pan and captures the mouse, BgMove updates the layout, and BgUp releases
 * the capture and saves. Dropping a series item from the sidebar creates or moves that tag's pin.
 */
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DataTable = System.Data.DataTable;
using Microsoft.Win32;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.Stylers;
using FenvoNo.ExcelIO;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using CheckBox = System.Windows.Controls.CheckBox;
using Line = System.Windows.Shapes.Line;
using Polygon = System.Windows.Shapes.Polygon;
using Rectangle = System.Windows.Shapes.Rectangle;
using Ellipse = System.Windows.Shapes.Ellipse;
using Shape = System.Windows.Shapes.Shape;

namespace FenvoNo.UI
{
    /// <summary>
    /// 주석 그리기 도우미와 차트 데이터 영역 위의 다이어그램 배그림:
    /// 배율·평행이동 조정, 핀 드래그 이동, 시리즈 항목을 끌어 놓아 핀 배치.
    /// </summary>
    public partial class TrendWindow
    {
        // ── 주석 그리기 도우미 ──
        private void AnnArrowHead(Point from, Point to, Brush brush, double size)
        {
            // The two barb points sit size units back from the tip, at ±0.4 radians from the
            // line's direction; for a line from (0,0) to (10,0) they are (10−0.92·size,
            // ±0.39·size).
            double a = Math.Atan2(to.Y - from.Y, to.X - from.X);
            Point h1 = new(to.X - size * Math.Cos(a - 0.4), to.Y - size * Math.Sin(a - 0.4));
            Point h2 = new(to.X - size * Math.Cos(a + 0.4), to.Y - size * Math.Sin(a + 0.4));
            AnnLayer.Children.Add(new Polygon { Points = new PointCollection { to, h1, h2 }, Fill = brush });
        }

        /// <summary>데이터 포인트 마커 — 시리즈 표식(원·사각·삼각·다이아)과 같은 모양, 내부는 선 색 외곽은 판색.</summary>
        private void AnnMarker(Point p, string shape, Brush brush, bool light, double r)
        {
            // The outline uses the chart background colour for light or dark themes, so markers
            // stand out from the lines they sit on.
            Brush bg = Palette.ToBrush(light ? "#FFFFFF" : "#0E1218");
            Shape s = shape switch
            {
                "square" => new Rectangle { Width = 2 * r, Height = 2 * r },
                "triangle" => new Polygon { Points = new PointCollection { new Point(r, 0), new Point(2 * r, 2 * r), new Point(0, 2 * r) } },
                "diamond" => new Polygon { Points = new PointCollection { new Point(r, 0), new Point(2 * r, r), new Point(r, 2 * r), new Point(0, r) } },
                _ => new Ellipse { Width = 2 * r, Height = 2 * r }
            };
            s.Fill = brush; s.Stroke = bg; s.StrokeThickness = 1.5;
            // Every shape fills a 2r square, so offsetting by r centres it on p.
            Place(s, p.X - r, p.Y - r);
        }

        /// <summary>선택 손잡이 — 하얀 바탕 + 화살표 선 색 테두리.</summary>
        private void Handle(Point p, Brush brush)
        {
            Rectangle r = new() { Width = 8, Height = 8, Fill = Palette.ToBrush("#FFFFFF"), Stroke = brush, StrokeThickness = 1.5 };
            // The 8×8 square is shifted by 4 so that it is centred on p.
            Place(r, p.X - 4, p.Y - 4);
        }

        /// <summary>주석 글상자 — 테두리 설정이면 배경·둥근 테두리(선택 시 두껍게), 선택 시 굵은 글씨.</summary>
        private static System.Windows.Controls.Border AnnLabel(Annotation a, Brush fg, Brush bg, bool sel)
        {
            // The font size is 12 when it is zero or less and is clamped to 8–36 otherwise, so 40
            // gives 36; with no border the thickness is 0 and the background is transparent.
            return new System.Windows.Controls.Border
            {
                Background = a.Border ? bg : Brushes.Transparent,
                BorderBrush = fg,
                BorderThickness = new Thickness(a.Border ? (sel ? 2 : 1) : 0),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 3, 6, 3),
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = a.Text ?? "",
                    Foreground = fg,
                    FontSize = Math.Max(8, Math.Min(36, a.FontSize <= 0 ? 12 : a.FontSize)),
                    FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal
                }
            };
        }

        /// <summary>
        /// Each entry stores the annotation, a part code, two points and a box; an empty box means
        /// the part is hit-tested as the segment between the points.
        /// </summary>
        private void AddHit(Annotation a, string part, Point p1, Point p2, Rect box)
            => _annHits.Add(Tuple.Create(a, part, p1, p2, box));

        /// <summary>커서 지점의 주석을 찾는다 — 두 글자 p·c 부분(손잡이)은 6px 안이면 먼저, 나머지는 뒤에서부터 상자 안 또는 선분 6px 이내.</summary>
        private Tuple<Annotation, string, Point, Point, Rect> HitAnnotation(Point p)
        {
            // First pass: two-letter parts starting with 'p' or 'c' are handles and win when the
            // cursor is within 6 px on both axes, so they take priority over the shapes they sit
            // on.
            foreach (var e in _annHits)
                if (e.Item2.Length == 2 && e.Item2[0] is 'p' or 'c')
                    if (Math.Abs(p.X - e.Item3.X) <= 6 && Math.Abs(p.Y - e.Item3.Y) <= 6)
                        return e;
            // Second pass runs from the end, so the part added last, and drawn on top, is found
            // first.
            for (int i = _annHits.Count - 1; i >= 0; i--)
            {
                var e = _annHits[i];
                if (e.Item2.Length == 2 && e.Item2[0] is 'p' or 'c') continue;
                if (!e.Item5.IsEmpty && e.Item5.Contains(p)) return e;
                if (e.Item5.IsEmpty && DistToSegment(p, e.Item3, e.Item4) <= 6) return e;
            }
            return null;
        }

        private static double DistToSegment(Point p, Point a, Point b)
        {
            double vx = b.X - a.X, vy = b.Y - a.Y, len2 = vx * vx + vy * vy;
            // t is the projection of p onto the segment, clamped to 0–1; a zero-length segment
            // uses t = 0 and measures to a. For a=(0,0), b=(10,0), p=(15,3): t=1.5 is clamped to
            // 1, and the distance to (10,0) is about 5.83.
            double t = len2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2));
            double dx = a.X + t * vx - p.X, dy = a.Y + t * vy - p.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>배그림 사용 가능 — 다이어그램이 표시 중이고 표 보기가 아닐 때.</summary>
        private bool BgActive => _diagram != null && _diagramBmp != null && BgImage.Visibility == Visibility.Visible && !_tableMode;
        /// <summary>
        /// Adjust mode needs both a usable diagram and the adjust toggle to be on.
        /// </summary>
        private bool BgAdjusting => BgActive && BgAdjustToggle.IsChecked == true;

        /// <summary>배그림의 화면 기하 — 데이터 영역 사각형(left, top, w, h), 맞춤 배율 k0, 실제 배율 k, 그림 원점(ox, oy). 실패=false.</summary>
        private bool BgGeometry(out double left, out double top, out double w, out double h,
            out double k0, out double k, out double ox, out double oy)
        {
            left = top = w = h = k0 = k = ox = oy = 0;
            if (_diagramBmp == null) return false;
            // The last render's data rectangle is divided by Scale to get the units used to lay
            // out the image and boxes.
            var r = Plt.LastRender.DataRect;
            if (r.Width <= 0 || r.Height <= 0) return false;
            double s = Scale;
            left = r.Left / s; top = r.Top / s; w = r.Width / s; h = r.Height / s;
            double iw = _diagramBmp.PixelWidth, ih = _diagramBmp.PixelHeight;
            // k0 fits the whole image inside the data area; for an 800×400 area and a 1000×500
            // image, k0 = 0.8.
            k0 = Math.Min(w / iw, h / ih);
            k = k0 * _dgOpt.BgZoom;
            // The image is centred, then moved by BgDx and BgDy, which are fractions of the data
            // area's size; with zoom 2 above, k = 1.6 and ox = left − 400 + BgDx·800.
            ox = left + (w - iw * k) / 2 + _dgOpt.BgDx * w;
            oy = top + (h - ih * k) / 2 + _dgOpt.BgDy * h;
            return true;
        }

        /// <summary>배그림·핀 상자·조정 틀을 현재 데이터 영역에 맞춰 배치.</summary>
        private void LayoutBgDiagram()
        {
            if (BgImage.Visibility != Visibility.Visible || !BgGeometry(out double left, out double top,
                out double w, out double h, out double k0, out double k, out double ox, out double oy))
            {
                // Without a diagram or a rendered data area, only the adjust frame is hidden.
                BgAdjustFrame.Visibility = Visibility.Collapsed;
                return;
            }
            double iw = _diagramBmp.PixelWidth, ih = _diagramBmp.PixelHeight;
            BgImage.Width = iw * k;
            BgImage.Height = ih * k;
            BgImage.Margin = new Thickness(ox, oy, 0, 0);
            // The clip uses the image's own coordinates, so the data rectangle is moved by −ox,
            // −oy to keep the zoomed image inside the plot area.
            BgImage.Clip = new RectangleGeometry(new Rect(left - ox, top - oy, w, h));
            // 핀 상자 — 그림 비율 좌표를 현재 배율·원점으로 옮긴다
            foreach (var kv in _bgBoxes)
            {
                // Pin fractions are multiplied by the scaled image size and added to the origin,
                // so pins follow every zoom and pan.
                System.Windows.Controls.Canvas.SetLeft(kv.Value, ox + kv.Key.X * iw * k);
                System.Windows.Controls.Canvas.SetTop(kv.Value, oy + kv.Key.Y * ih * k);
            }
            BgBoxes.Clip = new RectangleGeometry(new Rect(left, top, w, h));
            bool adj = BgAdjustToggle.IsChecked == true;
            BgAdjustFrame.Visibility = adj ? Visibility.Visible : Visibility.Collapsed;
            if (adj)
            {
                System.Windows.Controls.Canvas.SetLeft(BgAdjustFrame, left);
                System.Windows.Controls.Canvas.SetTop(BgAdjustFrame, top);
                BgAdjustFrame.Width = w;
                BgAdjustFrame.Height = h;
            }
        }

        /// <summary>화면 점 → 배그림 비율(0~1).</summary>
        private bool BgPointToImage(Point p, out double fx, out double fy)
        {
            fx = fy = 0;
            if (!BgGeometry(out _, out _, out _, out _, out _, out double k, out double ox, out double oy)) return false;
            // This inverts BgGeometry's mapping into image pixels, then divides by the image size
            // to get a fraction, which goes through Clamp01.
            fx = Clamp01((p.X - ox) / k / _diagramBmp.PixelWidth);
            fy = Clamp01((p.Y - oy) / k / _diagramBmp.PixelHeight);
            return true;
        }

        private void BgAdjust_Click(object sender, RoutedEventArgs e)
        {
            bool on = BgAdjustToggle.IsChecked == true;
            // Pin boxes take mouse input only while adjusting.
            BgBoxes.IsHitTestVisible = on;
            // The crosshair is hidden while adjusting, and focus goes back to the plot so keys and
            // the wheel reach it.
            if (on) HideCrosshair();
            UpdateDiagram();
            PlotHost.Focus();
        }

        private void BgFit_Click(object sender, RoutedEventArgs e)
        {
            // Zoom 1 with zero offsets gives the centred fit from BgGeometry.
            _dgOpt.BgZoom = 1;
            _dgOpt.BgDx = _dgOpt.BgDy = 0;
            LayoutBgDiagram();
            SaveDiagramLayout();
        }

        /// <summary>배율·평행이동 저장을 디바운스 — 마지막 변경 700ms 뒤 한 번에 저장한다.</summary>
        private void ScheduleBgSave()
        {
            // The timer is created on first use and restarted on every call, so a run of wheel
            // steps saves only once, 700 ms after the last step.
            if (_bgSaveTimer == null)
            {
                _bgSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                _bgSaveTimer.Tick += (_, _) => { _bgSaveTimer.Stop(); SaveDiagramLayout(); };
            }
            _bgSaveTimer.Stop();
            _bgSaveTimer.Start();
        }

        /// <summary>조정 중 휠 — 커서 자리를 고정하고 배그림을 확대·축소한다. true=처리함.</summary>
        private bool BgWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            if (!BgAdjusting || !BgGeometry(out double left, out double top, out double w, out double h, out double k0, out double kNow,
                out double ox, out double oy)) return false;
            Point pt = e.GetPosition(PlotHost);
            // Each notch scales the zoom by 1.15 or by 1/1.15, clamped to 0.1–20.
            double z = Math.Max(0.1, Math.Min(20, _dgOpt.BgZoom * (e.Delta > 0 ? 1.15 : 1 / 1.15)));
            double k = k0 * z;                                       // 커서 자리를 고정한 새 배율/평행이동
            double iw = _diagramBmp.PixelWidth, ih = _diagramBmp.PixelHeight;
            // ix and iy are the image pixel under the cursor at the current scale; the new origin
            // puts that same pixel back under the cursor at the new scale.
            double ix = (pt.X - ox) / kNow, iy = (pt.Y - oy) / kNow;
            double nox = pt.X - ix * k, noy = pt.Y - iy * k;
            _dgOpt.BgZoom = z;
            // Solving BgGeometry's origin formula for the offset turns the new origin back into
            // stored fractions.
            _dgOpt.BgDx = (nox - left - (w - iw * k) / 2) / w;
            _dgOpt.BgDy = (noy - top - (h - ih * k) / 2) / h;
            LayoutBgDiagram();
            ScheduleBgSave();
            e.Handled = true;
            return true;
        }

        /// <summary>조정 중 마우스 누름 — 핀 상자 위면 그 핀을 끌기 시작, 바깥이면 배그림 평행이동.</summary>
        private bool BgDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!BgAdjusting) return false;
            Point p = e.GetPosition(PlotHost);
            // 커서 아래에 보이는 핀 상자
            var hit = _bgBoxes.FirstOrDefault(kv => kv.Value.Visibility == Visibility.Visible
                && p.X >= Canvas.GetLeft(kv.Value) && p.X <= Canvas.GetLeft(kv.Value) + kv.Value.ActualWidth
                && p.Y >= Canvas.GetTop(kv.Value) && p.Y <= Canvas.GetTop(kv.Value) + kv.Value.ActualHeight);
            if (e.ChangedButton == MouseButton.Right)
            {
                // A right-click on a pin is left unhandled so its box's own menu can open;
                // elsewhere it is swallowed.
                if (hit.Key == null) e.Handled = true;         // 핀 바깥 우클릭은 삼킨다
                return true;                                    // 핀 위 우클릭은 핀 상자로 넘긴다
            }
            if (e.ChangedButton != MouseButton.Left) { e.Handled = true; return true; }
            // Drag state is shared with BgMove and BgUp; _bgMoved stays false until the pointer
            // moves more than 3 px.
            _bgDragging = true; _bgMoved = false; _bgDownPos = p;
            if (hit.Key != null)                                // 핀 본체 — 잡은 그 핀만 끌어 옮기기
            {
                _bgDragPin = hit.Key;
                // The grab offset inside the box keeps the pin from jumping so that its corner
                // sits at the cursor.
                _bgPinOffset = new Point(p.X - Canvas.GetLeft(hit.Value), p.Y - Canvas.GetTop(hit.Value));
            }
            else { _bgDragPin = null; _bgPanDx0 = _dgOpt.BgDx; _bgPanDy0 = _dgOpt.BgDy; PlotHost.Cursor = System.Windows.Input.Cursors.SizeAll; }
            // Capturing the mouse keeps moves and the release coming to PlotHost even when the
            // pointer leaves it.
            PlotHost.CaptureMouse();
            e.Handled = true;
            return true;
        }

        private bool BgMove(System.Windows.Input.MouseEventArgs e)
        {
            if (!_bgDragging)
            {
                if (BgAdjusting) HideCrosshair();      // 조정 중에는 십자선을 숨긴다
                // Outside a drag, a move is reported as handled only in adjust mode.
                return BgAdjusting;
            }
            Point p = e.GetPosition(PlotHost);
            if (Math.Abs(p.X - _bgDownPos.X) > 3 || Math.Abs(p.Y - _bgDownPos.Y) > 3) _bgMoved = true;
            if (_bgDragPin != null)
            {
                // A pin moves only after the 3 px threshold, so a click alone never shifts it.
                if (_bgMoved && BgPointToImage(new Point(p.X - _bgPinOffset.X, p.Y - _bgPinOffset.Y), out double fx, out double fy))
                {
                    _bgDragPin.X = fx; _bgDragPin.Y = fy;     // 배치만 즉시 — 저장은 놓을 때 한 번
                    LayoutBgDiagram();
                }
            }
            else if (BgGeometry(out _, out _, out double w, out double h, out _, out _, out _, out _))
            {
                // Pan is stored as a fraction of the data area, so the image keeps its relative
                // place when the window is resized.
                _dgOpt.BgDx = _bgPanDx0 + (p.X - _bgDownPos.X) / w;       // 데이터 영역 크기 대비 비율
                _dgOpt.BgDy = _bgPanDy0 + (p.Y - _bgDownPos.Y) / h;
                LayoutBgDiagram();
            }
            return true;
        }

        private bool BgUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_bgDragging) return false;
            _bgDragging = false;
            PlotHost.ReleaseMouseCapture();
            PlotHost.Cursor = null;
            // A press and release without movement on a pin counts as a click and selects the
            // series with that pin's tag.
            if (_bgDragPin != null && !_bgMoved)          // 제자리 클릭 — 그 태그의 시리즈 선택
            {
                var view = ViewOfTag(_bgDragPin.Tag);
                if (view != null) Select(view);
            }
            _bgDragPin = null;
            // The layout is saved only after a real drag, whether a pin move or a pan.
            if (_bgMoved) SaveDiagramLayout();         // 시트 저장은 놓을 때 한 번
            e.Handled = true;
            return true;
        }

        protected override void OnPreviewKeyUp(System.Windows.Input.KeyEventArgs e)
        {
            base.OnPreviewKeyUp(e);
            // Marking the Alt key-up as handled stops later key-up handlers from acting on it.
            if (IsAltKey(e)) e.Handled = true;     // Alt 키업은 삼킨다
        }

        /// <summary>
        /// WPF reports Alt as Key.System and gives the actual key in SystemKey.
        /// </summary>
        private static bool IsAltKey(System.Windows.Input.KeyEventArgs e)
            => e.Key == System.Windows.Input.Key.System
               && (e.SystemKey == System.Windows.Input.Key.LeftAlt || e.SystemKey == System.Windows.Input.Key.RightAlt);

        // ── 사이드바 시리즈 항목을 배그림 위로 끌어 놓아 핀 배치 ──
        private void PlotHost_DragOver(object sender, DragEventArgs e)
        {
            // Only series items dropped onto an active diagram are accepted; any other drag shows
            // the no-drop cursor.
            e.Effects = BgActive && e.Data.GetDataPresent(typeof(SeriesItem)) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void PlotHost_Drop(object sender, DragEventArgs e)
        {
            if (!BgActive || e.Data.GetData(typeof(SeriesItem)) is not SeriesItem it) return;
            if (!BgPointToImage(e.GetPosition(PlotHost), out double fx, out double fy)) return;
            // One pin per tag: an existing pin is moved, otherwise a new one is added.
            var pin = _diagram.Pins.FirstOrDefault(q => q.Tag == it.Tag);
            if (pin == null) { pin = new DiagramPin { Tag = it.Tag }; _diagram.Pins.Add(pin); }
            pin.X = fx; pin.Y = fy;
            // Pin boxes are switched on so that the dropped pin is visible, and the option
            // controls are synced to match.
            if (!_dgOpt.BgShowBoxes) { _dgOpt.BgShowBoxes = true; SyncDiagramOptionControls(); }  // 핀 상자 표시를 켠다
            // The diagram is redrawn first, then the layout is saved, then pin-change follow-up
            // runs.
            UpdateDiagram();
            SaveDiagramLayout();
            AfterPinsChanged();
            e.Handled = true;
        }
    }
}
