using System.IO;
using System.Linq;
using FenvoNo.Detection;
using Xunit;

namespace FenvoNo.Tests
{
    /// <summary>HelpWindow.LoadText reads these resources; without them help shows only "Help text not found".</summary>
    public class HelpTests
    {
        [Theory]
        [InlineData("FenvoNo.Help.help-zh.md", "# FenvoNo 使用说明", "## 功能说明", "## 操作帮助", "## 常见问题")]
        [InlineData("FenvoNo.Help.help-en.md", "# FenvoNo User Guide", "## Features", "## How to operate", "## FAQ")]
        public void HelpText_IsEmbeddedWithItsContentsHeadings(string name, string title, string features, string howTo, string faq)
        {
            // A type with no WPF base, so the test never loads WPF.
            using var s = typeof(RawTable).Assembly.GetManifestResourceStream(name);
            Assert.NotNull(s);
            var lines = new StreamReader(s).ReadToEnd().Replace("\r\n", "\n").Split('\n');
            Assert.Equal(title, lines.First(l => l.StartsWith("#")));
            foreach (var h in new[] { features, howTo, faq }) Assert.Contains(h, lines);
        }
    }
}
