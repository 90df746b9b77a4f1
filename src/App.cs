/*
 * Either runs the self-test headlessly, using its result as the exit code, or installs a crash
 * logger and shows the main window with loaded or preview state.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using BelraTix.Diagnostics;
using BelraTix.Models;

namespace BelraTix;

/// <summary>Application entry point.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains("--self-test"))
        {
            // The argument after --self-test names the test folder; without one, a temp-path
            // folder is used.
            var index = Array.IndexOf(e.Args, "--self-test");
            Shutdown(SelfTest.Run(e.Args.Length > index + 1
                ? e.Args[index + 1]
                : Path.Combine(Path.GetTempPath(), "BelraTix-tests")));
            return;
        }

        // Covers only normal runs; each crash overwrites last-error.txt and exits with code 1.
        DispatcherUnhandledException += (_, args) =>
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelraTix");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "last-error.txt"), args.Exception.ToString());
            MessageBox.Show("An unexpected error occurred. Details were saved to:\n" + Path.Combine(folder, "last-error.txt"), "BelraTix");
            args.Handled = true;
            Shutdown(1);
        };
        // --preview supplies a fresh state, skipping the saved one.
        var window = new MainWindow(e.Args.Contains("--preview")
            ? new AppState { PersistenceEnabled = false }
            : null);
        MainWindow = window;
        window.Show();
    }
}
