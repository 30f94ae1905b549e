/*
 * Checks a license text against this machine's code, caches the result, and stores an accepted
 * text in a file under the local application data folder. Verify runs signature, clock and expiry
 * checks in turn and stops at the first failure. Current reads the file and refreshes the cache
 * that Licensed uses. Activate and Deactivate change the file, refresh the cache, and then raise
 * Changed. A last-seen time is kept in the current user's registry, encrypted with DPAPI for that
 * user, and lets Verify refuse a license when the clock has gone back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using TaldeLio.Licensing;

namespace FenvoNo.Licensing;

public static class LicenseManager
{
    public const string ProductId = "FENVONO";
    private const string RegKey = "Software\\FenvoNo";
    /// <summary>
    /// Only Current fills this cache; Licensed calls Current itself the first time, while the cache
    /// is still null.
    /// </summary>
    private static LicenseInfo _cache;

    private static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoNo");

    private static string LicensePath => Path.Combine(Dir, "license.lic");

    public static event Action Changed;

    public static string MachineCode() => LicenseCore.MachineCode();

    public static LicenseInfo Verify(string block)
    {
        // Email, NoLimit and Expiry are copied before any check, so a failed result still carries
        // what the license text held.
        var info = new LicenseInfo { Machine = MachineCode() };
        var data = LicenseCore.Verify(block, ProductId, info.Machine, null, null);
        info.Email = data.Email;
        info.NoLimit = data.NoLimit;
        info.Expiry = data.ExpiryDate;
        if (!data.SignatureValid)
        {
            info.Message = data.Error;
            return info;
        }
        // Each failed check returns with Valid false and only that check's message, so later
        // checks are not reached.
        if (ClockRolledBack())
        {
            info.Message = "系统时间异常（早于上次运行时间）";
            return info;
        }
        // A NoLimit license skips the expiry comparison entirely.
        if (!data.NoLimit && DateTime.Now > data.ExpiryDate)
        {
            info.Message = "授权已于 " + data.ExpiryDate.ToString("yyyy-MM-dd") + " 到期";
            return info;
        }
        info.Valid = true;
        info.Message = data.NoLimit
            ? "已授权给 " + data.Email + "，永久有效"
            : "已授权给 " + data.Email + "，有效期至 " + data.ExpiryDate.ToString("yyyy-MM-dd");
        return info;
    }

    public static LicenseInfo Current()
    {
        // Updating first does not hide a rollback, because the stored time only ever moves forward
        // and a later stored time stays in place.
        TouchLastSeen();
        LicenseInfo info = null;
        try
        {
            if (File.Exists(LicensePath))
                info = Verify(File.ReadAllText(LicensePath, Encoding.UTF8));
        }
        catch (Exception ex)
        {
            Log.Error("读取授权", ex);
        }
        // A missing file, an unreadable file, or any exception during verification yields an
        // unlicensed result that holds only the machine code and a prompt message.
        info ??= new LicenseInfo { Machine = MachineCode(), Message = "未激活：去水印请联系 taldelio.example" };
        _cache = info;
        return info;
    }

    /// <summary>
    /// After the first call this returns the cached result without rechecking expiry; only Current,
    /// Activate or Deactivate refresh it.
    /// </summary>
    public static bool Licensed => (_cache ?? Current()).Valid;

    public static bool Activate(string block, out string message)
    {
        var info = Verify(block);
        message = info.Message;
        // An invalid text is never written, so it cannot replace a stored valid one.
        if (!info.Valid) return false;
        try
        {
            Directory.CreateDirectory(Dir);
            // The text is trimmed before saving, and Current then rereads and verifies this file,
            // so the cache reflects what was actually stored.
            File.WriteAllText(LicensePath, (block ?? "").Trim(), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            message = "写入授权文件失败：" + ex.Message;
            return false;
        }
        Current();
        Changed?.Invoke();
        return true;
    }

    public static void Deactivate()
    {
        try
        {
            // A failed delete is ignored, but Current still rereads, so the cache matches whatever
            // file remains.
            if (File.Exists(LicensePath)) File.Delete(LicensePath);
        }
        catch { }
        Current();
        Changed?.Invoke();
    }

    // 当前时间比上次记录早一天以上视为回拨
    private static bool ClockRolledBack()
    {
        var last = ReadDate(RegistryRead("l"));
        // There is one day of slack: with a stored time of 10:00 on the 5th, only a current time
        // before 10:00 on the 4th counts.
        return last.HasValue && DateTime.Now < last.Value.AddDays(-1);
    }

    private static void TouchLastSeen()
    {
        var last = ReadDate(RegistryRead("l"));
        // The value is written only when time has moved forward, so the stored value is the latest
        // time seen.
        if (!last.HasValue || DateTime.Now > last.Value)
            RegistryWrite("l", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
    }

    private static DateTime? ReadDate(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // Round-trip parsing of the "o" text keeps the DateTime kind, and an unparsable value
        // counts as no record.
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : (DateTime?)null;
    }

    private static string RegistryRead(string name)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegKey);
            var bytes = key?.GetValue(name) as byte[];
            // Any failure to open, read or decrypt returns null, which the callers treat as no
            // record.
            return bytes == null ? null : Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
        }
        catch
        {
            return null;
        }
    }

    private static void RegistryWrite(string name, string value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegKey);
            // Write failures are swallowed, so the last-seen record is kept only on a best-effort
            // basis.
            key?.SetValue(name, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser), RegistryValueKind.Binary);
        }
        catch { }
    }
}
