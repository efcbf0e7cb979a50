/*
 * Builds a small rounded bar that shows the source language, an arrow and a clickable target
 * language, followed by progress dots, a download percentage and a warning icon. The view
 * subscribes to the view model's PropertyChanged event and redraws every part through Update on
 * each change. Each redraw ends in Relayout, which measures the bar and places it on its Canvas at
 * the position that the view model's Frame computes from that size and the current scale. Clicking
 * the target builds a fresh menu of downloaded and other language choices; picking one calls
 * ChooseAsync. Call Detach when the bar is discarded, to remove the subscription.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Belvoto.Core.Logic;
using Belvoto.Core.ViewModels;
using Belvoto.Windows.Shared;

namespace Belvoto.Windows.Features.Translation;

internal sealed class LanguageBarView : Border
{
    private readonly LanguageBarViewModel _vm;
    /// <summary>
    /// Stored as a function and read on every Relayout, so a scale that changes later is picked up.
    /// </summary>
    private readonly Func<double> _scale;
    private readonly Button _targetButton;
    private readonly TextBlock _target = new TextBlock { FontWeight = FontWeights.SemiBold, Foreground = Theme.Brush(Theme.Text, 1) };
    private readonly FrameworkElement _dots = Controls.Dots(Theme.BlueLight);
    private readonly TextBlock _percent = new TextBlock { Foreground = Theme.Brush(Theme.TextSecondary, 1), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    private readonly FrameworkElement _warning = Icons.Warning(14, Theme.Attention);

    public LanguageBarView(LanguageBarViewModel vm, Func<double> scale)
    {
        _vm = vm;
        _scale = scale;
        AutomationProperties.SetAutomationId(this, "LanguageBar");
        TextElement.SetFontFamily(this, Theme.Font);
        TextElement.SetFontSize(this, 13);
        TextElement.SetFontWeight(this, FontWeights.Medium);
        Cursor = Cursors.Arrow;
        Background = Theme.Brush(Theme.GlassTint, 1);
        BorderBrush = Theme.Brush(Theme.GlassLine, 1);
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(15);
        Padding = new Thickness(12, 4, 8, 4);
        // Marking these mouse events handled stops clicks on the bar from bubbling up to the
        // element that hosts it.
        MouseLeftButtonDown += (_, e) => e.Handled = true;
        MouseLeftButtonUp += (_, e) => e.Handled = true;
        MouseRightButtonDown += (_, e) => e.Handled = true;
        var source = new TextBlock { Text = vm.SourceName, Foreground = Theme.Brush(Theme.TextSecondary, 1), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(source, "LanguageBarSource");
        var arrow = Icons.ArrowRight(11, Theme.BlueLight);
        arrow.Margin = new Thickness(7, 1, 3, 0);
        var chevron = Icons.ChevronDown(10, Theme.TextSecondary);
        chevron.Margin = new Thickness(6, 1, 0, 0);
        var targetRow = new StackPanel { Orientation = Orientation.Horizontal };
        targetRow.Children.Add(_target);
        targetRow.Children.Add(chevron);
        _targetButton = new Button
        {
            Template = Controls.QuietButton,
            Background = System.Windows.Media.Brushes.Transparent,
            Tag = new CornerRadius(6),
            Padding = new Thickness(4, 2, 4, 2),
            Content = targetRow
        };
        AutomationProperties.SetAutomationId(_targetButton, "LanguageBarTarget");
        _targetButton.Click += (_, _) => OpenMenu();
        _dots.Margin = new Thickness(6, 0, 0, 0);
        _percent.Margin = new Thickness(6, 0, 0, 0);
        _warning.Margin = new Thickness(6, 0, 0, 0);
        AutomationProperties.SetAutomationId(_warning, "LanguageBarError");
        AutomationProperties.SetAutomationId(_percent, "LanguageBarProgress");
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (UIElement child in new UIElement[] { source, arrow, _targetButton, _dots, _percent, _warning })
            row.Children.Add(child);
        Child = row;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
        _vm.PropertyChanged += OnViewModelChanged;
        // Runs once right away, so the bar shows the view model's current state before any change
        // event fires.
        Update();
    }

    /// <summary>
    /// Until this runs, the view model's event keeps a reference to this view, and the view keeps
    /// updating.
    /// </summary>
    public void Detach() => _vm.PropertyChanged -= OnViewModelChanged;

    /// <summary>
    /// Any property change, whatever its name, triggers a full Update.
    /// </summary>
    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Update();

    private void Update()
    {
        _target.Text = _vm.TargetName;
        AutomationProperties.SetName(_targetButton, "Translate into " + _vm.TargetName);
        _targetButton.IsEnabled = !_vm.IsWorking;
        // Hidden rather than Collapsed keeps the space reserved, so the bar's width stays the same
        // as the dots, percentage and warning appear or vanish.
        _dots.Visibility = _vm.IsWorking ? Visibility.Visible : Visibility.Hidden;
        // For example, a progress of 0.423 becomes 42.3, and F0 rounds it to "Downloading 42%".
        _percent.Text = _vm.DownloadProgress is { } progress ? $"Downloading {progress * 100:F0}%" : "";
        _percent.Visibility = _vm.DownloadProgress is null ? Visibility.Hidden : Visibility.Visible;
        _warning.Visibility = _vm.ErrorText is null ? Visibility.Hidden : Visibility.Visible;
        _warning.ToolTip = _vm.ErrorText;
        AutomationProperties.SetName(_warning, _vm.ErrorText ?? "");
        Relayout();
    }

    public void Relayout()
    {
        // Measuring with unlimited space gives the bar's natural size, and the position updates as
        // soon as the content changes.
        Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        // The returned X and Y are applied as Canvas offsets, so they only take effect when the
        // parent is a Canvas.
        var rect = _vm.Frame(DesiredSize.Width, DesiredSize.Height, _scale());
        Canvas.SetLeft(this, rect.X);
        Canvas.SetTop(this, rect.Y);
    }

    private void OpenMenu()
    {
        // A new menu is built on every open, so the lists and the checked entry reflect the
        // current state.
        var menu = new ContextMenu { PlacementTarget = _targetButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        AutomationProperties.SetAutomationId(menu, "LanguageMenu");
        AddSection(LanguageBarViewModel.DownloadedSectionTitle, _vm.DownloadedChoices, false);
        AddSection(LanguageBarViewModel.OtherSectionTitle, _vm.OtherChoices, true);
        // With both lists empty there is nothing to show, so the menu stays closed.
        if (menu.Items.Count == 0)
            return;
        menu.IsOpen = true;

        void AddSection(string title, System.Collections.Generic.IReadOnlyList<LanguageChoice> choices, bool download)
        {
            if (choices.Count == 0)
                return;
            // A separator goes only between the two sections, never before the first one.
            if (menu.Items.Count > 0)
                menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = title, IsEnabled = false, FontWeight = FontWeights.SemiBold });
            foreach (var choice in choices)
            {
                var item = new MenuItem
                {
                    Header = choice.Name,
                    IsCheckable = false,
                    IsChecked = TranslationPlanner.IsSameLanguage(choice.Language, _vm.Target),
                    Icon = download ? Icons.Download(14, System.Windows.Media.Colors.DimGray) : null
                };
                AutomationProperties.SetAutomationId(item, "Language_" + choice.Language);
                // The task returned by ChooseAsync is not awaited; the results come back through
                // PropertyChanged and Update.
                item.Click += (_, _) => _vm.ChooseAsync(choice);
                menu.Items.Add(item);
            }
        }
    }
}
