using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Belvoto.Core.Logic;
using Belvoto.Core.Models;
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
            // A row still recording gives its shortcuts back to the registrar.
            foreach (var row in viewModel.Shortcuts) row.StopRecording();
            viewModel.PropertyChanged -= OnChanged;
            viewModel.Dispose();
        };
        UpdateNoteRow();
        ShowLaunchAtLogin();
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.LoginItemNote))
        {
            UpdateNoteRow();
        }
        if (e.PropertyName == nameof(SettingsViewModel.LaunchAtLogin))
        {
            ShowLaunchAtLogin();
        }
    }

    /// <summary>Sets the box from the view model's state, without that write reaching
    /// <see cref="OnLaunchAtLogin"/>. While that handler runs it writes the state back itself.</summary>
    private void ShowLaunchAtLogin()
    {
        if (_settingLogin)
        {
            return;
        }
        _settingLogin = true;
        try
        {
            LaunchAtLogin.IsChecked = _viewModel.LaunchAtLogin;
        }
        finally
        {
            _settingLogin = false;
        }
    }

    /// <summary>
    /// While a shortcut row records, every key press goes to that row instead of the window's
    /// controls. Alt combinations arrive as system keys, and Keyboard.Modifiers leaves out the
    /// Windows key, so its state is read separately.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var row = _viewModel.Shortcuts.FirstOrDefault(r => r.IsRecording);
        if (row is null)
        {
            return;
        }
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var held = Keyboard.Modifiers;
        var modifiers = ShortcutModifiers.None;
        if (held.HasFlag(ModifierKeys.Alt)) modifiers |= ShortcutModifiers.Alt;
        if (held.HasFlag(ModifierKeys.Control)) modifiers |= ShortcutModifiers.Control;
        if (held.HasFlag(ModifierKeys.Shift)) modifiers |= ShortcutModifiers.Shift;
        if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin)) modifiers |= ShortcutModifiers.Win;
        row.KeyPressed(modifiers, KeyInterop.VirtualKeyFromKey(key));
        e.Handled = true;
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
