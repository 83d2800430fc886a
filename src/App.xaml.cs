/*
 * Starts the WinUI application. Before XAML loads, the constructor points WebView2 at a per-user
 * data folder through a process environment variable and hooks a handler for unhandled exceptions.
 * On launch it registers an image converter resource, then creates, activates and, where the
 * presenter allows, maximizes the main window. Each startup failure is appended to a log under
 * local app data with a timestamp and stage label; constructor and launch failures are rethrown
 * after logging.
 */
using System;
using System.Diagnostics;
using System.IO;
using BrilaVan.Windows.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;

namespace BrilaVan.Windows;

public partial class App : Application
{
    private Window? _window;

    public App()
    {
        // Runs before InitializeComponent so the variable is already set when XAML and any
        // WebView2 control load.
        ConfigureWebView2UserDataFolder();
        UnhandledException += (_, args) =>
        {
            WriteStartupError("Unhandled WinUI exception", args.Exception);
        };

        try
        {
            InitializeComponent();
        }
        catch (Exception ex)
        {
            WriteStartupError("App.InitializeComponent", ex);
            // Bare throw keeps the original stack trace after logging.
            throw;
        }
    }

    private static void ConfigureWebView2UserDataFolder()
    {
        try
        {
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrilaVanOTT",
                "Windows",
                "WebView2");
            Directory.CreateDirectory(userDataFolder);
            // Process scope only, so this affects this run and leaves user and machine settings
            // untouched.
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", userDataFolder, EnvironmentVariableTarget.Process);
        }
        catch (Exception ex)
        {
            // Logged but not rethrown, so startup continues with WebView2's default folder.
            WriteStartupError("App.ConfigureWebView2UserDataFolder", ex);
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            // Added before MainWindow is built so XAML in the window that looks up this key can
            // resolve it.
            Resources["TorImageConverter"] = new TorImageSourceConverter();

            _window = new MainWindow();
            _window.Activate();

            // Start maximized
            if (_window.AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.Maximize();
            }
        }
        catch (Exception ex)
        {
            WriteStartupError("App.OnLaunched", ex);
            throw;
        }
    }

    internal static void WriteStartupError(string stage, Exception exception)
    {
        // Logging failures are swallowed so error reporting never throws from inside a catch block
        // or the unhandled-exception handler.
        try
        {
            string logFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrilaVan",
                "Windows",
                "Logs");
            Directory.CreateDirectory(logFolder);
            // Each entry holds the round-trip ("O") timestamp, the stage, the full exception text
            // and a blank separator line.
            File.AppendAllText(
                Path.Combine(logFolder, "startup-errors.log"),
                $"[{DateTimeOffset.Now:O}] {stage}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
