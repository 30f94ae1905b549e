/*
 * Builds a modal dialog with a scrollable message and one button per label; Ask shows it and
 * returns the index of the clicked button.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace FenvoNo.UI;

// 多按钮选择对话框，返回所点按钮的序号，关闭则为 -1
public class ChoiceDialog : Window
{
    private int _result = -1;

    private ChoiceDialog(string title, string message, string[] buttons)
    {
        DialogLook.Apply(this, title, 640);
        var root = new StackPanel { Margin = new Thickness(18, 16, 18, 14) };
        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = DialogLook.Fg, LineHeight = 20 };
        root.Children.Add(new ScrollViewer { Content = text, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var list = new List<Button>();
        for (int i = 0; i < buttons.Length; i++)
        {
            // The loop index is copied so each click handler keeps its own button's number instead
            // of the final loop value.
            int idx = i;
            var btn = new Button
            {
                Content = buttons[i],
                IsDefault = i == 0,
                IsCancel = i == buttons.Length - 1 && buttons.Length > 1
            };
            // Setting DialogResult closes the modal window, so ShowDialog returns right after
            // _result is set.
            btn.Click += (s, e) => { _result = idx; DialogResult = true; };
            list.Add(btn);
        }
        root.Children.Add(DialogLook.Buttons(list.ToArray()));
        Content = root;
    }

    public static int Ask(Window owner, string title, string message, params string[] buttons)
    {
        var dlg = new ChoiceDialog(title, message, buttons) { Owner = owner };
        dlg.ShowDialog();
        return dlg._result;
    }
}
