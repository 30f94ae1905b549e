/*
 * Holds a 16-row alarm classification table where each row has four cells (HH, H, L, LL), each
 * with a class code and a display label. Defaults are built in and then overridden from a
 * tab-separated file in the user's local application data, which Save rewrites before raising
 * Changed. A dialog picks an image or PDF, builds previews in a bound page list (PDF thumbnails
 * rendered page by page on a background task and discarded if the file changes), then on OK
 * renders each selected page to PNG into Results. A folder scanner reads candidate event files,
 * checks the first rows against a saved or detected column mapping, parses whole files and keeps
 * those overlapping a time window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenvoNo.UI {
    //  报警类型判定矩阵
    //  矩阵决定每种报警（HH/H/L/LL）归哪一类。
    //  共16行，列顺序固定：HH、H、L、LL。每格取值 1=紧急 2=强制 3=优先 4=Log，0=不触发。
    public static class AlarmMatrix {
        /// <summary>
        /// Levels are 1-based (1..16); every accessor maps level n to array row n-1.
        /// </summary>
        public const int Levels = 16;
        public const int None = 0;      //  该报警不触发
        /// <summary>
        /// None and Log also bound the class codes accepted from the settings file: only 0..4 are
        /// taken.
        /// </summary>
        public const int Log = 4;

        //  [行,列]：列 0=HH 1=H 2=L 3=LL
        public static readonly int[,] Cls = new int[Levels, 4];  //  1紧急 2强制 3优先 4Log 0不触发
        /// <summary>
        /// Parallel to Cls with the same [row, kind] indexing, holding the label shown for each
        /// cell.
        /// </summary>
        public static readonly string[,] Name = new string[Levels, 4];

        /// <summary>
        /// Raised only from Save, after the write attempt.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Defaults go in first so that rows missing or malformed in the file still keep a built-in
        /// value.
        /// </summary>
        static AlarmMatrix() {
            Reset();
            Load();
        }

        //  恢复内置默认
        public static void Reset() {
            // Levels 1 to 4 are all class 1 with empty labels.
            for (int i = 1; i <= 4; i++) Row(i, 1, 1, 1, 1, "", "", "", "");
            Row(5, 1, 3, 3, 2, "CH", "TH", "TL", "SL");
            Row(6, 3, 3, 3, 3, "Trip H", "TH", "TL", "Trip L");
            Row(7, 2, 3, 3, 2, "SH", "TH", "TL", "SL");
            Row(8, 4, 4, 4, 4, "Log", "Log", "Log", "Log");
            Row(9, 1, 3, 3, 1, "CH", "TH", "TL", "CL");
            Row(10, 1, 1, 1, 1, "Critical", "Critical", "Critical", "Critical");
            Row(11, 2, 2, 2, 2, "Standard", "Standard", "Standard", "Standard");
            Row(12, 4, 4, 4, 4, "Log", "Log", "Log", "Log");
            Row(13, 3, 3, 3, 3, "Target", "Target", "Target", "Target");
            Row(14, 2, 2, 2, 2, "ZMVC", "ZMVC", "ZMVC", "ZMVC");
            Row(15, 3, 3, 3, 3, "Trip H", "Trip H", "Trip L", "Trip L");
            // Levels is the last row, level 16.
            Row(Levels, 2, 3, 3, 2, "", "", "", "");
        }

        /// <summary>
        /// No range check here; for example Row(5, ...) writes array row 4, and a level outside
        /// 1..16 would throw.
        /// </summary>
        static void Row(int level, int hh, int h, int l, int ll, string nhh, string nh, string nl, string nll) {
            int i = level - 1;
            Cls[i, 0] = hh; Cls[i, 1] = h; Cls[i, 2] = l; Cls[i, 3] = ll;
            Name[i, 0] = nhh; Name[i, 1] = nh; Name[i, 2] = nl; Name[i, 3] = nll;
        }

        //  kind：0=HH 1=H 2=L 3=LL
        public static int ClassOf(int level, int kind) {
            // An out-of-range level gives -1, which Hex and BrushOf treat as an unknown class;
            // kind is not checked, so a value outside 0..3 throws.
            if (level < 1 || level > Levels) return -1;
            return Cls[level - 1, kind];
        }

        public static string NameOf(int level, int kind) {
            // Out-of-range levels and null labels both come back as an empty string, so callers
            // never get null.
            if (level < 1 || level > Levels) return "";
            return Name[level - 1, kind] ?? "";
        }

        //  4 种优先级（红/粉/蓝/灰）：1 紧急·红、2 强制·粉、3 优先·蓝、4 Log·灰，0 不显示
        public static string Hex(int cls) {
            // Classes 1..4 and 0 have fixed colors; anything else, including the -1 from ClassOf,
            // falls through to the default color below.
            switch (cls) {
                case 1: return "#FF4D4F";   //  红
                case 2: return "#FF66CC";   //  粉
                case 3: return "#3FC1FF";   //  蓝
                case Log: return "#8A94A6";   //  灰
                case None: return "#5A6474";
            }
            return "#C7D1DE";
        }

        /// <summary>
        /// Lazily filled brush cache: slots 0..4 for class codes, slot 5 for negative codes.
        /// </summary>
        static readonly Brush[] _brushes = new Brush[6];

        public static Brush BrushOf(int cls) {
            // Slot choice: -1 goes to slot 5, 3 stays in slot 3, and values above 4 are clamped to
            // 4. The brush is created on first request and reused afterwards.
            int i = cls < 0 ? 5 : Math.Min(cls, 4);
            if (_brushes[i] == null) _brushes[i] = Palette.ToBrush(Hex(cls));
            return _brushes[i];
        }

        /// <summary>
        /// Localized label for a class code, with separate keys for Log, None and unknown codes.
        /// </summary>
        public static string ClassText(int cls) {
            switch (cls) {
                case 1: return Strings.L("al.cls", 1);
                case 2: return Strings.L("al.cls", 2);
                case 3: return Strings.L("al.cls", 3);
                case Log: return Strings.L("al.cls.log");
                case None: return Strings.L("al.cls.none");
            }
            return Strings.L("al.cls.unknown");
        }

        /// <summary>
        /// Per-user file under the local application data folder in a FenvoNo subfolder; Load and
        /// Save share this path.
        /// </summary>
        static string FilePath {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoNo", "alarm_matrix.txt");
            }
        }

        /// <summary>
        /// Each line is tab-separated as level, four class codes, four labels, for example
        /// "5\t1\t3\t3\t2\tCH\tTH\tTL\tSL". If the file is missing, nothing changes. Any exception
        /// stops reading silently, and lines already applied stay in place.
        /// </summary>
        public static void Load() {
            try {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8)) {
                    string[] f = line.Split(new char[] {'\t'});
                    int row; 
                    // Lines with fewer than nine fields, a non-numeric level or a level outside
                    // 1..16 are skipped whole.
                    if (f.Length < 1 + 4 + 4 || !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out row) || row < 1 || row > Levels) continue;
                    for (int k = 0; k < 4; k++) {
                        int c;
                        // A class code that does not parse or lies outside 0..4 leaves the current
                        // class, but the label in the next line is still replaced.
                        if (int.TryParse(f[1 + k], NumberStyles.Integer, CultureInfo.InvariantCulture, out c) && c >= None && c <= Log) Cls[row - 1, k] = c;
                        Name[row - 1, k] = f[5 + k];
                    }
                }
            } catch {}
        }

        /// <summary>
        /// Writes all 16 rows in the exact layout Load reads, with the level numbered from 1.
        /// </summary>
        public static void Save() {
            try {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < Levels; i++) {
                    sb.Append((i + 1).ToString(CultureInfo.InvariantCulture));
                    for (int k = 0; k < 4; k++) sb.Append('\t').Append(Cls[i, k].ToString(CultureInfo.InvariantCulture));
                    // Tabs inside labels become spaces; otherwise they would split the field when
                    // the file is read back.
                    for (int k = 0; k < 4; k++) sb.Append('\t').Append((Name[i, k] ?? "").Replace('\t', ' '));
                    sb.AppendLine();
                }
                // Creates the FenvoNo folder on first save so the write can succeed.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            } catch {}
            // Raised whether or not the write succeeded, since the catch above swallows errors.
            if (Changed != null) Changed();
        }
    }

}
namespace FenvoNo.UI {
    //  导入工艺图弹窗：图片文件直接取用；PDF 渲染预览每一页并可多选。
    public partial class DiagramImportDialog : System.Windows.Window {
        /// <summary>
        /// Index is the 0-based page number, and is 0 for a plain image; Label and Thumb feed the
        /// page list.
        /// </summary>
        public class PageItem {
            public int Index { get; set; }
            public string Label { get; set; }
            public System.Windows.Media.Imaging.BitmapSource Thumb { get; set; }
        }
        private readonly System.Collections.ObjectModel.ObservableCollection<PageItem> _pages = new System.Collections.ObjectModel.ObservableCollection<PageItem>();
        /// <summary>
        /// Also serves as the identity of the current load: background PDF work compares against it
        /// and drops results for a file that is no longer selected.
        /// </summary>
        private string _path;
        private bool _isPdf;
        /// <summary>
        /// Pages past this count get no entry in the list, so they cannot be selected for import.
        /// </summary>
        private const int MaxThumbs = 60; //  大图 PDF 的页面可能很多，缩略图只渲染前若干页

        /// <summary>
        /// Copied from the SaveEmbed checkbox only when OK succeeds.
        /// </summary>
        public bool ResultEmbedded { get; private set; }
        //  一次导入多张图（PDF 选了多页）：每页作为一张工艺图发送
        public System.Collections.Generic.List<System.Tuple<string, byte[]>> Results { get; } = new System.Collections.Generic.List<System.Tuple<string, byte[]>>();

        /// <summary>
        /// Binding _pages to the list means every later Add or Clear shows up in the dialog without
        /// further code.
        /// </summary>
        public DiagramImportDialog() {
            InitializeComponent();
            Strings.Apply(Resources);
            PageList.ItemsSource = _pages;
            PagesLabel.Text = Strings.L("dg.dlg.pages0");
        }

        /// <summary>
        /// The list is cleared and OK disabled before loading, so OK only comes back once a preview
        /// or a page count has arrived.
        /// </summary>
        void Browse_Click(object sender, System.Windows.RoutedEventArgs e) {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog {
                Title = Strings.L("dg.dlg.title"),
                Filter = Strings.L("dg.dlg.filter") + "|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif;*.pdf|PDF|*.pdf|" + Strings.L("dg.dlg.images") + "|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif"
            };
            if (dlg.ShowDialog(this) == true) {
                _path = dlg.FileName;
                PathBox.Text = _path;
                NameBox.Text = System.IO.Path.GetFileNameWithoutExtension(_path);
                // The extension is compared case-insensitively; any other extension is treated as
                // an image.
                _isPdf = string.Equals(System.IO.Path.GetExtension(_path), ".pdf", StringComparison.OrdinalIgnoreCase);
                _pages.Clear();
                OkButton.IsEnabled = false;
                if (_isPdf) LoadPdfPages(_path); else LoadImagePreview(_path);
            }
        }

        /// <summary>
        /// Reads the whole file and decodes at 260 px wide for the preview. On an error the message
        /// goes to the status line and OK stays disabled.
        /// </summary>
        void LoadImagePreview(string path) {
            try {
                byte[] data = System.IO.File.ReadAllBytes(path);
                System.Windows.Media.Imaging.BitmapSource img = LoadBitmap(data, 260);
                _pages.Add(new PageItem { Index = 0, Label = img == null ? "" : System.IO.Path.GetFileName(path), Thumb = img });
                PageList.SelectedIndex = 0;
                PagesLabel.Text = Strings.L("dg.dlg.image");
                StatusText.Text = "";
                OkButton.IsEnabled = true;
            } catch (Exception ex) {
                StatusText.Text = Strings.L("dg.dlg.err") + ex.Message;
                Log.Error("预览工艺图", ex);
            }
        }

        /// <summary>
        /// Runs on a thread-pool task: it gets the page count first, then renders thumbnails one at
        /// a time in order. Each UI update is marshalled through Dispatcher.Invoke and skipped if
        /// _path has changed, and faults are logged and shown by the continuation.
        /// </summary>
        void LoadPdfPages(string path) {
            //  各页依次渲染，不并行打开同一个 PDF 文件。
            StatusText.Text = Strings.L("dg.dlg.reading");
            System.Threading.Tasks.Task.Run(async delegate {
                int n = await PdfRender.PageCountAsync(path);
                // OK is enabled from the page count alone, before any thumbnail arrives.
                Dispatcher.Invoke(delegate { if (_path != path) return; PagesLabel.Text = Strings.L("dg.dlg.pages", n); OkButton.IsEnabled = n > 0; });
                int show = Math.Min(n, MaxThumbs);
                for (int i = 0; i < show; i++) {
                    byte[] png = await PdfRender.RenderThumbAsync(path, i, 240);
                    int idx = i;
                    Dispatcher.Invoke(() => {
                        if (_path != path) return;  //  在处理过程中换了文件
                        _pages.Add(new PageItem { Index = idx, Label = Strings.L("dg.dlg.page", idx + 1), Thumb = LoadBitmap(png, 0) });
                        // The first thumbnail to arrive is selected, so OK has at least one page
                        // to import.
                        if (PageList.SelectedItems.Count == 0) PageList.SelectedItems.Add(_pages[0]);
                    });
                }
                Dispatcher.Invoke(() => { if (_path == path) StatusText.Text = ""; });
            }).ContinueWith(t => { if (t.Exception != null) { var ex = t.Exception.GetBaseException(); Log.Error("读取 PDF", ex); Dispatcher.Invoke(() => StatusText.Text = Strings.L("dg.dlg.pdferr") + ex.Message); } });
        }

        /// <summary>
        /// Only PDFs need the selection check: OK needs at least one selected page, and the status
        /// line shows the count when more than one is selected.
        /// </summary>
        void PageList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            if (_isPdf) OkButton.IsEnabled = PageList.SelectedItems.Count > 0;
            if (_isPdf && PageList.SelectedItems.Count > 1) StatusText.Text = Strings.L("dg.dlg.multi", PageList.SelectedItems.Count);
            else if (_isPdf) StatusText.Text = "";
        }

        /// <summary>
        /// Resolution comes from the radio buttons, for example neither checked gives 200. Selected
        /// page indices are sorted ascending, then each page is rendered in turn off the UI thread,
        /// and the list is named and collected into Results.
        /// </summary>
        async void Ok_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (string.IsNullOrEmpty(_path)) return;
            OkButton.IsEnabled = false;
            double dpi = Dpi150.IsChecked == true ? 150 : (Dpi300.IsChecked == true ? 300 : 200);
            var pages = new System.Collections.Generic.List<int>();
            foreach (var it in PageList.SelectedItems) { var pi = it as PageItem; if (pi != null) pages.Add(pi.Index); }
            pages.Sort();
            // Ensures at least one entry; for an image this is its single index 0.
            if (pages.Count == 0) pages.Add(0);
            // Path, name and PDF flag are fixed in locals so every page in this run uses the
            // values from the time of the click.
            string path = _path, baseName = string.IsNullOrWhiteSpace(NameBox.Text) ? System.IO.Path.GetFileNameWithoutExtension(path) : NameBox.Text.Trim();
            bool pdf = _isPdf;
            try {
                Results.Clear();
                for (int k = 0; k < pages.Count; k++) {
                    int pg = pages[k];
                    StatusText.Text = pages.Count > 1 ? Strings.L("dg.dlg.progress", k + 1, pages.Count) : Strings.L("dg.dlg.working");
                    byte[] png = await System.Threading.Tasks.Task.Run(async delegate {
                        if (pdf) return await PdfRender.RenderAtDpiAsync(path, pg, dpi);
                        // For an image the file is read again from disk and converted to PNG.
                        return ToPng(System.IO.File.ReadAllBytes(path));
                    });
                    // A PDF page gets a suffix from the localized page label for pg+1 when several
                    // pages are imported or the base name lacks the page word. For example, index
                    // 3 gives the label for page 4.
                    string nm = pdf && (pages.Count > 1 || !baseName.Contains(Strings.L("dg.dlg.pageword"))) ? baseName + " · " + Strings.L("dg.dlg.page", pg + 1) : baseName;
                    Results.Add(Tuple.Create(nm, png));
                }
                // Set before DialogResult, because setting DialogResult closes the dialog.
                ResultEmbedded = SaveEmbed.IsChecked == true;
                DialogResult = true;
            } catch (Exception ex) {
                Log.Error("导入工艺图", ex);
                Results.Clear();
                StatusText.Text = (pdf ? Strings.L("dg.dlg.pdferr") : Strings.L("dg.dlg.err")) + ex.Message;
                OkButton.IsEnabled = true;
            }
        }

        void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) { DialogResult = false; }

        /// <summary>
        /// Data that starts with the PNG signature is returned unchanged. Anything else is decoded
        /// at full size and re-encoded as a single-frame PNG.
        /// </summary>
        static byte[] ToPng(byte[] data) {
            if (data.Length > 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) return data;
            System.Windows.Media.Imaging.BitmapSource src = LoadBitmap(data, 0);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
            using (var ms = new System.IO.MemoryStream()) { enc.Save(ms); return ms.ToArray(); }
        }

        /// <summary>
        /// OnLoad caching decodes everything during EndInit, which lets the stream be disposed
        /// right after. Freeze makes the bitmap usable from any thread. A decodeWidth of 0 keeps
        /// the full size.
        /// </summary>
        internal static System.Windows.Media.Imaging.BitmapSource LoadBitmap(byte[] data, int decodeWidth) {
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            using (var ms = new System.IO.MemoryStream(data)) {
                bi.BeginInit();
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                if (decodeWidth > 0) bi.DecodePixelWidth = decodeWidth;
                bi.StreamSource = ms;
                bi.EndInit();
            }
            bi.Freeze();
            return bi;
        }
    }

}
namespace FenvoNo.UI {
    //  从文件夹批量读取事件文件。
    public static class EventFolderScan {
        /// <summary>
        /// 50 MiB per file.
        /// </summary>
        public const long MaxFileBytes = 50L * 1024 * 1024;   //  大小，超过直接跳过
        /// <summary>
        /// Counts only files that pass the size check and are not empty; later ones are listed as
        /// skipped.
        /// </summary>
        public const int MaxFiles = 30;                       //  一次读进来的事件文件上限，再多只读这些了
        /// <summary>
        /// Enough rows to detect the mapping and test the content without parsing the whole file.
        /// </summary>
        const int SniffLines = 300;                           //  只看前若干行的文本，快速排除非事件文件

        /// <summary>
        /// Min and Max are the X range of the parsed events; Bad marks files that passed the
        /// content check but produced no events.
        /// </summary>
        public class FileInfoLine { public string Name; public int Count; public double Min, Max; public bool Bad; public string Reason = ""; }
        public class Result { public readonly List<EventItem> Events = new List<EventItem>(); public readonly List<FileInfoLine> Loaded = new List<FileInfoLine>(); public readonly List<FileInfoLine> Skipped = new List<FileInfoLine>(); }

        //  "是不是事件文件"不能靠文件名猜——同一个文件夹里可能还有其它文本文件，
        //  所以先读前若干行判断内容，再整体解析。
        public static Result Scan(string folder, string excludeFile, double xMin, double xMax) {
            // Each file either adds its events and a Loaded line, or a Skipped line with a reason,
            // except empty files, which leave no trace. Errors in one file do not stop the others.
            var r = new Result();
            // A missing or empty folder yields an empty result rather than an error.
            if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) return r;
            List<System.IO.FileInfo> all = new List<System.IO.FileInfo>();
            try {
                // Looks in the top directory only. A lookup failure is logged and returns an empty
                // result.
                foreach (string pat in new[] { "*.csv", "*.txt", "*.log" }) all.AddRange(new System.IO.DirectoryInfo(folder).GetFiles(pat, System.IO.SearchOption.TopDirectoryOnly));
            } catch (Exception ex) { Log.Write("查找事件文件失败：" + ex.Message); return r; }
            // Drops the excluded file, removes duplicate paths and sorts by name; this order
            // decides which 30 files are read.
            all = all.Where(f => !string.Equals(f.FullName, excludeFile, StringComparison.OrdinalIgnoreCase))
                .GroupBy(f => f.FullName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
            int n = 0;
            foreach (var f in all) {
                var line = new FileInfoLine { Name = f.Name };
                try {
                    if (f.Length > MaxFileBytes) { line.Reason = "> 50 MB"; r.Skipped.Add(line); continue; }
                    if (f.Length == 0) continue;
                    if (++n > MaxFiles) { line.Reason = "too many files"; r.Skipped.Add(line); continue; }
                    // Only the first rows are read here.
                    EventTable head = EventImport.ReadFile(f.FullName, SniffLines);
                    // A template saved for this header signature takes precedence over automatic
                    // detection.
                    EventMapping m = EventImport.LoadTemplate(EventImport.Signature(head)) ?? EventImport.Detect(head);
                    string why;
                    if (!EventImport.LooksLikeEvents(head, m, out why)) { line.Reason = why; r.Skipped.Add(line); continue; }
                    // The file is read again in full, since the sniff stopped after 300 rows.
                    List<EventItem> ev = EventImport.Parse(EventImport.ReadFile(f.FullName, int.MaxValue), m);
                    // The reason separates files whose times are only mm:ss from other parse
                    // failures.
                    if (ev.Count == 0) { line.Reason = MinuteSecondOnly(head) ? Strings.L("ev.scan.mmss") : Strings.L("ev.scan.noparse"); line.Bad = true; r.Skipped.Add(line); continue; }
                    // Min and Max come from the first and last events in list order.
                    line.Count = ev.Count; line.Min = ev[0].X; line.Max = ev[ev.Count - 1].X;
                    // Keeps a file if its range touches the window at all: 10..20 against 15..30
                    // is kept, against 21..30 it is skipped.
                    if (line.Max < xMin || line.Min > xMax) { line.Reason = "no time overlap"; r.Skipped.Add(line); continue; }
                    foreach (var e in ev) e.Source = f.Name;
                    r.Events.AddRange(ev); r.Loaded.Add(line);
                } catch (Exception ex) { line.Reason = ex.GetType().Name; r.Skipped.Add(line); Log.Write("读取事件文件失败：" + f.Name + "：" + ex.Message); }
            }
            return r;
        }

        //  前若干行里约半数以上只有 mm:ss 形式的时间（没有日期）
        static bool MinuteSecondOnly(EventTable t) {
            // Matches a whole cell of one or two digit minutes, a colon, two digit seconds and an
            // optional fraction, such as 7:05 or 12:30.5.
            var rx = new System.Text.RegularExpressions.Regex(@"^\d{1,2}:\d{2}(\.\d+)?$");
            // Looks at up to 20 rows, skips row 0 as a possible header, and counts each row at
            // most once.
            int hit = 0, scan = Math.Min(t.Rows, 20);
            for (int i = 1; i < scan; i++) for (int c = 0; c < t.Cols; c++) if (rx.IsMatch(t.Text(i, c).Trim())) { hit++; break; }
            // With 20 rows, 19 are examined and 19/2=9 hits are needed; with two rows one hit is
            // enough.
            return hit >= Math.Max(1, (scan - 1) / 2);
        }
    }

    //  事件日志导入：字段映射（列号，-1 表示未映射）。
    public class EventMapping {
        /// <summary>
        /// Each field is a 0-based column index, and -1 means the column is not mapped.
        /// </summary>
        public int Time = -1, Date = -1, Tag = -1, Text = -1, Category = -1, Type = -1, Level = -1, State = -1, Value = -1;
        public bool HasHeader = true;

        /// <summary>
        /// Produces text like "t=0;d=1;g=-1;...;h=1", which Deserialize reads back.
        /// </summary>
        public string Serialize() { return string.Join(";", new[] { "t=" + Time, "d=" + Date, "g=" + Tag, "x=" + Text, "c=" + Category, "y=" + Type, "l=" + Level, "s=" + State, "v=" + Value, "h=" + (HasHeader ? 1 : 0) }); }
        public static EventMapping Deserialize(string s) {
            var m = new EventMapping();
            // A null string, unknown keys and pairs that are not key=integer are ignored, so
            // missing fields keep their defaults.
            foreach (string p in (s ?? "").Split(';')) {
                var kv = p.Split('=');
                int v;
                if (kv.Length != 2 || !int.TryParse(kv[1], out v)) continue;
                switch (kv[0]) { case "t": m.Time = v; break; case "d": m.Date = v; break; case "g": m.Tag = v; break; case "x": m.Text = v; break; case "c": m.Category = v; break; case "y": m.Type = v; break; case "l": m.Level = v; break; case "s": m.State = v; break; case "v": m.Value = v; break; case "h": m.HasHeader = v != 0; break; }
            }
            return m;
        }
    }
    //  导入用的表格中间结构。
    public class EventTable {
        /// <summary>
        /// Indexed [row, column]; Rows and Cols report 0 when no cells are loaded.
        /// </summary>
        public object[,] Cells;
        public string NumberFormat;
        public string Source = "";
        public int Rows { get { return Cells == null ? 0 : Cells.GetLength(0); } }
        public int Cols { get { return Cells == null ? 0 : Cells.GetLength(1); } }
        /// <summary>
        /// Null cells read as empty; doubles are formatted with the invariant culture; other values
        /// are converted invariantly and trimmed. Indices are not checked.
        /// </summary>
        public string Text(int r, int c) {
            object v = Cells[r, c];
            if (v == null) return "";
            if (v is double) return ((double)v).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture).Trim();
        }
    }
}
