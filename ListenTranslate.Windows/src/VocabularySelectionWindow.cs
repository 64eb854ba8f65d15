/*
 * The pick-a-word window that VocabularyService.Inspect opens for a captured caption. It shows the
 * sentence as selectable text; selecting part of it fills the expression box, which can also be
 * typed in. Saving stores the capture with that expression through SaveAsync, once: the repository
 * keeps one entry per capture. Explaining saves first if needed, then asks for the explanation,
 * which is shown without the context the window already shows. Live captions go on meanwhile.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

internal sealed class VocabularySelectionWindow : Window
{
    private readonly VocabularyService store;
    private readonly VocabularySelection selection;
    private readonly TextBox expression = new() { MaxLength = 500 };
    private readonly TextBlock status = Ui.Ink(Ui.Text("", "type.callout"), "danger");
    private readonly StackPanel explanation = new();
    private readonly Button save, explain;
    /// <summary>The saved entry's id; null until SaveAsync returns one, or again once the entry is removed elsewhere.</summary>
    private Guid? saved;
    private bool saving;

    public VocabularySelectionWindow(MainWindow shell, VocabularyService store, VocabularySelection selection)
    {
        this.store = store;
        this.selection = selection;
        Title = L("选词学习", "Pick an expression");
        Width = 520; Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Opened from the floating captions, it must stand above them.
        Topmost = shell.Floating.IsVisible;
        Theme.Attach(this);

        var sentence = new TextBox
        {
            Text = selection.Sentence, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
            Background = null, FontSize = 18, FlowDirection = Ui.Direction(selection.LanguageCode), FontFamily = Theme.CaptionFont(selection.LanguageCode ?? ""),
        };
        sentence.SetResourceReference(ForegroundProperty, "textPrimary");
        AutomationProperties.SetName(sentence, L("句子", "Sentence"));
        sentence.SelectionChanged += (_, _) => { if (saved is null && sentence.SelectedText.Trim() is { Length: > 0 } picked) expression.Text = picked; };
        expression.Text = selection.Text;
        expression.FlowDirection = sentence.FlowDirection;
        AutomationProperties.SetName(expression, L("表达", "Expression"));
        save = Ui.Button(L("保存", "Save"), () => _ = Save(), "SecondaryButton");
        explain = Ui.Button(L("AI 解析", "Explain with AI"), () => _ = Explain(), "PrimaryButton");

        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 20) };
        panel.Children.Add(Ui.Text(L("句子", "Sentence"), "type.caption"));
        panel.Children.Add(sentence);
        panel.Children.Add(Ui.Spaced(Ui.Text(L("在句子中选中一个词或短语，实时字幕会继续。", "Select a word or phrase in the sentence. Live captions continue."), "type.hint"), top: 4, bottom: 12));
        panel.Children.Add(Ui.Spaced(Ui.Text(L("表达", "Expression"), "type.caption"), bottom: 5));
        panel.Children.Add(expression);
        panel.Children.Add(Ui.Spaced(Ui.Wrap(explain, save, Ui.Button(L("打开生词库", "Open vocabulary"), store.OpenLibrary, "PlainButton")), top: 12));
        panel.Children.Add(Ui.Spaced(status, top: 8));
        panel.Children.Add(explanation);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        store.Changed += Render;
        Closed += (_, _) => store.Changed -= Render;
        Render();
    }

    /// <summary>Returns the saved entry's id, saving the expression first when it is not saved yet.</summary>
    private async Task<Guid?> Save()
    {
        if (saved is { } id) return id;
        var text = expression.Text.Trim();
        if (saving) return null;
        if (text.Length == 0) { status.Text = L("请先选中或输入一个词语。", "Select or type an expression first."); return null; }
        saving = true; Render();
        saved = await store.SaveAsync(selection with { Text = text });
        saving = false;
        status.Text = saved is null ? store.StorageError ?? "" : "";
        Render();
        return saved;
    }

    private async Task Explain()
    {
        if (await Save() is { } id) store.Explain(id);
    }

    private void Render()
    {
        // An entry removed from the vocabulary page can be saved again from here.
        if (saved is { } id && store.Entry(id) is null) saved = null;
        var entry = store.Entry(saved);
        expression.IsReadOnly = saved is not null;
        save.IsEnabled = !saving && saved is null;
        save.Content = saved is null ? L("保存", "Save") : L("已保存", "Saved");
        explain.IsEnabled = !saving && (entry is null || !store.Explaining(entry.Id));
        explanation.Children.Clear();
        if (entry is not null) VocabularyPresentation.Explanation(explanation, entry, store, includeContext: false);
    }

    private static string L(string zh, string en) => VocabularyText.Get(zh, en);
}
