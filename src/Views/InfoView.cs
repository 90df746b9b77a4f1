/*
 * Builds the information page: a background image grid holds a Ui.Page whose back action is
 * window.ShowHome and whose scrollable body stacks a label, a logo and a series of green sections.
 * The local Section function builds each section from a heading, an optional paragraph and an
 * optional button that opens a video through HomeView.OpenLink. Sections are appended to the body
 * in call order, so the order of the calls is the order on screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelraTix.Views;

public sealed class InfoView : UserControl
{
    public InfoView(MainWindow window)
    {
        var grid = Ui.ImageBackground("pink_dust_background_splash.png");
        var body = new StackPanel();
        var built = Ui.Text("BUILT BY", 13, "#FFFFFF", true);
        built.TextAlignment = TextAlignment.Center; built.Margin = new Thickness(0, 30, 0, 0);
        body.Children.Add(built);
        var logo = Ui.Image("logo_green_white.png", 180, 180);
        // The negative top margin pulls the logo up by 60 units, into the space under the label
        // above it.
        logo.Margin = new Thickness(0, -60, 0, 0);
        body.Children.Add(logo);
        // first: true gives this section a top margin of -20 instead of 50, which draws it up
        // against the logo.
        Section("Who is this app for?", "This app is for people who are trying to learn to beat the game of blackjack by using card counting. This app uses a card counting system called Hi-Lo to evaluate whether you make the correct decisions or not.", first: true);
        Section("How do I use this app?", "From the home screen, choose \"Training Drill\" from the options. From there, you can simply click \"Start Drill\" to begin training with the default options, or change the settings as you see fit before you begin. Use gestures to make your playing decisions.");
        // With empty text the paragraph is skipped, so these sections show only a heading and a
        // watch button.
        Section("How to Play (and Win) at Blackjack: The Expert's Guide:", "", url: "https://www.youtube.com/watch?v=UXmbwvr3aKk");
        Section("How to Count Cards (and Bring Down the House):", "", url: "https://www.youtube.com/watch?v=WkGldDHLb5k");
        Section("What is Basic Strategy?", "", url: "https://www.youtube.com/watch?v=HeVclniKpHs");
        Section("What are deviations?", "", url: "https://www.youtube.com/watch?v=tOEgqrwxVW0");
        Section("What should I bet?", "", url: "https://www.youtube.com/watch?v=PR5v_Lrpti0");
        Section("Windows version", "Private native Windows port, not an official LORREFEN release. Original graphics, charts, local training rules and instructions are included. Videos open externally; Google Play purchases, account sign-in and cloud achievements are not connected.\n\nKeyboard: H hit · S stand · D double · P split · R surrender · Y/N insurance · Space deal. Statistics and settings are stored on this PC.");
        // The 70-unit bottom margin leaves space below the last section when the page is scrolled
        // to the end.
        body.Margin = new Thickness(0, 0, 0, 70);
        var page = Ui.Page("", window.ShowHome, Ui.Scroll(body));
        ((Border)page.Children[0]).Background = Brushes.Transparent;
        grid.Children.Add(page);
        Content = grid;

        // Section captures body from the enclosing constructor and adds each block to it. Bottom
        // padding is 70 without a link and 20 with one, because the watch button adds 20 margin
        // plus 50 height; both cases end 70 below the content above the button.
        void Section(string title, string text, bool first = false, string? url = null)
        {
            var panel = new StackPanel();
            var heading = Ui.Text(title, 17, "#08795F", true);
            heading.TextAlignment = TextAlignment.Center;
            heading.Margin = new Thickness(30, 0, 30, 0);
            panel.Children.Add(heading);
            if (!string.IsNullOrEmpty(text))
            {
                var paragraph = Ui.Text(text, 16, "#FFFFFF", false);
                paragraph.Margin = new Thickness(0, 45, 0, 0); paragraph.LineHeight = 21;
                panel.Children.Add(paragraph);
            }
            if (url is not null)
            {
                // Each call captures its own url, so every button opens its own link.
                var watch = PhoneUi.PlainButton("WATCH VIDEO ↗", () => HomeView.OpenLink(url), "#FFFFFF", "#005D51");
                watch.Margin = new Thickness(0, 20, 0, 0); watch.Height = 50;
                watch.ToolTip = "Open original LORREFEN video in your browser";
                panel.Children.Add(watch);
            }
            body.Children.Add(new Border
            {
                Background = Ui.Brush("#13B578"),
                Padding = new Thickness(20, 50, 20, url is null ? 70 : 20),
                Margin = new Thickness(0, (first ? -20 : 50), 0, 0),
                Child = panel
            });
        }
    }
}
