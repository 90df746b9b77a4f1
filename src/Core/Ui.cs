using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelraTix.Models;
using BelraTix.Views;

namespace BelraTix.Core;

/// <summary>
/// Small builders shared by every screen: brushes, the embedded art, text, buttons and the
/// phone-style page frame.
/// </summary>
internal static class Ui
{
    private static readonly Dictionary<string, BitmapSource> Images = [];

    public static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Each asset is decoded once; later calls return the same instance, so sources can be compared
    /// by reference.
    /// </summary>
    public static BitmapSource ImageSource(string asset)
    {
        if (Images.TryGetValue(asset, out var cached)) return cached;
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri("pack://application:,,,/Assets/" + asset, UriKind.Absolute);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return Images[asset] = image;
    }

    public static Image Image(string asset, double width, double height, Stretch stretch = Stretch.Uniform) =>
        new() { Source = ImageSource(asset), Width = width, Height = height, Stretch = stretch };

    public static Image CardImage(Card card, bool hidden, double width) =>
        Image(hidden ? "hole_card.png" : card.AssetName, width, width * 1.39, Stretch.Fill);

    /// <summary>
    /// One tray picture per half deck gone, so 52 cards gone shows tray_2.jpg; a full shoe of
    /// decks shows tray_(decks × 2).jpg at most.
    /// </summary>
    public static string DiscardImageName(int decks, int cardsGone) => $"tray_{Math.Min(cardsGone / 26, decks * 2)}.jpg";

    public static Grid ImageBackground(string asset) =>
        new() { Background = new ImageBrush(ImageSource(asset)) { Stretch = Stretch.UniformToFill } };

    public static TextBlock Text(string text, double size, string color = "#000000", bool bold = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Brush(color),
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap
    };

    public static Button Button(string label, RoutedEventHandler click, string styleKey)
    {
        var button = new Button { Content = label, Style = (Style)Application.Current.FindResource(styleKey) };
        button.Click += click;
        return button;
    }

    public static Border Divider() => new() { Height = .5, Background = Brush("#BFC0C3") };

    public static ScrollViewer Scroll(UIElement content, string background = "#00000000") => new()
    {
        Content = content,
        Background = Brush(background),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
    };

    /// <summary>
    /// The top bar: the title centred, and a back button at the left.
    /// </summary>
    public static Border Header(string title, Action back, string backLabel = "Back")
    {
        var bar = new Grid();
        var label = Text(title, 17, "#FFFFFF", true);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(label);
        var button = PhoneUi.PlainButton("❮ " + backLabel, back, "#00B681");
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(5, 0, 0, 0);
        bar.Children.Add(button);
        return new Border { Height = 44, Background = Brush("#333741"), Child = bar };
    }

    public static Grid Page(string title, Action back, UIElement content, string background = "#00000000")
    {
        var page = new Grid { Background = Brush(background) };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition());
        page.Children.Add(Header(title, back));
        Grid.SetRow(content, 1);
        page.Children.Add(content);
        return page;
    }
}
