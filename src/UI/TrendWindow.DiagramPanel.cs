/*
 * Handles the diagram side of the trend window, plus export and import of custom searches as
 * tab-separated text. Diagram documents are held in _diagrams and the current one in _diagram.
 * Selection goes through SelectDiagram into SetDiagram, which points _dgOpt at the document's
 * options object and loads _diagramBmp. SetDiagramMode then reads _dgOpt to lay out the split pane
 * or the background image. Pan and zoom live in _dgScale, _dgX and _dgY, which
 * ApplyDiagramTransform pushes to the view. Follow mode narrows the series list to the current
 * diagram's pin tags and keeps a snapshot so the earlier state can be put back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ScottPlot;
using FenvoNo.ExcelIO;

namespace FenvoNo.UI
{
    public partial class TrendWindow : Window
    {
        /// <summary>
        /// Writes a header line, then one "name TAB query" line per search, in UTF-8 with a byte
        /// order mark. Cancelling the dialog writes nothing. The status text changes only after a
        /// successful write; a failed write shows the exception message instead.
        /// </summary>
        private void ExportCustom(List<CustomSearch> items)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = L("cs.filter") + "|*.txt|*.*|*.*",
                FileName = "FenvoNo-" + L("cs.file") + ".txt",
            };
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("# FenvoNo custom searches");
            foreach (CustomSearch c in items)
            {
                // Tabs inside a name or query become spaces, so ImportCustom's split on tab always
                // finds the name in the first field and the query in the second; "a\tb" is written
                // as "a b".
                sb.AppendLine(c.Name.Replace('\t', ' ') + "\t" + c.Query.Replace('\t', ' '));
            }

            try
            {
                System.IO.File.WriteAllText(
                    dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
                StatusHover.Text = L("cs.exported", items.Count, dlg.FileName);
            }
            catch (Exception ex)
            {
                ChoiceDialog.Ask(this, L("cs.name"), ex.Message, L("ok"));
            }
        }

        /// <summary>
        /// Merges a file into the list from LoadCustom and counts each skipped line as a duplicate
        /// or as over the MaxCustom limit. Blank lines and lines starting with "#" are ignored. The
        /// list is saved and the counts are reported even when nothing was added.
        /// </summary>
        private void ImportCustom()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = L("cs.filter") + "|*.txt|*.*|*.*",
            };
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }

            string[] lines;
            try
            {
                // A read failure shows the message and returns before the stored list is touched.
                lines = System.IO.File.ReadAllLines(dlg.FileName, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                ChoiceDialog.Ask(this, L("cs.name"), ex.Message, L("ok"));
                return;
            }

            var list = LoadCustom();
            int added = 0;
            int dup = 0;
            int full = 0;
            foreach (string raw in lines)
            {
                // The whole line is trimmed before splitting, so a leading tab is lost: "\tq" and
                // "q" both give name "q" and query "q".
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                string[] parts = line.Split('\t');
                string name = parts[0].Trim();
                // With no tab the single field serves as both name and query; "temp" yields name
                // "temp", query "temp".
                string query = (parts.Length > 1 ? parts[1] : parts[0]).Trim();
                if (query.Length == 0)
                {
                    continue;
                }

                // Exact, case-sensitive match against the stored searches and against those
                // already added earlier in this import. It is checked before the size limit, so a
                // repeated query counts as a duplicate even when the list is full.
                if (list.Any(c => c.Query == query))
                {
                    dup++;
                    continue;
                }

                if (list.Count >= MaxCustom)
                {
                    full++;
                    continue;
                }

                // An empty name (for example "  \tq") falls back to the query text.
                list.Add(new CustomSearch { Name = name.Length > 0 ? name : query, Query = query });
                added++;
            }

            SaveCustom(list);
            StatsExpander.IsExpanded = true;
            ChoiceDialog.Ask(
                this,
                L("cs.name"),
                L("cs.imported", added, dup, full, MaxCustom),
                L("ok"));
        }

        // --- Diagram over matningen ---
        private void LoadDiagramFromWorkbook()
        {
            // The picker binds to the observable _diagrams collection, so refilling that
            // collection refreshes the picker's items.
            DiagramPicker.ItemsSource = _diagrams;
            DiagramPicker.DisplayMemberPath = "Name";
            DiagramStore.LoadAll(list =>
            {
                // The callback body touches controls and _diagrams, so it is queued onto the
                // window's dispatcher rather than run where LoadAll calls it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _diagrams.Clear();
                    foreach (DiagramDoc d in list)
                    {
                        _diagrams.Add(d);
                    }

                    if (list.Any(d => d.Png == null))
                    {
                        StatusHover.Text = L("dg.missing");
                    }

                    // Senast nyttjat diagram som har bild.
                    DiagramDoc last = list
                        .Where(d => d.Png != null)
                        .OrderByDescending(d => d.Options?.Used ?? 0)
                        .FirstOrDefault();
                    // last is null when no document has an image; SelectDiagram then clears the
                    // view. Passing false leaves Mode and Used unchanged and skips saving.
                    SelectDiagram(last, false);
                    UpdateDiagramButtons();
                }));
            });
        }

        /// <summary>
        /// Central selection path used by the picker, the previous and next buttons, import and
        /// remove. A user pick also forces a non-zero mode and stamps Used, which is the value the
        /// most-recent ordering sorts by. A document without an image can stay selected in the
        /// picker while the view shows nothing.
        /// </summary>
        private void SelectDiagram(DiagramDoc doc, bool userPick)
        {
            // Setting SelectedItem raises SelectionChanged; the flag makes
            // DiagramPicker_SelectionChanged ignore that echo so it does not call SelectDiagram
            // again.
            _pickerSyncing = true;
            DiagramPicker.SelectedItem = doc;
            _pickerSyncing = false;

            if (doc != null && userPick)
            {
                // Visa det man öppnar — men bara explicit: rutan längst ner och
                // välj-funktionerna öppnar INTE diagramrutan.
                if (doc.Options == null) doc.Options = new DiagramOptions();
                if (doc.Options.Mode == 0)
                {
                    doc.Options.Mode = 1;
                }

                doc.Options.Used = DateTime.Now.Ticks;
            }

            // A document with no image is passed as null, so _diagram also becomes null for it.
            SetDiagram((doc != null && doc.Png != null) ? doc : null);
            if (doc != null && userPick)
            {
                SaveDiagramLayout();
            }

            ApplyFollow();
            UpdateDiagramButtons();
        }

        private void DiagramPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_pickerSyncing)
            {
                return;
            }

            // Reselecting the document already shown does nothing.
            if (DiagramPicker.SelectedItem is DiagramDoc doc && doc != _diagram)
            {
                SelectDiagram(doc, true);
            }
        }

        private void DiagramPrev_Click(object sender, RoutedEventArgs e)
        {
            StepDiagram(-1);
        }

        private void DiagramNext_Click(object sender, RoutedEventArgs e)
        {
            StepDiagram(1);
        }

        /// <summary>
        /// Steps only through documents that have images, clamped at both ends. With 3 images at
        /// index 2, +1 gives k = 2 = i, so nothing happens. With no current diagram, i = -1 and
        /// either direction lands on index 0.
        /// </summary>
        private void StepDiagram(int step)
        {
            var imgs = _diagrams.Where(d => d.Png != null).ToList();
            if (imgs.Count < 2)
            {
                return;
            }

            int i = _diagram == null ? -1 : imgs.IndexOf(_diagram);
            int k = Math.Max(0, Math.Min(imgs.Count - 1, i + step));
            if (k != i)
            {
                SelectDiagram(imgs[k], true);
            }
        }

        // Följ diagram: visar bara de serier som finns i aktuellt diagram.
        // Global inställning.
        private static string FollowFile
        {
            get
            {
                // Per-user file holding "1" or "0"; being static, the path is the same for every
                // window instance.
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FenvoNo", "follow.txt");
            }
        }

        private void LoadFollowSetting()
        {
            try
            {
                // Checked only when the file exists and its trimmed text is exactly "1". Any read
                // error is swallowed and leaves the checkbox as it was.
                DgFollow.IsChecked = System.IO.File.Exists(FollowFile)
                    && System.IO.File.ReadAllText(FollowFile).Trim() == "1";
            }
            catch
            {
            }
        }

        private void DgFollow_Click(object sender, RoutedEventArgs e)
        {
            // The setting is written before the change is applied, but a write failure is ignored,
            // so the toggle still takes effect for the running session.
            bool on = DgFollow.IsChecked == true;
            try
            {
                System.IO.Directory.CreateDirectory(
                    System.IO.Path.GetDirectoryName(FollowFile));
                System.IO.File.WriteAllText(FollowFile, on ? "1" : "0");
            }
            catch
            {
            }

            if (on)
            {
                ApplyFollow();
            }
            else
            {
                RestoreFollow();
            }
        }

        private void ApplyFollow()
        {
            // Does nothing with follow off, no current diagram, or a diagram without pins; the
            // series list is then left as it is.
            if (DgFollow.IsChecked != true || _diagram == null || _diagram.Pins.Count == 0)
            {
                return;
            }

            if (_followSnapshot == null)
            {
                // Taken only on the first application and kept while diagrams change or pins move,
                // so RestoreFollow returns to the state before follow began. Entries are keyed by
                // SeriesView instance, so views created later are not in it.
                _followSnapshot = _views.ToDictionary(v => v, v => Tuple.Create(v.Item.Included, v.Visible));
            }

            // Tag comparison uses the default string equality, which is ordinal and
            // case-sensitive.
            HashSet<string> tags = new HashSet<string>(_diagram.Pins.Select(p => p.Tag));
            foreach (SeriesView v in _views)
            {
                bool show = tags.Contains(v.Data.Tag);
                v.Item.Included = show;
                v.Visible = show;
                v.Item.IsVisible = show;
                if (show)
                {
                    v.LegendHidden = false;   // en komponent ska synas när den väljs
                }
            }
            IncludedChanged();
        }

        /// <summary>
        /// Puts back Included and Visible for every snapshotted view, with IsVisible mirroring
        /// Visible. LegendHidden is not restored. Clearing the snapshot lets the next ApplyFollow
        /// capture a fresh one.
        /// </summary>
        private void RestoreFollow()
        {
            if (_followSnapshot == null)
            {
                return;
            }

            foreach (var kv in _followSnapshot)
            {
                kv.Key.Item.Included = kv.Value.Item1;
                kv.Key.Visible = kv.Value.Item2;
                kv.Key.Item.IsVisible = kv.Value.Item2;
            }

            _followSnapshot = null;
            IncludedChanged();
        }

        /// <summary>Nålarna har ändrats: återspegla dem i serielistan om följ är på.</summary>
        private void AfterPinsChanged()
        {
            // Re-running ApplyFollow lets a newly pinned tag appear and an unpinned one disappear,
            // against the snapshot already held.
            if (DgFollow.IsChecked == true)
            {
                ApplyFollow();
            }
        }

        /// <summary>
        /// Shows a document or clears the view. _dgOpt must be assigned before
        /// SyncDiagramOptionControls and SetDiagramMode, because both read it.
        /// </summary>
        private void SetDiagram(DiagramDoc doc)
        {
            _diagram = doc;
            ClearBoxes();
            if (doc == null || doc.Png == null)
            {
                _diagramBmp = null;
                DiagramImage.Source = null;
                BgImage.Source = null;
                // With _diagram now null, SetDiagramMode forces the off mode anyway, and passing
                // false writes nothing to any options.
                SetDiagramMode(DgOff, false);
                UpdateDiagramButtons();
                return;
            }

            _dgOpt = doc.Options ?? new DiagramOptions { };
            // Writing the options back means later edits through _dgOpt land on this document's
            // own options object.
            doc.Options = _dgOpt;
            _diagramBmp = DiagramImportDialog.LoadBitmap(doc.Png, 0);
            DiagramImage.Source = _diagramBmp;
            // Sizing the element to pixel dimensions makes one image pixel equal _dgScale units
            // under the transform; FitDiagram and the pin math in DiagramHost_MouseMove rely on
            // this.
            DiagramImage.Width = _diagramBmp.PixelWidth;
            DiagramImage.Height = _diagramBmp.PixelHeight;
            BgImage.Source = _diagramBmp;
            _diagramLum = Watermark.MeanLuminance(_diagramBmp);
            DiagramTitle.Text = doc.Name;
            DiagramEmpty.Visibility = Visibility.Collapsed;
            // The fit is deferred until the host has a real size; DiagramHost_SizeChanged or the
            // split-mode dispatch in SetDiagramMode performs it.
            _dgNeedFit = true;
            SyncDiagramOptionControls();
            SetDiagramMode(_dgOpt.Mode, false);
            UpdateDiagramButtons();
            UpdateDiagram();
        }

        /// <summary>
        /// Each result pair (name, image data) becomes its own document. Each save runs separately,
        /// and a status message appears once all of them have reported back.
        /// </summary>
        private void DiagramImport_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new DiagramImportDialog { Owner = this };
            if (dlg.ShowDialog() != true || dlg.Results.Count == 0)
            {
                return;
            }

            // Flera diagram: varje sparas för sig (välj ett i listan).
            // Inställningarna ärvs från aktuellt diagram — samma utseende som det man redan
            // har — men inte zoom/bakgrundsförskjutning, som hör till varje diagram.
            DiagramDoc first = null;
            // pending counts down and failed counts up only inside dispatcher-queued actions, so
            // both change on the UI thread. The final status is written when pending reaches zero.
            int pending = dlg.Results.Count;
            int failed = 0;
            foreach (var r in dlg.Results)
            {
                DiagramDoc doc = new DiagramDoc
                {
                    Name = r.Item1,
                    Embedded = dlg.ResultEmbedded,
                    Png = r.Item2,
                    Pins = new List<DiagramPin> { },
                    Options = _diagram != null && _diagram.Options != null
                        ? _diagram.Options.Clone()
                        : new DiagramOptions { },
                };
                // Pan and zoom are per document, so the cloned options get zoom 1 and offsets 0.
                doc.Options.BgZoom = 1;
                doc.Options.BgDx = doc.Options.BgDy = 0;
                if (doc.Options.Mode == 0)
                {
                    doc.Options.Mode = 1;
                }

                doc.Options.Used = DateTime.Now.Ticks;
                _diagrams.Add(doc);
                if (first == null)
                {
                    first = doc;
                }

                DiagramStore.SaveAll(doc, ok => Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!ok)
                    {
                        failed++;
                    }

                    if (--pending == 0)
                    {
                        StatusHover.Text = failed == 0 ? L("dg.saved") : L("dg.savefail");
                    }
                })));
            }

            StatusHover.Text = L("dg.saving");
            // Mode and Used were already set on the new documents, so a non-user selection is
            // enough here and SaveDiagramLayout is not called.
            SelectDiagram(first, false);
        }

        private void DiagramRemove_Click(object sender, RoutedEventArgs e)
        {
            if (_diagram == null)
            {
                return;
            }

            if (MessageBox.Show(
                    this, L("dg.confirm.remove"), "FenvoNo",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // The document is captured before SelectDiagram replaces _diagram, so the store
            // removes the right one.
            DiagramDoc doc = _diagram;
            _diagrams.Remove(doc);
            // Falls back to the most recently used remaining document that has an image, or to
            // none.
            SelectDiagram(
                _diagrams.Where(d => d.Png != null)
                        .OrderByDescending(d => d.Options?.Used ?? 0)
                        .FirstOrDefault(),
                false);
            DiagramStore.Remove(doc, ok => Dispatcher.BeginInvoke(new Action(() =>
            {
                StatusHover.Text = ok ? L("dg.removed") : L("dg.savefail");
            })));
        }

        private void DiagramMode_Click(object sender, RoutedEventArgs e)
        {
            // Each mode button must carry its mode number as a string Tag; anything else makes
            // int.Parse throw.
            int mode = int.Parse((string)((FrameworkElement)sender).Tag);
            SetDiagramMode(mode, true);
        }

        private void SetDiagramMode(int mode, bool save)
        {
            if (_diagram == null)
            {
                mode = DgOff;
            }

            // The last non-zero row height is kept, so leaving split mode (height 0) and coming
            // back restores the size the user dragged to.
            if (DiagramRow.Height.Value > 0)
            {
                _dgRowHeight = DiagramRow.Height;
            }

            bool split = mode == DgSplit;
            bool bg = mode == DgBackground;
            DiagramRow.Height = split ? _dgRowHeight : new GridLength(0);
            DiagramPane.Visibility = split ? Visibility.Visible : Visibility.Collapsed;
            DiagramSplitter.Visibility = split ? Visibility.Visible : Visibility.Collapsed;
            BgImage.Visibility = bg ? Visibility.Visible : Visibility.Collapsed;
            BgBoxes.Visibility = bg ? Visibility.Visible : Visibility.Collapsed;
            BgAdjustToggle.Visibility = BgFitButton.Visibility = bg
                ? Visibility.Visible : Visibility.Collapsed;
            if (!bg)
            {
                // Leaving background mode also ends box adjusting, so the hidden boxes do not take
                // mouse input.
                BgAdjustToggle.IsChecked = false;
                BgBoxes.IsHitTestVisible = false;
            }

            // Bakgrundsläget kräver genomskinlig plotbakgrund.
            Plt.FigureBackground.Color = bg ? ScottPlot.Colors.Transparent : P(PlotTheme.Background);
            Plt.DataBackground.Color = bg ? ScottPlot.Colors.Transparent : P(PlotTheme.DataBackground);

            // Rutnätet syns aldrig bakom diagrammet — stängs av medan bakgrund är valt
            // och återställs sedan (i minnet, inte i dokumentet).
            if (bg && !_gridAutoHidden)
            {
                // The flag makes the grid state get recorded only on entering background mode. A
                // second call while already in background mode does not overwrite _gridBefore with
                // the hidden state.
                _gridBefore = GridToggle.IsChecked == true;
                GridToggle.IsChecked = false;
                ApplyGrid();
                _gridAutoHidden = true;
            }
            else if (!bg && _gridAutoHidden)
            {
                GridToggle.IsChecked = _gridBefore;
                ApplyGrid();
                _gridAutoHidden = false;
            }

            DgModeOff.IsChecked = mode == DgOff;
            DgModeSplit.IsChecked = split;
            DgModeBg.IsChecked = bg;
            // Av skrivs bara in i alternativen när användaren väljer det; övriga
            // lägen skrivs alltid in.
            if (_diagram != null && mode != 0)
            {
                // Because SetDiagram re-applies _dgOpt.Mode, this keeps the options in step with
                // what is on screen.
                _dgOpt.Mode = mode;
            }

            if (save && _diagram != null)
            {
                _dgOpt.Mode = mode;
                SaveDiagramLayout();
            }

            // Vattenstämpelns ton följer hur mörk bakgrunden är, med bakgrundsdiagrammets
            // genomskinlighet inräknad.
            UpdateWatermarkTone();
            // The queued action runs at Loaded priority, after the layout pass. It fits the view
            // if a fit is pending; otherwise it only repositions the pin boxes for the current
            // transform.
            if (split)
            {
                // Först nu är rutan layoutad (split-läget öppnar med höjd 0), så först
                // här ska vyn passas in.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_dgNeedFit)
                    {
                        FitDiagram();
                    }
                    else
                    {
                        LayoutPinBoxes();
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            UpdateDiagram();
            // The plot is redrawn last, so the background colour and grid changes above show up
            // together.
            PlotCtl.Refresh();
        }

        private void UpdateDiagramButtons()
        {
            bool any = _diagram != null;
            DgModeOff.IsEnabled = DgModeSplit.IsEnabled = DgModeBg.IsEnabled = any;
            DiagramPicker.IsEnabled = _diagrams.Count > 0;
            // These rows show whenever any document exists, even one without an image.
            DgExtra.Visibility = DgRow2.Visibility = _diagrams.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            var imgs = _diagrams.Where(d => d.Png != null).ToList();
            // Previous and next follow the position among documents that have images: with 3
            // images at index 0, previous is off and next is on. With no current diagram, i is -1
            // and both are off.
            int i = _diagram == null ? -1 : imgs.IndexOf(_diagram);
            DiagramPrev.IsEnabled = i > 0;
            DiagramNext.IsEnabled = i >= 0 && i < imgs.Count - 1;
            DiagramOptsToggle.IsEnabled = any;
            DiagramEditToggle.IsEnabled = any;
            DiagramRemoveButton.IsEnabled = any;
            DiagramHint.Text = DiagramEditToggle.IsChecked == true
                ? L("dg.hint.edit") : L("dg.hint.view");
        }

        private void DiagramEdit_Click(object sender, RoutedEventArgs e)
        {
            UpdateDiagramButtons();
            UpdateDiagram();
        }

        private void UpdateWatermarkTone()
        {
            // The theme value is read first because AnaWatermark uses it on its own.
            double lum = PlotTheme.DataLuminance;
            // Returns while the overlay or the background image is not yet set.
            if (WatermarkOverlay == null || BgImage == null)
            {
                return;
            }

            // Weights the diagram's mean luminance by the background opacity when the image is
            // visible. With opacity 0.4, diagram 0.9 and theme 0.1, blend = 0.36 + 0.06 = 0.42,
            // which is not above 0.45, so Dark stays false.
            double blend = _diagramBmp != null && BgImage.Visibility == Visibility.Visible
                ? _dgOpt.BgOpacity * _diagramLum + (1 - _dgOpt.BgOpacity) * lum
                : lum;
            WatermarkOverlay.Dark = blend > 0.45;
            if (AnaWatermark != null)
            {
                AnaWatermark.Dark = lum > 0.45;
            }
        }

        private void SyncDiagramOptionControls()
        {
            // The flag stops DiagramOpt_Changed and DgBgOpacity_ValueChanged from writing back
            // into _dgOpt while controls are being set from it.
            _dgSyncing = true;
            DgOptTag.IsChecked = _dgOpt.ShowTag;
            DgOptSuffix.IsEnabled = _dgOpt.ShowTag;
            DgOptNo.IsChecked = _dgOpt.ShowNo;
            DgOptSuffix.IsChecked = _dgOpt.ShowSuffix;
            DgOptUnit.IsChecked = _dgOpt.ShowUnit;
            DgOptDesc.IsChecked = _dgOpt.ShowDesc;
            // FontSize 0, 1 and 2 map to small, medium and large; Background 0, 1 and 2 map to
            // clear, dark and white. DiagramOpt_Changed reads them back with the same numbers.
            DgFontS.IsChecked = _dgOpt.FontSize == 0;
            DgFontM.IsChecked = _dgOpt.FontSize == 1;
            DgFontL.IsChecked = _dgOpt.FontSize == 2;
            DgBgClear.IsChecked = _dgOpt.Background == 0;
            DgBgDark.IsChecked = _dgOpt.Background == 1;
            DgBgWhite.IsChecked = _dgOpt.Background == 2;
            // Opacity is stored from 0 to 1 and shown on a 0 to 100 slider; 0.35 shows as 35 and
            // "35%".
            DgBgOpacity.Value = Math.Round(_dgOpt.BgOpacity * 100);
            DgBgOpacityText.Text = Math.Round(_dgOpt.BgOpacity * 100) + "%";
            DgBgBoxes.IsChecked = _dgOpt.BgShowBoxes;
            BgImage.Opacity = _dgOpt.BgOpacity;
            _dgSyncing = false;
        }

        private void DiagramOpt_Changed(object sender, RoutedEventArgs e)
        {
            // Returns while DgOptNo is still null, so a handler raised before all controls are
            // assigned does nothing.
            if (_dgSyncing || DgOptNo == null)
            {
                return;
            }

            _dgOpt.ShowTag = DgOptTag.IsChecked == true;
            DgOptSuffix.IsEnabled = _dgOpt.ShowTag;
            _dgOpt.ShowNo = DgOptNo.IsChecked == true;
            _dgOpt.ShowSuffix = DgOptSuffix.IsChecked == true;
            _dgOpt.ShowUnit = DgOptUnit.IsChecked == true;
            _dgOpt.ShowDesc = DgOptDesc.IsChecked == true;
            // No size checked (or medium) gives 1, and no background checked (or clear) gives 0.
            _dgOpt.FontSize = DgFontS.IsChecked == true
                ? 0 : (DgFontL.IsChecked == true ? 2 : 1);
            _dgOpt.Background = DgBgDark.IsChecked == true
                ? 1 : (DgBgWhite.IsChecked == true ? 2 : 0);
            _dgOpt.BgShowBoxes = DgBgBoxes.IsChecked == true;
            // Existing boxes are removed before UpdateDiagram runs with the new label options.
            ClearBoxes();
            UpdateDiagram();
            SaveDiagramLayout();
        }

        private void DgBgOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (DgBgOpacityText == null)
            {
                return;
            }

            // The percentage label follows the slider even during a sync; only the write to _dgOpt
            // is suppressed.
            DgBgOpacityText.Text = Math.Round(e.NewValue) + "%";
            if (_dgSyncing || BgImage == null)
            {
                return;
            }

            // Saving is left to DgBgOpacity_Commit, so dragging the slider does not call
            // SaveDiagramLayout on every value.
            _dgOpt.BgOpacity = e.NewValue / 100.0;
            BgImage.Opacity = _dgOpt.BgOpacity;
            UpdateWatermarkTone();
        }

        private void DgBgOpacity_Commit(object sender, MouseButtonEventArgs e)
        {
            SaveDiagramLayout();
        }

        private void DiagramOptsPopup_Closed(object sender, EventArgs e)
        {
            _dgOptsClosedAt = DateTime.Now;
        }

        private void DiagramOptsToggle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // En musklickning som just stängde popupen ska inte öppna den igen.
            if ((DateTime.Now - _dgOptsClosedAt).TotalMilliseconds < 250)
            {
                // Forcing the toggle unchecked and handling the click keeps it from flipping
                // straight back to checked.
                DiagramOptsToggle.IsChecked = false;
                e.Handled = true;
            }
        }

        private void FitDiagram()
        {
            // Skips while the host is under 10 units in either dimension, as with the split row at
            // height 0. _dgNeedFit then stays set for a later attempt.
            if (_diagramBmp == null || DiagramHost.ActualWidth < 10 || DiagramHost.ActualHeight < 10)
            {
                return;
            }

            double iw = _diagramBmp.PixelWidth;
            double ih = _diagramBmp.PixelHeight;
            // Fits the whole image with a 2% margin and centres it. For a host of 800x600 and an
            // image of 1600x1000, the scale is min(0.5, 0.6) × 0.98 = 0.49; the image fills
            // 784x490 and sits at (8, 55).
            _dgScale = Math.Min(DiagramHost.ActualWidth / iw, DiagramHost.ActualHeight / ih) * 0.98;
            _dgX = (DiagramHost.ActualWidth - iw * _dgScale) / 2.0;
            _dgY = (DiagramHost.ActualHeight - ih * _dgScale) / 2.0;
            _dgNeedFit = false;
            ApplyDiagramTransform();
        }

        private void ApplyDiagramTransform()
        {
            DiagramScale.ScaleX = DiagramScale.ScaleY = _dgScale;
            DiagramShift.X = _dgX;
            DiagramShift.Y = _dgY;
            DiagramZoomText.Text = Math.Round(_dgScale * 100) + "%";
            // Pin boxes are repositioned on every transform change so they stay over their image
            // points.
            LayoutPinBoxes();
        }

        private void ZoomDiagramAt(Point p, double factor)
        {
            if (_diagramBmp == null)
            {
                return;
            }

            // Keeps the image point under p fixed. From scale 1 with _dgX 0, p.X 100 and factor 2,
            // _dgX becomes 100 − 100 × 2 = −100, and image x 100 still maps to 100. At the 0.03 or
            // 8 limit, ns equals the old scale and nothing moves.
            double ns = Math.Max(0.03, Math.Min(8.0, _dgScale * factor));
            _dgX = p.X - (p.X - _dgX) * ns / _dgScale;
            _dgY = p.Y - (p.Y - _dgY) * ns / _dgScale;
            _dgScale = ns;
            ApplyDiagramTransform();
        }

        private Point HostCenter
        {
            get
            {
                return new Point(DiagramHost.ActualWidth / 2.0, DiagramHost.ActualHeight / 2.0);
            }
        }

        private void DiagramZoomIn_Click(object sender, RoutedEventArgs e)
        {
            ZoomDiagramAt(HostCenter, 1.25);
        }

        private void DiagramZoomOut_Click(object sender, RoutedEventArgs e)
        {
            ZoomDiagramAt(HostCenter, 0.8);
        }

        private void DiagramFit_Click(object sender, RoutedEventArgs e)
        {
            FitDiagram();
        }

        private void DiagramHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_dgNeedFit)
            {
                FitDiagram();
            }
            else
            {
                LayoutPinBoxes();
            }
        }

        private void DiagramHost_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch is one step whatever the delta size; 1.15 and 1/1.15 cancel
            // exactly, so scrolling back returns to the same scale.
            ZoomDiagramAt(e.GetPosition(DiagramHost), e.Delta > 0 ? 1.15 : 1.0 / 1.15);
            e.Handled = true;
        }

        private void DiagramHost_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_diagramBmp == null)
            {
                return;
            }

            // Any mouse button starts a pan. Capturing the mouse keeps move and up events coming
            // when the pointer leaves the host.
            _dgPanning = true;
            _dgPanStart = e.GetPosition(DiagramHost);
            _dgPanOrigin = new Point(_dgX, _dgY);
            DiagramHost.CaptureMouse();
            DiagramHost.Cursor = Cursors.SizeAll;
        }

        private void DiagramHost_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition(DiagramHost);
            if (_dgDragPin != null && _diagramBmp != null)
            {
                double screenX = p.X - _dgDragOffset.X;
                double screenY = p.Y - _dgDragOffset.Y;
                // Converts the dragged screen point into fractions of the image size, clamped to
                // 0–1. With _dgX 50, scale 0.5 and width 1000, screenX 300 gives (300 − 50) / 0.5
                // / 1000 = 0.5.
                _dgDragPin.X = Clamp01((screenX - _dgX) / _dgScale / _diagramBmp.PixelWidth);
                _dgDragPin.Y = Clamp01((screenY - _dgY) / _dgScale / _diagramBmp.PixelHeight);
                LayoutPinBoxes();
                return;
            }

            if (!_dgPanning)
            {
                return;
            }

            // The offset is rebuilt from the start point each time rather than added up move by
            // move, so rounding does not drift.
            _dgX = _dgPanOrigin.X + (p.X - _dgPanStart.X);
            _dgY = _dgPanOrigin.Y + (p.Y - _dgPanStart.Y);
            ApplyDiagramTransform();
        }

        private void DiagramHost_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A pin drag takes precedence over panning. Its end saves the layout and refreshes the
            // background boxes.
            if (_dgDragPin != null)
            {
                _dgDragPin = null;
                DiagramHost.ReleaseMouseCapture();
                SaveDiagramLayout();
                LayoutBgDiagram();
                return;
            }

            if (!_dgPanning)
            {
                return;
            }

            _dgPanning = false;
            DiagramHost.ReleaseMouseCapture();
            DiagramHost.Cursor = null;
        }

        private static double Clamp01(double v)
        {
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }

        private void Row_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _rowDragItem = null;
            // A press inside an input control never becomes a row drag.
            if (IsInsideInput(e.OriginalSource as DependencyObject))
            {
                return;
            }

            _rowDragItem = (sender as FrameworkElement)?.DataContext as SeriesItem;
            _rowDragStart = e.GetPosition(this);
        }

        private void Row_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Needs a press recorded by Row_PreviewMouseDown, the left button still held and a
            // diagram open.
            if (_rowDragItem == null || e.LeftButton != MouseButtonState.Pressed || _diagram == null)
            {
                return;
            }

            Point p = e.GetPosition(this);
            // The drag starts only once the pointer passes the system drag distance on either
            // axis, so a plain click never starts one.
            if (Math.Abs(p.X - _rowDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(p.Y - _rowDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            SeriesItem item = _rowDragItem;
            // The candidate is cleared first, so one press starts at most one drag.
            _rowDragItem = null;
            DragDrop.DoDragDrop(
                (DependencyObject)sender, new DataObject(typeof(SeriesItem), item), DragDropEffects.Copy);
        }
    }
}
