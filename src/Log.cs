using System;
using System.IO;

namespace FenvoNo
{
    /// <summary>
    /// 运行日志：%LOCALAPPDATA%\FenvoNo\FenvoNo.log，每行带时间；写失败不抛出，可多线程调用。
    /// </summary>
    public static class Log
    {
        static readonly object Sync = new object();

        public static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoNo", "FenvoNo.log");

        public static void Write(string text)
        {
            try
            {
                lock (Sync)
                {
                    string path = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + text + Environment.NewLine);
                }
            }
            catch { }
        }

        public static void Error(string what, Exception ex)
        {
            Write("[错误] " + what + "：" + ex);
        }
    }
}
