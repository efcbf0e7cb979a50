using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Belvoto.Core.Logic;
using Belvoto.Core.ViewModels;
using Belvoto.Windows.Shared;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;

namespace Belvoto.Windows.Features.Settings;

public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _viewModel;
    private bool _settingLogin;

    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        DarkWindow.Apply(this);
        // Leaves 40 of the work area free, but never goes below 400 even on small screens.
        MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 40);

        AppIcon.Source = DarkWindow.AppIcon(88);
        // Shows major.minor.build only. A missing assembly version leaves just "Version ".
        VersionText.Text = $"Version {typeof(SettingsWindow).Assembly.GetName().Version?.ToString(3)}";

        // Refresh status whenever the window is activated again.
        Activated += (_, _) => viewModel.Refresh();
        viewModel.PropertyChanged += OnChanged;
        // Closing disposes the view model, so this window and its view model cannot be shown
        // again.
        Closed += (_, _) =>
        {
            viewModel.PropertyChanged -= OnChanged;
            viewModel.Dispose();
        };
        UpdateNoteRow();
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.LoginItemNote))
        {
            UpdateNoteRow();
        }
    }

    private void UpdateNoteRow() => NoteRow.Visibility = _viewModel.LoginItemNote is null
        ? Visibility.Collapsed : Visibility.Visible;

    private async void OnDownload(object sender, RoutedEventArgs e) => await _viewModel.DownloadAsync();

    private void OnLaunchAtLogin(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked below fires Checked too; the re-entrancy guard covers that.
        if (_settingLogin || !IsLoaded)
        {
            return;
        }
        _settingLogin = true;
        try
        {
            // The view model is called only when the box and the stored state differ.
            if ((LaunchAtLogin.IsChecked == true) != _viewModel.LaunchAtLogin)
            {
                _viewModel.SetLaunchAtLogin(LaunchAtLogin.IsChecked == true);
            }
            // Writing the actual state back makes the box revert if the change did not take
            // effect.
            LaunchAtLogin.IsChecked = _viewModel.LaunchAtLogin;
        }
        finally
        {
            _settingLogin = false;
        }
    }

    private void OnOpenStartupApps(object sender, RoutedEventArgs e) => _viewModel.OpenStartupApps();
}
