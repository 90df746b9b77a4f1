/*
 * Hosts one view at a time, building a new view instance on each navigation and passing itself so
 * views can reach the shared State and navigate further.
 */
using System.Windows;
using System.Windows.Controls;
using BelraTix.Models;
using BelraTix.Services;
using BelraTix.Views;

namespace BelraTix;

/// <summary>Single-window navigation shell.</summary>
public partial class MainWindow : Window
{
    public AppState State { get; }
    internal bool AnimationTestMode { get; set; }
    /// <summary>
    /// True once the window has loaded, or earlier when AnimationTestMode is set.
    /// </summary>
    internal bool CanAnimate => IsLoaded || AnimationTestMode;

    public MainWindow(AppState? state = null)
    {
        InitializeComponent();
        State = state ?? PersistenceService.Load();
        // State is saved when the window closes, whether it was supplied or loaded.
        Closed += (_, _) => State.Save();
        ShowHome();
    }

    public void Navigate(UserControl view) => Host.Content = view;
    public void ShowHome() => Navigate(new HomeView(this));
    public void ShowTrainingSetup() => Navigate(new TrainingSetupView(this));
    public void ShowGame() => Navigate(new GameView(this));
    public void ShowSpeedCounting() => Navigate(new SpeedCountingView(this));
    public void ShowCharts() => Navigate(new ChartsView(this));
    public void ShowStats() => Navigate(new StatsView(this));
    public void ShowAchievements() => Navigate(new AchievementsView(this));
    public void ShowInfo() => Navigate(new InfoView(this));
}
