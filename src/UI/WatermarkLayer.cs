/*
 * A non-interactive overlay that draws the watermark over Area, or over its whole size when Area
 * is empty, and collapses while licensed. It subscribes to the static Changed event only while
 * loaded, so an unloaded layer is not held by that event.
 */
using System;
using System.Windows;
using System.Windows.Media;
using FenvoNo.Licensing;

namespace FenvoNo.UI;

// 未授权时在图表上叠加水印，授权状态变化时自动刷新
public class WatermarkLayer : FrameworkElement
{
    private bool _dark;
    private Rect _area = Rect.Empty;

    public WatermarkLayer()
    {
        IsHitTestVisible = false;
        Loaded += (s, e) =>
        {
            LicenseManager.Changed += OnLicenseChanged;
            Refresh();
        };
        Unloaded += (s, e) => LicenseManager.Changed -= OnLicenseChanged;
    }

    private void OnLicenseChanged()
    {
        // Changed may be raised on any thread; off the UI thread, Refresh is queued to this
        // element's dispatcher, since Visibility must be set there.
        if (Dispatcher.CheckAccess())
        {
            Refresh();
            return;
        }
        Dispatcher.BeginInvoke(new Action(Refresh));
    }

    public void Refresh()
    {
        // Licensed reads the cache that Activate and Deactivate refresh before they raise Changed.
        Visibility = LicenseManager.Licensed ? Visibility.Collapsed : Visibility.Visible;
        InvalidateVisual();
    }

    public bool Dark
    {
        get => _dark;
        set
        {
            if (_dark == value) return;
            _dark = value;
            InvalidateVisual();
        }
    }

    public Rect Area
    {
        get => _area;
        set
        {
            if (_area == value) return;
            _area = value;
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (LicenseManager.Licensed) return;
        var full = new Rect(0, 0, ActualWidth, ActualHeight);
        // Area is intersected with the element's bounds, so only the part of an area that lies
        // inside the element is drawn.
        Watermark.Draw(dc, _area.IsEmpty ? full : Rect.Intersect(_area, full), _dark);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        InvalidateVisual();
    }
}
