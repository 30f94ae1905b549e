/*
 * Lets the user draw, edit, style and render annotations on the trend plot: point labels snapped
 * to a curve, horizontal and vertical reference lines, free text, and dragged arrows, lines,
 * rectangles, ellipses and circles. A tool in `_annTool` starts `CreateAnnotation`. Drag kinds are
 * added to `_anns`, the mouse is captured and `_annCreating` is set, and `AnnUp` then finishes or
 * discards them. Stored Y values are in data units: `AnnPixel` maps them through `ToPlotY` onto
 * the anchor series' axis, then divides by `Scale` for the overlay canvas. `LayoutAnnotations`
 * rebuilds `AnnLayer` and `_annHits` from `_anns` on every call. Edits go through
 * `SaveAnnotations` and `LayoutOverlay`.
 */
using ExcelDna.Integration;
using Microsoft.Win32;
using ScottPlot;
using ScottPlot.WPF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FenvoNo.UI
{
    public partial class TrendWindow : Window
    {
        // ------------------------------------------- عنوان‌دهی روی نمودار

        bool AnnUp(MouseButtonEventArgs e)
        {
            // Returns false when neither a new shape nor a move is in progress, so the caller can
            // treat the mouse-up some other way. Capture is released before either branch runs.
            if (_annCreating == null && _annMoving == null) return false;
            PlotHost.ReleaseMouseCapture();
            if (_annCreating != null)
            {
                var a = _annCreating; _annCreating = null;
                // A drag shorter than 4 overlay pixels on both axes counts as a single click. The
                // shape is removed, so no handles appear and no label is asked for.
                var p1 = AnnPixel(a, a.X1, a.Y1); var p2 = AnnPixel(a, a.X2, a.Y2);
                if (Math.Abs(p1.X - p2.X) < 4 && Math.Abs(p1.Y - p2.Y) < 4)
                { _anns.Remove(a); }     // کلیک تکی ⇒ نه گیره، نه برچسب پرسیدن
                else
                {
                    _annSel = a;
                    if (IsBoxKind(a.Kind))
                    {
                        // Only X is reordered. Y1 and Y2 keep their drag order, and drawing goes
                        // through `new Rect(p1, p2)`, which accepts corners in any order.
                        if (a.X2 < a.X1) { var t = a.X1; a.X1 = a.X2; a.X2 = t; }
                        // A null reply (dialog cancelled) keeps the shape and leaves its `Text`
                        // untouched.
                        var txt = AskText(L("ann.rect"), L("ann.text"), "");
                        if (txt != null) a.Text = txt;
                    }
                    SaveAnnotations();
                }
                // The tool is one-shot: after each finished or discarded drag the user must pick
                // it again.
                _annTool = null; SyncAnnToolButtons();
            }
            else { _annMoving = null; SaveAnnotations(); SyncAnnToolButtons(); }
            // Runs for both creation and moving, so the final position or selection is drawn once
            // the mouse is released.
            LayoutOverlay();
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// The point tool snaps to a real data sample. Text, hline and vline complete at once. The
        /// drag kinds are added unselected and unsaved, and `AnnUp` finishes them.
        /// </summary>
        void CreateAnnotation(Pixel px)
        {
            switch (_annTool)
            {
                // The label is placed on the nearest valid sample `X[b]`, `Y[b]`, not at the
                // clicked position. The empty `Color` is the same value the style dialog's
                // "follow" button sets.
                case "point":
                { if (!NearestCurvePoint(px, out var sv, out var b)) { StatusHover.Text = L("ann.nocurve"); return; }
                    var p = new Annotation { Kind = "point", Tag = sv.Data.Tag, Idx = _views.IndexOf(sv),
                        X1 = sv.Data.X[b], Y1 = sv.Data.Y[b], Color = "" };
                    p.Text = PointText(sv, p.X1, p.Y1);
                    _anns.Add(p); _annSel = p; _annTool = null; SyncAnnToolButtons(); SaveAnnotations(); LayoutOverlay();
                    return;
                }
            }
            // The cast picks the string overload of `AnchorView`. With no anchor series, no
            // annotation is created.
            var anchor = AnchorView((string)null); if (anchor == null) return;
            var c = Plt.GetCoordinates(px, Plt.Axes.Bottom, AxisOf(anchor));
            // `FromPlotY` turns the axis coordinate back into data units, which is the form
            // `AnnPixel` later expects when it applies `ToPlotY`.
            var ay = FromPlotY(anchor, c.Y);
            // The second point starts equal to the first, so a drag shape has zero length until
            // the mouse moves. Reference lines default to a dashed pattern, and everything else
            // defaults to solid.
            var nw = new Annotation { Kind = _annTool, Tag = anchor.Data.Tag, Idx = _views.IndexOf(anchor),
                X1 = c.X, Y1 = ay, X2 = c.X, Y2 = ay,
                Dash = (_annTool == "hline" || _annTool == "vline") ? "dash" : "solid" };
            switch (_annTool)
            {
                case "text":
                { var t = AskText(L("ann.tool.text"), L("ann.text"), ""); if (string.IsNullOrEmpty(t)) return; nw.Text = t; }
                    break;
                // The reference value is written with the anchor series' decimals, followed by its
                // unit only when one is set.
                case "hline": nw.Text = Fmt(ay, anchor.Data.Decimals) + (string.IsNullOrEmpty(anchor.Data.Unit) ? "" : " " + anchor.Data.Unit); break;
                case "vline": nw.Text = FormatX(c.X); break;
                default:      // arrow / rect / ellipse / circle / line
                    // The shape is kept under capture so mouse-up can finish it. It is selected
                    // and saved only in `AnnUp`.
                    _anns.Add(nw); _annCreating = nw; PlotHost.CaptureMouse();
                    return;     // پرسش پس از رها کردن گیره
            }
            // Text and reference lines are selected, saved and drawn straight away, and the tool
            // is cleared.
            _anns.Add(nw); _annSel = nw; _annTool = null; SyncAnnToolButtons(); SaveAnnotations(); LayoutOverlay();
        }

        /// <summary>
        /// Any shown curve within the distance limit of `NearestCurvePoint` counts as hit.
        /// </summary>
        SeriesView HitCurve(Pixel px) => NearestCurvePoint(px, out var sv, out _) ? sv : null;

        /// <summary>
        /// Finds, among shown series, the sample nearest to the pointer in screen pixels. The
        /// search is restricted per series to the sample nearest in X. It returns false when
        /// nothing lies within 40·`Scale` pixels.
        /// </summary>
        bool NearestCurvePoint(Pixel px, out SeriesView best, out int bestIdx)
        {
            best = null; bestIdx = -1; var bd = double.MaxValue;
            // Only X is taken from the default axes. Each series' Y is measured on its own axis
            // further down.
            double xCoord = Plt.GetCoordinates(px).X;
            foreach (var sv in _views)
            {
                if (!sv.Shown || sv.Data.X.Length == 0) continue;
                int i = NearestIndex(sv.Data.X, xCoord);
                // When the X-nearest sample is NaN, the code walks left and right to the closest
                // valid samples on each side.
                int lo = i, hi = i;
                while (lo >= 0 && double.IsNaN(sv.Data.Y[lo])) lo--;
                while (hi < sv.Data.Y.Length && double.IsNaN(sv.Data.Y[hi])) hi++;
                // A series whose Y values are all NaN is skipped.
                if (lo < 0 && hi >= sv.Data.Y.Length) continue;
                // Of the two valid neighbours, the one closer in X wins, and ties go left. For
                // example, with `xCoord` 10, left X 8 and right X 11, the distances are 2 and 1,
                // so the right sample is taken.
                i = lo < 0 ? hi : hi >= sv.Data.Y.Length ? lo : (xCoord - sv.Data.X[lo]) <= (sv.Data.X[hi] - xCoord) ? lo : hi;
                double yz = ToPlotY(sv, sv.Data.Y[i]);
                if (double.IsNaN(yz)) continue;
                var pp = Plt.GetPixel(new Coordinates(sv.Data.X[i], yz), Plt.Axes.Bottom, AxisOf(sv));
                // Euclidean distance in plot pixels between the pointer and the sample as drawn on
                // its own Y axis.
                double d = Math.Sqrt((pp.X - px.X) * (pp.X - px.X) + (pp.Y - px.Y) * (pp.Y - px.Y));
                // The selected or hovered curve gets its distance halved when within 12·`Scale`. A
                // distance of 10 becomes 5 and beats another curve at 7.
                if (sv == _selected || sv == _hoverCurve) { if (d <= 12 * Scale) d *= 0.5; }     // برنده‌ها پررنگ‌ترند
                if (d < bd) { bd = d; best = sv; bestIdx = i; }
            }
            return best != null && bd <= 40 * Scale;
        }

        /// <summary>
        /// Builds the point label from the field order minus switched-off fields. Each non-empty
        /// piece becomes one line, and unknown field names add nothing.
        /// </summary>
        string PointText(SeriesView v, double x, double y)
        {
            var lines = new List<string>();
            var seq = AnnFields.Order.Where(f => !AnnFields.Off.Contains(f)).ToList();
            for (int k = 0; k < seq.Count; k++)
            {
                string s = null;
                switch (seq[k])
                {
                    case "tag": s = "#" + v.Item.No + " " + v.Data.Tag; break;
                    case "desc": s = v.Data.Description; break;
                    case "value":
                        s = Fmt(y, v.Data.Decimals);
                        // A value followed directly by the unit field is written on one line as
                        // "value unit", and the unit field is skipped. If the series has no unit,
                        // the unit field still comes next and adds nothing.
                        if (k + 1 < seq.Count && seq[k + 1] == "unit" && !string.IsNullOrEmpty(v.Data.Unit)) { s += " " + v.Data.Unit; k++; }
                        break;
                    case "unit": s = v.Data.Unit; break;
                    case "time": s = FormatX(x); break;
                }
                if (!string.IsNullOrEmpty(s)) lines.Add(s);
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Newlines are shown as " | " in the one-line prompt. On return, both " | " and a bare "|"
        /// become newlines, so a literal pipe character cannot be kept.
        /// </summary>
        void EditAnnText(Annotation a)
        {
            // «|» = سطر جدید
            var t = AskText(L("ann.edit"), L("ann.text.multi"), (a.Text ?? "").Replace("\n", " | "));
            // A null reply (cancelled) leaves the text unchanged. An empty reply clears it.
            if (t == null) return;
            a.Text = t.Replace(" | ", "\n").Replace("|", "\n");
            SaveAnnotations(); LayoutOverlay();
        }

        /// <summary>
        /// Opens a context menu at the plot host. Every item acts on the given annotation and saves
        /// immediately.
        /// </summary>
        void ShowAnnMenu(Annotation a)
        {
            var m = new ContextMenu();
            var edit = new MenuItem { Header = L("ann.edit") };
            edit.Click += (s, e) => EditAnnText(a); m.Items.Add(edit);
            var style = new MenuItem { Header = L("ann.style") };
            style.Click += (s, e) => EditAnnStyle(a); m.Items.Add(style);
            var col = new MenuItem { Header = L("ann.color") };
            foreach (var hex in Palette.Swatches)
            { var it = new MenuItem { Header = new Border { Width = 40, Height = 12, Background = Palette.ToBrush(hex), CornerRadius = new CornerRadius(2) } };
                // The swatch sets the annotation's colour directly. Choosing a swatch and then
                // cancelling has no undo here.
                var h = hex; it.Click += (s, e) => { a.Color = h; SaveAnnotations(); LayoutOverlay(); }; col.Items.Add(it); }
            m.Items.Add(col);
            if (a.Kind == "point")
            {
                var re = new MenuItem { Header = L("ann.refill") };
                // Rebuilds the label text from the current field settings at the stored `X1`,
                // `Y1`, without snapping again. Nothing happens if the anchor series can no longer
                // be found.
                re.Click += (s, e) => { var v = AnchorView(a); if (v != null) { a.Text = PointText(v, a.X1, a.Y1); SaveAnnotations(); LayoutOverlay(); } };
                m.Items.Add(re);
            }
            m.Items.Add(new Separator());
            var del = new MenuItem { Header = L("ann.delete") };
            del.Click += (s, e) => DeleteAnnotation(a); m.Items.Add(del);
            // Setting `IsOpen` shows the menu immediately, placed relative to `PlotHost`.
            m.PlacementTarget = PlotHost; m.IsOpen = true;
        }

        // سبک و ضخامت و شفافیت و الگوی خط و سر پیکان و نشانگر
        void EditAnnStyle(Annotation a)
        {
            // Every control applies, saves and redraws at once, so the plot previews each change.
            // The snapshot is taken before any change, so Cancel has original values to restore.
            var backup = new { a.Color, a.Width, a.Opacity, a.Dash, a.Head, a.Marker, a.Border, a.FontSize };
            var panel = new StackPanel { Margin = new Thickness(14), MinWidth = 300 };
            panel.Children.Add(new TextBlock { Text = L("ann.color"), FontWeight = FontWeights.SemiBold });
            var wrap = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
            foreach (var hex in Palette.Swatches)
            { var h = hex; var sb = new Button { Width = 24, Height = 20, Margin = new Thickness(0, 0, 4, 4), Background = Palette.ToBrush(h), Tag = h };
                sb.Click += (s, e) => { a.Color = h; SaveAnnotations(); LayoutOverlay(); }; wrap.Children.Add(sb); }
            var cc = new Button { Content = L("theme.edit"), Margin = new Thickness(0, 0, 4, 4) };
            // The picker calls back with the chosen colour, which is applied the same way a swatch
            // is.
            cc.Click += (s, e) => PickColor(a.Color, col => { a.Color = col; SaveAnnotations(); LayoutOverlay(); }); wrap.Children.Add(cc);
            if (a.Kind == "point")
            { var fl = new Button { Content = L("ann.color.follow"), Margin = new Thickness(0, 0, 4, 4) };
                fl.Click += (s, e) => { a.Color = ""; SaveAnnotations(); LayoutOverlay(); }; wrap.Children.Add(fl); }
            panel.Children.Add(wrap);
            // Slider rows update the annotation on every value change. They save and redraw only
            // on mouse release, and OK or Cancel saves at the end.
            Func<string, double, double, double, double, Action<double>, Func<double, string>, StackPanel> slider = (title, min, max, val, step, set, fmt) =>
            {
                var row = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
                var lbl = new TextBlock { Text = title + ": " + fmt(val) };
                // Snapping to ticks is turned on only for a positive step.
                var sl = new Slider { Minimum = min, Maximum = max, Value = val, TickFrequency = step, IsSnapToTickEnabled = step > 0, Width = 200 };
                sl.ValueChanged += (s, e) => { set(sl.Value); lbl.Text = title + ": " + fmt(sl.Value); };
                sl.PreviewMouseUp += (s, e) => { SaveAnnotations(); LayoutOverlay(); };
                row.Children.Add(lbl); row.Children.Add(sl); panel.Children.Add(row);
                return row;
            };
            slider(L("ann.width"), 0.5, 6, a.Width, 0.5, v => a.Width = v, v => v.ToString("0.0") + " px");
            // Opacity is stored as a fraction but shown as a percentage, and a non-positive stored
            // value counts as fully opaque. A stored 0.35 shows as 35, and sliding to 60 stores
            // 0.6.
            slider(L("ann.opacity"), 10, 100, Math.Round((a.Opacity <= 0 ? 1 : a.Opacity) * 100), 5, v => a.Opacity = v / 100, v => v.ToString("0") + " %");
            // A non-positive font size is shown as 12 until the slider is moved.
            slider(L("ann.font"), 8, 28, a.FontSize <= 0 ? 12 : a.FontSize, 1, v => a.FontSize = v, v => v.ToString("0"));
            Func<string, string[], string, Action<string>, StackPanel> choice = (title, items, current, set) =>
            {
                var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 6) };
                row.Children.Add(new TextBlock { Text = title + ": ", VerticalAlignment = System.Windows.VerticalAlignment.Center });
                var names = new List<string>();
                // Line styles get localised names and markers get glyphs. Any item not listed is
                // shown as ↔.
                foreach (var it in items) names.Add(it == "solid" ? L("ann.opt.solid") : it == "dash" ? L("ann.opt.dash") : it == "dot" ? L("ann.opt.dot") :
                    it == "circle" ? "●" : it == "square" ? "■" : it == "triangle" ? "▲" : it == "diamond" ? "◆" : it == "none" ? "—" : "↔");
                // A current value missing from the list selects the first item. The index is set
                // before the handler is attached, so opening the dialog fires no change.
                var box = new ComboBox { ItemsSource = names, Width = 90 }; box.SelectedIndex = Math.Max(0, Array.IndexOf(items, current));
                box.SelectionChanged += (s, e) => { set(items[Math.Max(0, box.SelectedIndex)]); SaveAnnotations(); LayoutOverlay(); };
                row.Children.Add(box); panel.Children.Add(row);
                return row;
            };
            // Uses the same default pattern as drawing: dashed for reference lines, solid for the
            // rest.
            var cur = string.IsNullOrEmpty(a.Dash) ? (a.Kind == "hline" || a.Kind == "vline" ? "dash" : "solid") : a.Dash;
            if (a.Kind != "text") choice(L("ann.dash"), new[] { "solid", "dash", "dot" }, cur, v => a.Dash = v);
            if (a.Kind == "arrow") choice(L("ann.head"), new[] { "end", "both", "none" }, string.IsNullOrEmpty(a.Head) ? "end" : a.Head, v => a.Head = v);
            if (a.Kind == "point") choice(L("ann.marker"), new[] { "circle", "square", "triangle", "diamond" }, string.IsNullOrEmpty(a.Marker) ? "circle" : a.Marker, v => a.Marker = v);
            var border = new CheckBox { Content = L("ann.border"), IsChecked = a.Border, Margin = new Thickness(0, 2, 0, 8) };
            border.Click += (s, e) => { a.Border = border.IsChecked == true; SaveAnnotations(); LayoutOverlay(); };
            panel.Children.Add(border);
            // The hint about drag handles appears only for the kinds that get corner or endpoint
            // handles when selected.
            if (a.Kind == "line" || a.Kind == "arrow" || IsBoxKind(a.Kind))
                panel.Children.Add(new TextBlock { Text = L("ann.handles"), Foreground = System.Windows.Media.Brushes.Gray, TextWrapping = TextWrapping.Wrap, MaxWidth = 300, Margin = new Thickness(0, 0, 0, 8) });
            var ok = new Button { Content = L("ok"), IsDefault = true, MinWidth = 72, Margin = new Thickness(0, 0, 8, 0) };
            var cancel = new Button { Content = L("cancel"), IsCancel = true, MinWidth = 72 };
            var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            bar.Children.Add(ok); bar.Children.Add(cancel); panel.Children.Add(bar);
            var win = new Window { Title = L("ann.style.title"), Content = panel, Owner = this, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
            // OK returns true. Cancel closes through `IsCancel`, so `ShowDialog` does not return
            // true.
            ok.Click += (s, e) => { win.DialogResult = true; win.Close(); };
            if (win.ShowDialog() == true) { SaveAnnotations(); return; }
            // Cancel puts the captured style back on the annotation, saves it (each edit was saved) and redraws.
            a.Color = backup.Color; a.Width = backup.Width; a.Opacity = backup.Opacity; a.Dash = backup.Dash; a.Head = backup.Head; a.Marker = backup.Marker; a.Border = backup.Border; a.FontSize = backup.FontSize; SaveAnnotations(); LayoutOverlay();
        }

        /// <summary>
        /// Edits copies of the field order and the off set. `AnnFields` is changed and saved only
        /// when OK is pressed, so Cancel discards every toggle and move.
        /// </summary>
        void AnnFields_Click(object sender, RoutedEventArgs e)
        {
            var order = new List<string>(AnnFields.Order);
            var off = new HashSet<string>(AnnFields.Off);
            var list = new StackPanel { Margin = new Thickness(0, 6, 0, 10) };
            // `build` is declared first as null so the lambda can call itself after a move,
            // recreating the rows so each captured `k` matches its row again.
            Action build = null; build = () =>
            {
                list.Children.Clear();
                for (int i = 0; i < order.Count; i++)
                {
                    int k = i; var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                    var chk = new CheckBox { IsChecked = !off.Contains(order[i]), VerticalAlignment = System.Windows.VerticalAlignment.Center };
                    // Unchecking adds the field to the off set and checking removes it. Both look
                    // up the field by its current position.
                    chk.Click += (s, a) => { if (chk.IsChecked == true) off.Remove(order[k]); else off.Add(order[k]); };
                    row.Children.Add(chk);
                    var up = new Button { Width = 26, Height = 22, Content = "↑", Margin = new Thickness(4, 0, 0, 0) };
                    // Swaps with the previous field, or does nothing on the first row. The down
                    // button mirrors this at the last row.
                    up.Click += (s, a) => { if (k > 0) { var t = order[k]; order[k] = order[k - 1]; order[k - 1] = t; build(); } };
                    var down = new Button { Width = 26, Height = 22, Content = "↓", Margin = new Thickness(2, 0, 0, 0) };
                    down.Click += (s, a) => { if (k < order.Count - 1) { var t = order[k]; order[k] = order[k + 1]; order[k + 1] = t; build(); } };
                    // Both buttons dock right with the down button added first, so it sits at the
                    // far right. The label is the last child and fills the rest of the row.
                    DockPanel.SetDock(down, Dock.Right); DockPanel.SetDock(up, Dock.Right);
                    row.Children.Add(down); row.Children.Add(up);
                    row.Children.Add(new TextBlock { Text = AnnFields.Label(order[i]), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
                    list.Children.Add(row);
                }
            };
            build();
            var ok = new Button { Content = L("ok"), IsDefault = true, MinWidth = 72, Margin = new Thickness(0, 0, 8, 0) };
            var cancel = new Button { Content = L("cancel"), IsCancel = true, MinWidth = 72 };
            var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            bar.Children.Add(ok); bar.Children.Add(cancel);
            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(new TextBlock { Text = L("ann.fields.prompt"), TextWrapping = TextWrapping.Wrap, MaxWidth = 300 });
            panel.Children.Add(list); panel.Children.Add(bar);
            var win = new Window { Title = L("ann.fields"), Content = panel, Owner = this, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
            ok.Click += (s, a) => { win.DialogResult = true; win.Close(); };
            if (win.ShowDialog() != true) return;
            AnnFields.Order = order; AnnFields.Off = off; AnnFields.Save();
        }

        /// <summary>
        /// Maps a data point to overlay coordinates on the annotation's anchor axis. It returns a
        /// point of NaNs when there is no anchor or `ToPlotY` gives NaN, and callers test for that.
        /// </summary>
        Point AnnPixel(Annotation a, double x, double y)
        {
            var v = AnchorView(a); double zy = v == null ? double.NaN : ToPlotY(v, y);
            if (v == null || double.IsNaN(zy)) return new Point(double.NaN, double.NaN);
            var px = Plt.GetPixel(new Coordinates(x, zy), Plt.Axes.Bottom, AxisOf(v));
            double s = Scale;
            // Plot pixels are divided by `Scale` to give the units the overlay canvas is laid out
            // in.
            return new Point(px.X / s, px.Y / s);
        }

        /// <summary>
        /// Uses the default axes with Y fixed at 0, since only the horizontal position is read.
        /// </summary>
        double AnnXPixel(double x) { double s = Scale; return Plt.GetPixel(new Coordinates(x, 0)).X / s; }

        /// <summary>
        /// Clears and redraws every annotation, refilling `_annHits` alongside, so hit areas always
        /// match what is shown. `rr` is the plot area in plot pixels, and `s` converts it to
        /// overlay units.
        /// </summary>
        void LayoutAnnotations(PixelRect rr, double s)
        {
            AnnLayer.Children.Clear();
            _annHits.Clear();
            if (_tableMode) return;     // ج: حالت جدول — بدون عنوان‌گذاری
            var rect = new Rect(rr.Left / s, rr.Top / s, rr.Width / s, rr.Height / s);
            bool light = PlotTheme.IsLight;
            // Label chips get a translucent background chosen by whether the plot theme is light.
            var chipBg = Palette.ToBrush(light ? "#E6FFFFFF" : "#D9151A22");
            foreach (var ann in _anns)
            {
                // Records where this annotation's elements start, so the opacity loop at the end
                // touches only them.
                int mark = AnnLayer.Children.Count;
                var av = AnchorView(ann);
                // Point labels and horizontal lines tied to a hidden curve are neither drawn nor
                // hit-tested, and are deselected. Other kinds stay visible.
                if (av != null && !av.Shown && (ann.Kind == "point" || ann.Kind == "hline"))
                {
                    if (_annSel == ann) _annSel = null;     // برچسب وابستهٔ منحنی پنهان باید با آن بخوابد
                    continue;
                }
                // A valid hex colour is adapted to the theme. Failing that, a point label takes
                // its curve's colour, and anything else uses a fixed theme-adapted default.
                var col = Palette.ToBrush(PlotTheme.IsHex(ann.Color) ? PlotTheme.Adapt(ann.Color) : (ann.Kind == "point" && av != null) ? av.Hex : PlotTheme.Adapt("#F4CF4E"));
                bool sel = ann == _annSel;
                // Width is at least 0.5, and selection adds 1. A width of 2 is drawn at 3 while
                // selected.
                double th = Math.Max(0.5, ann.Width) + (sel ? 1 : 0);
                string dash = string.IsNullOrEmpty(ann.Dash) ? (ann.Kind == "hline" || ann.Kind == "vline" ? "dash" : "solid") : ann.Dash;
                switch (ann.Kind)
                {
                    case "vline":
                    {
                        var p = AnnXPixel(ann.X1);
                        // Nothing is drawn when the vertical line falls outside the plot area.
                        if (p < rect.Left || p > rect.Right) break;
                        AnnLine(new Point(p, rect.Top), new Point(p, rect.Bottom), col, th, dash);
                        var lb = AnnLabel(ann, col, chipBg, sel);
                        // The label sits 4 units right of the line but is pulled left so it never
                        // passes the right edge of the plot.
                        Place(lb, Math.Min(p + 4, rect.Right - 4 - Measure(lb).Width), rect.Top + 4);
                        // Both the full-height line and the label box act as the body for hit
                        // testing.
                        AddHit(ann, "body", new Point(p, rect.Top), new Point(p, rect.Bottom), BoundsOf(lb));
                        break;
                    }
                    case "hline":
                    {
                        var p = AnnPixel(ann, ann.X1, ann.Y1);
                        // Only `Y1` sets the position, and a NaN or out-of-range value skips the
                        // line.
                        if (double.IsNaN(p.Y) || p.Y < rect.Top || p.Y > rect.Bottom) break;
                        AnnLine(new Point(rect.Left, p.Y), new Point(rect.Right, p.Y), col, th, dash);
                        var lb = AnnLabel(ann, col, chipBg, sel);
                        // The label sits just above the line at the right edge of the plot.
                        var sz = Measure(lb); Place(lb, rect.Right - sz.Width - 6, p.Y - sz.Height - 2);
                        AddHit(ann, "body", new Point(rect.Left, p.Y), new Point(rect.Right, p.Y), BoundsOf(lb));
                        break;
                    }
                    case "arrow":
                    case "line":
                    {
                        var p1 = AnnPixel(ann, ann.X1, ann.Y1); var p2 = AnnPixel(ann, ann.X2, ann.Y2);
                        if (double.IsNaN(p1.X) || double.IsNaN(p2.X)) break;
                        AnnLine(p1, p2, col, th, dash);
                        if (ann.Kind == "arrow")
                        {
                            // Head size grows with thickness: a width of 2 gives 7 + 4.4 = 11.4.
                            double hs = 7 + th * 2.2;
                            // An empty `Head` is treated as "end". "both" adds the reversed head,
                            // and "none" draws neither.
                            if (ann.Head == "end" || ann.Head == "both" || string.IsNullOrEmpty(ann.Head)) AnnArrowHead(p1, p2, col, hs);
                            if (ann.Head == "both") AnnArrowHead(p2, p1, col, hs);
                        }
                        if (!string.IsNullOrEmpty(ann.Text))
                        { var lb = AnnLabel(ann, col, chipBg, sel); Place(lb, p1.X + 4, p1.Y + 4); }
                        // Endpoint handles are drawn and hit-tested only while selected, so only
                        // the selected shape can be reshaped.
                        if (sel) { Handle(p1, col); Handle(p2, col); AddHit(ann, "p1", p1, p1, Rect.Empty); AddHit(ann, "p2", p2, p2, Rect.Empty); }
                        AddHit(ann, "body", p1, p2, Rect.Empty);
                        break;
                    }
                    case "rect": case "ellipse": case "circle":
                    {
                        var p1 = AnnPixel(ann, ann.X1, ann.Y1); var p2 = AnnPixel(ann, ann.X2, ann.Y2);
                        if (double.IsNaN(p1.X) || double.IsNaN(p2.X)) break;
                        // `Rect` normalises two corners given in any order. A circle uses the
                        // largest centred square, so a 100×40 box becomes a 40×40 square offset 30
                        // from the left.
                        var box = new Rect(p1, p2);
                        var b2 = box;
                        if (ann.Kind == "circle")
                        { double d = Math.Min(box.Width, box.Height); b2 = new Rect(box.Left + (box.Width - d) / 2, box.Top + (box.Height - d) / 2, d, d); }
                        var c = col.Color;
                        System.Windows.Shapes.Shape sh = ann.Kind == "rect" ? (System.Windows.Shapes.Shape)new System.Windows.Shapes.Rectangle() : new System.Windows.Shapes.Ellipse();
                        sh.Width = b2.Width; sh.Height = b2.Height;
                        sh.Stroke = col; sh.StrokeThickness = th;
                        sh.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(
                            (byte)(sel ? 60 : (ann.Kind == "rect" ? 38 : 22)), c.R, c.G, c.B));
                        ApplyDash(sh, dash, th);
                        Place(sh, b2.Left, b2.Top);
                        if (!string.IsNullOrEmpty(ann.Text))
                        { var lb = AnnLabel(ann, col, chipBg, sel);
                            // Rectangle labels sit inside the top-left corner. Ellipse and circle
                            // labels are centred above the drawn shape.
                            if (ann.Kind == "rect") Place(lb, box.Left + 4, box.Top + 4);
                            else { lb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); Place(lb, b2.Left + b2.Width / 2 - lb.DesiredSize.Width / 2, b2.Top - lb.DesiredSize.Height - 2); } }
                        if (sel)
                        {
                            // The four handles sit at the corners of the stored box, not the
                            // circle's square. c1 is (X1, Y1) and c3 is (X2, Y2).
                            var p3 = AnnPixel(ann, ann.X1, ann.Y1); var p4 = AnnPixel(ann, ann.X2, ann.Y2);
                            var p5 = new Point(p4.X, p3.Y); var p6 = new Point(p3.X, p4.Y);
                            foreach (var h in new[] { Tuple.Create("c1", p3), Tuple.Create("c2", p5), Tuple.Create("c3", p4), Tuple.Create("c4", p6) })
                            { Handle(h.Item2, col); AddHit(ann, h.Item1, h.Item2, h.Item2, Rect.Empty); }
                        }
                        // The body hit area is the drawn bounds, so a circle is hit only within
                        // its square.
                        AddHit(ann, "body", default(Point), default(Point), b2);
                        break;
                    }
                    case "text":
                    {
                        var p1 = AnnPixel(ann, ann.X1, ann.Y1);
                        if (double.IsNaN(p1.X)) break;
                        var lb = AnnLabel(ann, col, chipBg, sel);
                        // Free text is placed with its top-left corner on the anchor point.
                        Place(lb, p1.X, p1.Y);
                        AddHit(ann, "body", default(Point), default(Point), BoundsOf(lb));
                        break;
                    }
                    case "point":
                    {
                        var p1 = AnnPixel(ann, ann.X1, ann.Y1);
                        if (double.IsNaN(p1.X)) break;
                        var lb = AnnLabel(ann, col, chipBg, sel);
                        var sz = Measure(lb);
                        // The label box is offset from the marker by `Dx`, `Dy` in overlay units.
                        double bx = p1.X + ann.Dx, by2 = p1.Y + ann.Dy;
                        double ax = bx + sz.Width / 2, ay = by2 + sz.Height / 2;      // گرهٔ خط: نزدیک‌ترین نقطهٔ جعبه به نشانگر
                        // The leader line ends at the box centre, clamped to the box edge on each
                        // axis that lies past the marker. With the marker at (100, 100) and a
                        // 60×20 box at (120, 80), the centre is (150, 90) and X clamps to 120,
                        // giving (120, 90).
                        if (p1.X < bx) ax = bx; else if (p1.X > bx + sz.Width) ax = bx + sz.Width;
                        if (p1.Y < by2) ay = by2; else if (p1.Y > by2 + sz.Height) ay = by2 + sz.Height;
                        AnnLine(p1, new Point(ax, ay), col, Math.Max(0.8, th - 0.4), dash);
                        // The marker is drawn after the leader so it sits on top of it.
                        AnnMarker(p1, ann.Marker, col, light, 5 + th);
                        Place(lb, bx, by2);
                        // The label box and the marker are separate hit parts, so the box can be
                        // dragged apart from its anchor.
                        AddHit(ann, "box", default(Point), default(Point), new Rect(bx, by2, sz.Width, sz.Height));
                        AddHit(ann, "body", p1, p1, Rect.Empty);
                        break;
                    }
                }
                // Opacity is clamped to 0.1–1, with a non-positive value treated as 1. It is
                // applied to each element this annotation added, labels included.
                double op = Math.Max(0.1, Math.Min(1, ann.Opacity <= 0 ? 1 : ann.Opacity));
                for (int i = mark; i < AnnLayer.Children.Count; i++) AnnLayer.Children[i].Opacity = op;  // شفافیت
            }
        }

        static bool IsBoxKind(string k) => k == "rect" || k == "ellipse" || k == "circle";

        /// <summary>
        /// Everything placed here joins the layer, and so falls under the per-annotation opacity
        /// loop.
        /// </summary>
        void Place(FrameworkElement el, double x, double y) { Canvas.SetLeft(el, x); Canvas.SetTop(el, y); AnnLayer.Children.Add(el); }
        /// <summary>
        /// Measuring with unlimited space gives the element's natural size without arranging it.
        /// </summary>
        static Size Measure(FrameworkElement el) { el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); return el.DesiredSize; }
        /// <summary>
        /// Reads the element's canvas position, so it must be called after `Place`, because an
        /// unset left or top reads as NaN.
        /// </summary>
        static Rect BoundsOf(FrameworkElement el)
        { var sz = Measure(el); return new Rect(Canvas.GetLeft(el), Canvas.GetTop(el), sz.Width, sz.Height); }

        /// <summary>
        /// Solid, or any unknown name, leaves the dash array unset. WPF scales dash entries by
        /// stroke thickness, so "dash" at thickness 2 draws 12 on and 8 off.
        /// </summary>
        static void ApplyDash(System.Windows.Shapes.Shape sh, string dash, double th)
        {
            if (dash == "dash")
                sh.StrokeDashArray = new System.Windows.Media.DoubleCollection { 6, 4 };
            else if (dash == "dot")
                sh.StrokeDashArray = new System.Windows.Media.DoubleCollection { 1, 2.5 };
            if (dash == "dot") sh.StrokeDashCap = System.Windows.Media.PenLineCap.Round;
        }

        /// <summary>
        /// The line carries its own endpoints, so it needs no canvas position and is added to the
        /// layer directly.
        /// </summary>
        void AnnLine(Point a, Point b, System.Windows.Media.Brush brush, double th, string dash)
        {
            var l = new System.Windows.Shapes.Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = brush, StrokeThickness = th };
            ApplyDash(l, dash, th); AnnLayer.Children.Add(l);
        }
    }
}
