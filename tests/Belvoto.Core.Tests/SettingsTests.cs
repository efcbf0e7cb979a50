/*
 * Drives SettingsViewModel and OnboardingViewModel over the Harness settings file. Each change is
 * checked by reading the file back through a fresh JsonSettingsStore. Each test applies the saved
 * shortcuts through the Registrar before building a view model.
 */
using Belvoto.Core.Models;
using Belvoto.Core.Services;
using Belvoto.Core.ViewModels;
using Page = Belvoto.Core.ViewModels.OnboardingViewModel.Page;

namespace Belvoto.Core.Tests;

/// <summary>The Settings window and the welcome tour, saved through the settings file.</summary>
public class SettingsTests
{
    /// <summary>
    /// Records each SetEnabled argument, so the test can check that the statistics switch is passed
    /// on exactly once.
    /// </summary>
    private sealed class Analytics : IAnalyticsService
    {
        public List<bool> Enabled { get; } = [];
        public void Capture(AnalyticsEvent analyticsEvent) { }
        public void CaptureException(IReadOnlyDictionary<string, object?> exceptionProperties) { }
        public void SetEnabled(bool enabled) => Enabled.Add(enabled);
        public bool IsSending => true;
    }

    [Fact]
    public void Settings_changes_are_saved_to_the_settings_file()
    {
        using var h = new Harness();
        h.Registrar.Apply(h.Settings.Load());
        var login = new FakeLoginItems();
        var analytics = new Analytics();
        var vm = new SettingsViewModel(h.Settings, h.Registrar, h.Packs, login, analytics);

        vm.TargetLanguage = "fr";
        vm.ShowsTranslationPanel = true;
        vm.DismissBehavior = DismissBehavior.ClickOutsideOrEsc;
        vm.SharesUsageStatistics = false;
        vm.DimOpacity = 0.01;
        // 0.01 is clamped up to MinDim, and the clamped value is saved at once.
        Assert.Equal(SettingsViewModel.MinDim, vm.DimOpacity);
        Assert.Equal(SettingsViewModel.MinDim, new JsonSettingsStore(h.Paths.SettingsFile, h.Log).Load().DimOpacity);
        vm.DimOpacity = 0.9;
        // 0.9 clamps to MaxDim, which is shown as 60%.
        Assert.Equal("60%", vm.DimPercentText);

        var saved = new JsonSettingsStore(h.Paths.SettingsFile, h.Log).Load();
        Assert.Equal("fr", saved.TargetLanguage);
        Assert.True(saved.ShowsTranslationPanel);
        Assert.Equal(DismissBehavior.ClickOutsideOrEsc, saved.DismissBehavior);
        Assert.False(saved.SharesUsageStatistics);
        Assert.Equal(SettingsViewModel.MaxDim, saved.DimOpacity);
        Assert.Equal([false], analytics.Enabled);

        vm.SetLaunchAtLogin(true);
        Assert.True(vm.LaunchAtLogin);
        Assert.Null(vm.LoginItemError);
        // With the login items failing, removal leaves LaunchAtLogin true and sets a message.
        login.Fails = true;
        vm.SetLaunchAtLogin(false);
        Assert.Equal("Belvoto could not be removed from sign-in.", vm.LoginItemError);
        Assert.True(vm.LaunchAtLogin);
    }

    [Fact]
    public void The_welcome_tour_runs_to_Done_and_resumes_at_its_saved_page()
    {
        using var h = new Harness();
        h.Registrar.Apply(h.Settings.Load());
        var closed = 0;
        // Each call builds a new tour from the saved settings, which is how the second tour
        // resumes at the Language page. closed counts the close callbacks.
        OnboardingViewModel Open() => new(h.Settings,
            h.Registrar.Working(ShortcutAction.TranslateRegion)?.ToString(),
            h.Registrar.Working(ShortcutAction.TranslateWindow)?.ToString(),
            h.Packs, new FakeLoginItems(), () => closed++);

        var tour = Open();
        Assert.Equal(Page.Welcome, tour.CurrentPage);
        Assert.StartsWith("Press Alt+Win+A and drag", tour.Body);
        // A finished translation advances only the TryIt page, not Welcome.
        tour.TranslationFinished();
        Assert.Equal(Page.Welcome, tour.CurrentPage);
        tour.PrimaryAction();
        Assert.Equal(Page.Language, tour.CurrentPage);

        tour = Open();
        Assert.Equal(Page.Language, tour.CurrentPage);
        Assert.Equal("Skip", tour.SecondaryButtonTitle);
        tour.SecondaryAction();
        Assert.Equal(Page.TryIt, tour.CurrentPage);
        Assert.False(tour.HasPrimaryButton);
        tour.TranslationFinished();
        Assert.Equal(Page.Done, tour.CurrentPage);
        Assert.Equal(["Alt+Win+A", "Alt+Win+S", "Space", "Ctrl+C"], tour.ShortcutRows.Select(r => r.Keys));
        // Done's primary button closes the tour once and saves it as completed at the Done page.
        tour.PrimaryAction();

        Assert.Equal(1, closed);
        var saved = new JsonSettingsStore(h.Paths.SettingsFile, h.Log).Load();
        Assert.True(saved.HasCompletedOnboarding);
        Assert.Equal((int)Page.Done, saved.OnboardingPage);
    }
}
