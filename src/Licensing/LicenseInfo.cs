/*
 * Holds the outcome of one license check and derives a remaining-day count and a one-line status
 * text from it.
 */
using System;

namespace FenvoNo.Licensing;

public class LicenseInfo
{
    public bool Valid;
    public bool NoLimit;
    public DateTime Expiry;
    public string Email = "";
    public string Machine = "";
    public string Message = "";

    /// <summary>
    /// The count rounds up, so an expiry 1.2 days away gives 2 and a past expiry gives zero or
    /// less.
    /// </summary>
    public int DaysLeft => NoLimit ? int.MaxValue : (int)Math.Ceiling((Expiry - DateTime.Now).TotalDays);

    public string Summary
    {
        get
        {
            if (!Valid) return "未激活（带水印）";
            return NoLimit ? "已授权 · 永久" : "已授权 · 有效期至 " + Expiry.ToString("yyyy-MM-dd");
        }
    }
}
