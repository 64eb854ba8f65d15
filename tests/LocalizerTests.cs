/*
 * The embedded English string table: lookup through Localizer.In, the fallback chain for a
 * language with no table and for a key with no entry, and LaneStates.Classify on English
 * messages. Every test names its language, so none changes Localizer.Language.
 */
using System.Text.RegularExpressions;
using ListenTranslate.Core;

namespace ListenTranslate.Tests;

public class LocalizerTests
{
    [Fact]
    public void EnglishTableIsEmbeddedAndKeepsPlaceholders()
    {
        Assert.Equal("Copied", Localizer.In(UiLanguage.English, "已复制"));
        Assert.Equal("Speaker 3", Localizer.In(UiLanguage.English, "说话人 {0}", 3));
        Assert.Equal("My turn", Localizer.In(UiLanguage.English, "轮次|我说"));
        // A wrong or lost placeholder would make string.Format throw or drop a value at run time.
        static string Holes(string text) => string.Join(",", Regex.Matches(text, @"\{\d\}").Select(x => x.Value).Order());
        Assert.All(Localizer.English, x => Assert.Equal(Holes(x.Key), Holes(x.Value)));
    }

    [Fact]
    public void MissingTablesAndEntriesFallBack()
    {
        // German has no table of its own, so it borrows English; Traditional Chinese and Chinese use the source.
        Assert.Equal("Copied", Localizer.In(UiLanguage.German, "已复制"));
        Assert.Equal("已复制", Localizer.In(UiLanguage.TraditionalChinese, "已复制"));
        Assert.Equal("我说", Localizer.In(UiLanguage.Chinese, "轮次|我说"));
        // A key with no entry gives its source text, without the context prefix.
        Assert.Equal("未收录的文字", Localizer.In(UiLanguage.English, "测试|未收录的文字"));
        Assert.Equal("未收录 7", Localizer.In(UiLanguage.Japanese, "未收录 {0}", 7));
    }

    [Fact]
    public void ClassifyMatchesEnglishMessagesByPrefix()
    {
        // Neither text holds a keyword, so only the English entries of LaneStates' prefixes classify them.
        Assert.Equal(LaneProblem.Disconnected, LaneStates.Classify(null, "Failed to send audio: socket closed"));
        Assert.Equal(LaneProblem.Device, LaneStates.Classify(null, "Choose a real microphone and a virtual translation output in Settings."));
        Assert.Equal(LaneProblem.Error, LaneStates.Classify(null, Localizer.In(UiLanguage.English, "请求失败")));
    }
}
