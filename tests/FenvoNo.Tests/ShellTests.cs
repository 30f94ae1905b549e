/*
 * Covers licence state, localised strings and error logging. The licence tests share one licence
 * file under local application data and the static LicenseManager state and Changed event. The
 * string test switches the language preference and always restores Chinese, so other tests see the
 * default wording.
 */
using System;
using System.IO;
using FenvoNo.Licensing;
using FenvoNo.UI;
using Xunit;

namespace FenvoNo.Tests
{
    public class ShellTests
    {
        static string LicenseFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvoNo", "license.lic");

        [Fact]
        public void WithoutLicenceFileTheProductRunsUnlicensed()
        {
            // File.Delete does not throw for an absent file, so the test starts unlicensed either
            // way.
            File.Delete(LicenseFile);
            var info = LicenseManager.Current();
            Assert.False(info.Valid);
            Assert.Equal("未激活（带水印）", info.Summary);
            Assert.False(LicenseManager.Licensed);
        }

        [Fact]
        public void ActivateIsRefusedAndWritesNoFile()
        {
            // This licence text is refused. Refusal must return a message and write no licence
            // file.
            bool ok = LicenseManager.Activate("-----BEGIN LICENSE-----\nabc\n-----END LICENSE-----", out string message);
            Assert.False(ok);
            Assert.False(string.IsNullOrEmpty(message));
            Assert.False(File.Exists(LicenseFile));
            Assert.False(LicenseManager.Licensed);
        }

        [Fact]
        public void DeactivateRaisesChanged()
        {
            int raised = 0;
            // The handler is removed in finally, so a failing call does not leave it subscribed
            // for other tests.
            Action handler = () => raised++;
            LicenseManager.Changed += handler;
            try { LicenseManager.Deactivate(); }
            finally { LicenseManager.Changed -= handler; }
            Assert.Equal(1, raised);
            Assert.False(LicenseManager.Current().Valid);
        }

        [Fact]
        public void StringsFollowTheLanguageAndFormatOnlyWithArguments()
        {
            string settings = Path.Combine(Path.GetDirectoryName(LicenseFile), "language.txt");
            File.Delete(settings);
            try
            {
                Strings.LoadPreference(false);
                Assert.Equal("位号", Strings.L("ann.f.tag"));
                Assert.Equal("匹配 3 条", Strings.L("ev.matches", 3));
                // Without arguments the text comes back unformatted, placeholder included. An
                // unknown key comes back as the key itself.
                Assert.Equal("匹配 {0} 条", Strings.L("ev.matches"));
                Assert.Equal("no.such.key", Strings.L("no.such.key"));
                Strings.LoadPreference(true);
                Assert.Equal("Tag", Strings.L("ann.f.tag"));
                Assert.Equal("2 / 5", Strings.L("ev.findpos", 2, 5));
            }
            finally { Strings.LoadPreference(false); }
        }

        [Fact]
        public void LogErrorWritesTheWholeException()
        {
            // A real throw gives the exception a stack trace. The log must hold the context text,
            // the message and the exception type name.
            try { throw new InvalidOperationException("测试异常 42"); }
            catch (Exception ex) { Log.Error("单元测试", ex); }
            string text = File.ReadAllText(Log.FilePath);
            Assert.Contains("单元测试", text);
            Assert.Contains("测试异常 42", text);
            Assert.Contains(nameof(InvalidOperationException), text);
        }
    }
}
