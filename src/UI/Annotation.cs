/*
 * Plain data for one chart annotation: two end points, an id made from a new GUID without dashes,
 * and drawing settings with their defaults.
 */
using System;

namespace FenvoNo.UI;

public class Annotation
{
    public double X1;
    public double Y1;
    public double X2;
    public double Y2;
    public string Id = Guid.NewGuid().ToString("N");
    public string Kind = "text";
    public string Tag = "";
    public int Idx = -1;
    public string Text = "";
    public string Color = "";
    public double Dx = 28;
    public double Dy = -46;
    public double Width = 1.6;
    public double Opacity = 1;
    public string Dash = "";
    public string Head = "end";
    public string Marker = "circle";
    public bool Border = true;
    public double FontSize = 12;
}
