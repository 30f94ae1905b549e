using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace FenvoNo.UI
{
    #region 报警库对话框

    /// <summary>
    /// 管理报警库的来源文件（本机 / 共享清单）、共享文件夹与自动重读，并可按位号查库。
    /// </summary>
    public class AlarmLibraryDialog : Window
    {
        public bool Changed { get; private set; }   // 来源、文件夹有改动或重读过 → 调用方重新匹配

        readonly StackPanel _list = new StackPanel();
        readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        readonly TextBox _dir = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center };

        public AlarmLibraryDialog()
        {
            DialogLook.Apply(this, Strings.L("lib.title"), 720);
            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(DialogLook.Label(Strings.L("lib.hint"), muted: true));
            var head = DialogLook.Label(Strings.L("lib.sources"));
            head.Margin = new Thickness(0, 10, 0, 4);
            root.Children.Add(head);
            root.Children.Add(new ScrollViewer { Content = _list, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            var add = new Button { Content = Strings.L("lib.add") }; add.Click += (s, e) => AddFiles(false);
            var addShared = new Button { Content = Strings.L("lib.addshared") }; addShared.Click += (s, e) => AddFiles(true);
            var reload = new Button { Content = Strings.L("lib.reload") }; reload.Click += (s, e) => Reload(true);
            root.Children.Add(DialogLook.Buttons(add, addShared, reload));

            // 共享文件夹：同事指向同一个文件夹即共用一份来源清单
            root.Children.Add(DialogLook.Label(Strings.L("lib.shareddir")));
            _dir.Text = AlarmLibrary.SharedDir;
            var pick = new Button { Content = Strings.L("lib.pickdir") }; pick.Click += (s, e) => PickDir();
            var apply = new Button { Content = Strings.L("lib.applydir") };
            apply.Click += (s, e) =>
            {
                AlarmLibrary.SharedDir = (_dir.Text ?? "").Trim();
                AlarmLibrary.SaveConfig(); AlarmLibrary.LoadShared();
                Changed = true; BuildList();
            };
            root.Children.Add(Row(_dir, pick, apply));
            root.Children.Add(DialogLook.Label(Strings.L("lib.sharedhint", AlarmLibrary.SharedFileName), muted: true));

            var auto = new CheckBox { Content = Strings.L("lib.auto"), IsChecked = AlarmLibrary.AutoReload, Foreground = DialogLook.Fg, Margin = new Thickness(0, 10, 0, 0) };
            auto.Click += (s, e) => { AlarmLibrary.AutoReload = auto.IsChecked == true; AlarmLibrary.SaveConfig(); };
            root.Children.Add(auto);

            // 按位号查询：与曲线匹配同一套规则（TryGet）
            var query = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center };
            var answer = new TextBlock { Foreground = DialogLook.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            var ask = new Button { Content = Strings.L("lib.query"), IsDefault = true };
            ask.Click += (s, e) =>
            {
                string q = (query.Text ?? "").Trim(); if (q.Length == 0) return;
                AlarmLibrary.Entry en;
                answer.Text = AlarmLibrary.TryGet(q, out en) ? en.Rec.Tag + "  " + Strings.L("lib.q.from", en.File) : Strings.L("lib.q.none", q);
            };
            root.Children.Add(Row(query, ask, answer));

            _status.Foreground = DialogLook.Muted;
            _status.Text = Strings.L("lib.done", AlarmLibrary.Count);
            root.Children.Add(_status);
            var close = new Button { Content = Strings.L("close"), IsCancel = true }; close.Click += (s, e) => Close();
            root.Children.Add(DialogLook.Buttons(close));
            Content = root;
            BuildList();
        }

        static UIElement Row(UIElement first, params UIElement[] rest)
        {
            var dp = new DockPanel { Margin = new Thickness(0, 4, 0, 0), LastChildFill = true };
            foreach (UIElement e in rest)
            {
                DockPanel.SetDock(e, Dock.Right);
                if (e is FrameworkElement f) f.Margin = new Thickness(6, 0, 0, 0);
                dp.Children.Insert(0, e);
            }
            dp.Children.Add(first);
            return dp;
        }

        void BuildList()
        {
            _list.Children.Clear();
            List<AlarmSource> src = AlarmLibrary.Sources();
            if (src.Count == 0) { _list.Children.Add(DialogLook.Label(Strings.L("lib.empty"), muted: true)); return; }
            foreach (AlarmSource s in src)
            {
                var badge = new TextBlock { Text = Strings.L(s.Shared ? "lib.shared" : "lib.local"), Foreground = DialogLook.Muted, Width = 48, VerticalAlignment = VerticalAlignment.Center };
                var name = new TextBlock { Text = s.FileName, ToolTip = s.Path, Foreground = DialogLook.Fg, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                var st = new TextBlock { Text = AlarmLibrary.StatusText(s), Foreground = DialogLook.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                var rm = new Button { Content = Strings.L("lib.remove"), Height = 22 };
                AlarmSource cur = s;
                rm.Click += (o, e) =>
                {
                    if (cur.Shared) { AlarmLibrary.SharedPaths.Remove(cur.Path); string err = AlarmLibrary.SaveShared(); if (err != null) _status.Text = err; }
                    else { AlarmLibrary.LocalPaths.Remove(cur.Path); AlarmLibrary.SaveConfig(); }
                    AlarmLibrary.Forget(cur.Path);
                    Changed = true; BuildList();
                };
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                DockPanel.SetDock(badge, Dock.Left); DockPanel.SetDock(rm, Dock.Right); DockPanel.SetDock(st, Dock.Right);
                row.Children.Add(badge); row.Children.Add(rm); row.Children.Add(st); row.Children.Add(name);
                _list.Children.Add(row);
            }
        }

        void AddFiles(bool shared)
        {
            if (shared && string.IsNullOrWhiteSpace(AlarmLibrary.SharedDir)) { _status.Text = Strings.L("lib.noshared"); return; }
            var dlg = new OpenFileDialog { Multiselect = true, Filter = Strings.L("al.imp.filter") + "|*.xlsx;*.xlsm;*.xls;*.csv;*.txt" };
            if (dlg.ShowDialog(this) != true) return;
            List<string> target = shared ? AlarmLibrary.SharedPaths : AlarmLibrary.LocalPaths;
            foreach (string f in dlg.FileNames) if (!target.Contains(f)) target.Add(f);
            if (shared) { string err = AlarmLibrary.SaveShared(); if (err != null) _status.Text = err; }
            else AlarmLibrary.SaveConfig();
            Changed = true;
            Reload(false);
        }

        void PickDir()
        {
            // 借用打开文件对话框选文件夹：进入文件夹后点「打开」，取其所在目录
            var dlg = new OpenFileDialog { Title = Strings.L("lib.pickdir.title"), CheckFileExists = false, ValidateNames = false, FileName = "." };
            if (Directory.Exists(_dir.Text)) dlg.InitialDirectory = _dir.Text;
            if (dlg.ShowDialog(this) == true) _dir.Text = Path.GetDirectoryName(dlg.FileName);
        }

        void Reload(bool force)
        {
            AlarmLibrary.Refresh(force,
                msg => Dispatcher.BeginInvoke(new Action(() => _status.Text = msg)),
                () => Dispatcher.BeginInvoke(new Action(() =>
                {
                    Changed = true;
                    _status.Text = Strings.L("lib.done", AlarmLibrary.Count);
                    BuildList();
                })));
        }
    }

    #endregion
}
