using System.Linq;
using System.Runtime.CompilerServices;
using MelroFen.Localization;
using PrinterTesting;
using Xunit;

public class LocalizationTests
{
    /// <summary>
    /// ThemeResExt.GetThemeRes(nodeName, key), as WorkThread calls it. Mono, which has no WPF,
    /// can't bind a direct call: it reads the other overload's Window parameter too.
    /// </summary>
    static object GetThemeRes(string nodeName, string key)
    {
        return typeof(ThemeResExt).GetMethods()
            .Single(m => m.Name == "GetThemeRes" && !m.IsDefined(typeof(ExtensionAttribute), false))
            .Invoke(null, new object[] { nodeName, key });
    }

    [Fact]
    public void ThemeResExtAnswersInTheCurrentThemesLanguage()
    {
        ThemeManager.Theme = ThemeManager.SupportedThemes[0];
        Assert.Equal("完成", GetThemeRes("PrinterTesting.MainWindow", "complete"));

        ThemeManager.Theme = ThemeManager.SupportedThemes[1];
        Assert.Equal("Writing to the COM port...", GetThemeRes("PrinterTesting.MainWindow", "writingcom"));
        Assert.Null(GetThemeRes("PrinterTesting.MainWindow", "nosuchkey"));
    }
}
