/*
 * Builds phone-style WPF controls and an overlay host for modal content. PhoneUi's static helpers
 * create buttons, icon buttons, headers, two-column rows, toggles, divided rows, rounded clipped
 * borders, dialogs and paragraphs; most are built on PlainButton. PhonePage places a page and a
 * dimming overlay in one grid cell. Show fills the overlay and makes it visible, Dismiss hides and
 * empties it, and Info and Choose build content for it whose buttons call Dismiss.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelraTix.Views;

internal static class PhoneUi
{
    public static Button PlainButton(string label, Action action, string color = "#222222", string background = "#00000000")
    {
        // The parameterless Action is adapted to a click handler by discarding the sender and
        // event arguments.
        var button = Ui.Button(label, (_, _) => action(), "PhoneButton");
        button.Background = Ui.Brush(background);
        button.Foreground = Ui.Brush(color);
        button.Margin = new Thickness();
        button.Padding = new Thickness(5);
        button.FontSize = 17;
        return button;
    }

    public static Button Icon(string asset, string label, Action action, double size = 24)
    {
        // The empty label is replaced by an image. The label becomes the tooltip and automation
        // name, so assistive tools still get a name for the button.
        var button = PlainButton("", action, "#222222", "#00000000");
        button.Content = Ui.Image(asset, size, size);
        button.ToolTip = label;
        System.Windows.Automation.AutomationProperties.SetName(button, label);
        return button;
    }

    public static Border Section(string text, double height = 40)
    {
        var label = Ui.Text(text, 12, "#646368", false);
        label.Margin = new Thickness(20, 0, 10, 3);
        label.VerticalAlignment = VerticalAlignment.Bottom;
        return new Border { Height = height, Background = Ui.Brush("#EFEEF3"), Child = label };
    }

    public static Grid Row(string title, UIElement value, Action? info = null)
    {
        var grid = new Grid { Height = 48, Background = Brushes.White };
        grid.ColumnDefinitions.Add(new());
        // The first column takes all remaining width and the Auto column fits the value, which
        // keeps values aligned to the right edge.
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(20, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center };
        // Titles longer than 26 characters drop from font size 18 to 15; a 30-character title gets
        // 15.
        stack.Children.Add(Ui.Text(title, title.Length > 26 ? 15 : 18, "#000000", false));
        if (info is not null)
        {
            var icon = Icon("info_icon.png", "Info about " + title, info, 14);
            icon.Width = 24; icon.Padding = new(4); stack.Children.Add(icon);
        }
        grid.Children.Add(stack);
        var right = new Border { Child = value, Margin = new(0, 0, 20, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    public static CheckBox Toggle(string name, bool initial, Action<bool> change)
    {
        var toggle = new CheckBox { IsChecked = initial, Margin = new(0) };
        System.Windows.Automation.AutomationProperties.SetName(toggle, name);
        // The handlers are attached after IsChecked is set in the initializer, so the initial
        // value never calls change; only later toggling does.
        toggle.Checked += (_, _) => change(true);
        toggle.Unchecked += (_, _) => change(false);
        return toggle;
    }

    public static void AddRow(Panel parent, UIElement row)
    {
        parent.Children.Add(row);
        // Every row, including the last, is followed by a 0.3-high divider indented 20 units from
        // the left.
        parent.Children.Add(new Border { Height = .3, Background = Ui.Brush("#BFC0C3"), Margin = new(20, 0, 0, 0) });
    }

    public static Border Rounded(UIElement child, double width = 328, double radius = 15, string background = "#FFFFFF")
    {
        var border = new Border { Width = width, Background = Ui.Brush(background), CornerRadius = new CornerRadius(radius), Child = child };
        // CornerRadius alone does not clip the child, so the clip is rebuilt at each size change
        // to match the new actual size, with rounded corners of the same radius.
        border.SizeChanged += (_, _) => border.Clip = new RectangleGeometry(new Rect(0, 0, border.ActualWidth, border.ActualHeight), radius, radius);
        return border;
    }

    public static Border Dialog(string title, UIElement body, params (string Label, Action Action)[] actions)
    {
        var panel = new StackPanel();
        var label = Ui.Text(title, 18, "#FFFFFF", false);
        label.Margin = new(20, 0, 10, 0);
        panel.Children.Add(new Border { Height = 44, Background = Ui.Brush("#13B578"), Child = label });
        panel.Children.Add(body);
        // Math.Max keeps Columns at least 1 when no actions are passed. UniformGrid divides the
        // width equally, so two actions in the 328-wide dialog get 164 units each.
        var row = new System.Windows.Controls.Primitives.UniformGrid { Columns = Math.Max(1, actions.Length) };
        foreach (var (actionLabel, action) in actions)
        {
            var button = PlainButton(actionLabel, action, "#43474F", "#E3E3E3");
            button.Height = 65;
            row.Children.Add(button);
        }
        panel.Children.Add(row);
        return Rounded(panel, 328, 4);
    }

    public static TextBlock Paragraph(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 17,
        Foreground = Ui.Brush("#333741"),
        Margin = new(20)
    };
}

internal sealed class PhonePage : Grid
{
    /// <summary>
    /// The overlay is added after the page, so it is drawn above it. While it is collapsed it takes
    /// no space and no input.
    /// </summary>
    private readonly Border _overlay;

    public PhonePage(UIElement page)
    {
        _overlay = new Border { Background = Ui.Brush("#99000000"), Visibility = Visibility.Collapsed };
        Children.Add(page);
        Children.Add(_overlay);
    }

    public void Dismiss()
    {
        _overlay.Visibility = Visibility.Collapsed;
        // Clearing Child detaches the shown content, so the next Show starts empty.
        _overlay.Child = null;
    }

    public void Show(UIElement child)
    {
        _overlay.Child = child;
        // Only a FrameworkElement can be centred here; Choose later overrides this to Bottom.
        if (child is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
        _overlay.Visibility = Visibility.Visible;
    }

    public void Info(string title, string text) =>
        Show(PhoneUi.Dialog(title, PhoneUi.Paragraph(text), ("Dismiss", Dismiss)));

    public void Choose<T>(string title, IReadOnlyList<T> values, T selected, Action<T> choose, Func<T, string>? format = null)
    {
        var list = new StackPanel { Margin = new Thickness(15, 0, 15, 0) };
        var selectedIndex = values.IndexOf(selected);
        for (var index = 0; index < values.Count; index++)
        {
            var value = values[index];
            // The label comes from the formatter, then from ToString, then falls back to an empty
            // string for a null value.
            var label = format?.Invoke(value) ?? value?.ToString() ?? "";
            // Dismiss runs before choose so that, if the callback opens a new overlay through
            // Show, that overlay is not cleared straight after.
            var button = PhoneUi.PlainButton(label, () => { Dismiss(); choose(value); }, "#1453B4");
            button.Height = 57; button.FontSize = 20;
            // The current choice is set apart in bold; its text stays as it is.
            if (index == selectedIndex) button.FontWeight = FontWeights.Bold;
            list.Children.Add(button);
            // Dividers go only between items, never after the last one.
            if (index + 1 < values.Count) list.Children.Add(new Border { Height = .3, Background = Ui.Brush("#BFC0C3") });
        }
        var page = new StackPanel { Width = 340, Margin = new Thickness(10, 0, 10, 10) };
        System.Windows.Automation.AutomationProperties.SetName(page, title);
        page.Children.Add(PhoneUi.Rounded(list, 340));
        var cancelButton = PhoneUi.PlainButton("Cancel", Dismiss, "#0049D8", "#FFFFFF");
        cancelButton.Height = 55; cancelButton.FontSize = 21; cancelButton.FontWeight = FontWeights.Bold;
        var cancel = PhoneUi.Rounded(cancelButton, 340);
        cancel.Margin = new (0, 10, 0, 0);
        page.Children.Add(cancel);
        Show(page);
        // This must come after Show, because Show sets the alignment to Center; the sheet then
        // sits at the bottom like a phone action sheet.
        page.VerticalAlignment = VerticalAlignment.Bottom;
    }
}
