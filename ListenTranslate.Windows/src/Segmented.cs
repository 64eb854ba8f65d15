/*
 * A one-of-several choice as a row of radio buttons under an accessible group name. Changed is
 * raised with the new index whenever an option becomes selected, by the user or by Select.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ListenTranslate.Windows;

internal sealed class Segmented : StackPanel
{
    private readonly RadioButton[] options;

    public event Action<int>? Changed;

    public Segmented(string name, params string[] labels)
    {
        Orientation = Orientation.Horizontal;
        AutomationProperties.SetName(this, name);
        // Radio buttons that share a parent and set no group name form one group.
        options = [.. labels.Select((label, index) =>
        {
            var option = new RadioButton { Content = label, Margin = new Thickness(0, 0, 16, 0), VerticalContentAlignment = VerticalAlignment.Center };
            option.Checked += (_, _) => Changed?.Invoke(index);
            Children.Add(option);
            return option;
        })];
    }

    /// <summary>The selected index, or -1 before anything is selected.</summary>
    public int Selected => Array.FindIndex(options, x => x.IsChecked == true);

    public void Select(int index) => options[index].IsChecked = true;

    public RadioButton Option(int index) => options[index];
}
