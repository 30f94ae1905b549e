/*
 * Holds one tag's range and four alarm limits, with NaN meaning unset, plus checks for whether
 * anything is set and a copy method.
 */
using System.Windows.Controls;

namespace FenvoNo.ExcelIO
{
 public class TagLimit
 {
  public string Tag = "";
  public double Lrl=double.NaN, Url=double.NaN;
  public double[] Al = { double.NaN, double.NaN, double.NaN, double.NaN }; // HH,H,L,LL
  public string Source="";
  public int Level;
  public bool Manual;
  public bool LogScale;
  public static readonly string[] Kinds = { "HH","H","L","LL" };
  /// <summary>
  /// Both ends must be set and Url must exceed Lrl, so a range of 0..0 counts as none.
  /// </summary>
  public bool HasRange=>!double.IsNaN(Lrl)&&!double.IsNaN(Url)&&Url>Lrl;
  public bool HasAlarm=>!(double.IsNaN(Al[0])&&double.IsNaN(Al[1])&&double.IsNaN(Al[2])&&double.IsNaN(Al[3]));
  public bool IsEmpty=>!HasRange&&!HasAlarm&&Level==0&&!LogScale;
  /// <summary>
  /// Al is copied separately so that editing the clone's thresholds leaves the original's
  /// unchanged.
  /// </summary>
  public TagLimit Clone(){var c=(TagLimit)MemberwiseClone();c.Al=(double[])Al.Clone();return c;}
 }
}
