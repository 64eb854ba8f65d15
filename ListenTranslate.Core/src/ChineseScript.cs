namespace ListenTranslate.Core;

/// <summary>简繁转换接口。</summary>
public interface IChineseConverter { string ToTraditional(string text); }

/// <summary>简繁体转换入口；简体源始终保持简体，转换只发生在显示层。</summary>
public static class ChineseScript
{
    /// <summary>繁体显示使用的转换实现；未设置时保持原文。</summary>
    public static IChineseConverter? Converter { get; set; }

    /// <summary>简体中文转繁体；没有转换实现时保持原文。</summary>
    public static string ToTraditional(string text) => text.Length == 0 ? text : Converter?.ToTraditional(text) ?? text;

    /// <summary>只在选择繁体界面且当前文本为中文时转换。</summary>
    public static string Display(string text, string languageCode, bool traditional) =>
        traditional && languageCode == "zh" ? ToTraditional(text) : text;
}
