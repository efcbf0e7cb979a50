namespace Belvoto.Core.Models;

/// <summary>
/// Immutable settings value; changes are made with "with" copies, so a changed instance never
/// alters one already held elsewhere.
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// Shared default instances, also used as the property initialisers below.
    /// </summary>
    public static readonly Shortcut DefaultTranslateRegion =
        new(ShortcutModifiers.Alt | ShortcutModifiers.Win, 'A');

    public static readonly Shortcut DefaultTranslateWindow =
        new(ShortcutModifiers.Alt | ShortcutModifiers.Win, 'S');

    /// <summary>
    /// DimOpacity is meant to stay within MinDimOpacity and MaxDimOpacity; the default of 0.22 lies
    /// inside that range.
    /// </summary>
    public const double MinDimOpacity = 0.05;       // Below this the dim is too faint to see.
    public const double MaxDimOpacity = 0.6;        // Above this you can no longer see the screen.

    /// <summary>
    /// The only shortcut typed as non-nullable, so the region shortcut is always expected to be
    /// set.
    /// </summary>
    public Shortcut TranslateRegionShortcut { get; init; } = DefaultTranslateRegion;

    /// <summary>
    /// Nullable, so the window shortcut can be cleared, unlike the region shortcut.
    /// </summary>
    public Shortcut? TranslateWindowShortcut { get; init; } = DefaultTranslateWindow;

    /// <summary>
    /// Optional. The shortcut that runs the previous translation again instead of capturing
    /// anew. Disabled by default - it is only useful after a first translation.
    /// </summary>
    public Shortcut? TranslateAgainShortcut { get; init; } = null;

    public bool ShowsTranslationPanel { get; init; } = false;

    public string TargetLanguage { get; init; } = "en";

    /// <summary>
    /// Null means no preferred source language is set.
    /// </summary>
    public string? PreferredSourceLanguage { get; init; } = "de";

    /// <summary>How strongly the screen is dimmed during region selection.</summary>
    public double DimOpacity { get; init; } = 0.22;

    /// <summary>Which keys close the result panel.</summary>
    public DismissBehavior DismissBehavior { get; init; } = DismissBehavior.EscOnly;

    /// <summary>Whether the first-launch window has been completed.</summary>
    public bool HasCompletedOnboarding { get; init; } = false;

    /// <summary>Whether the user agreed to share anonymous usage statistics.</summary>
    public bool SharesUsageStatistics { get; init; } = true;

    /// <summary>Whether this install has reported a first launch already.</summary>
    public bool HasRecordedFirstLaunch { get; init; } = false;

    /// <summary>Whether this install has ever completed a translation.</summary>
    public bool HasTranslatedBefore { get; init; } = false;

    /// <summary>Which onboarding page was showing when it last closed.</summary>
    public int OnboardingPage { get; init; }

    /// <summary>Furthest onboarding step ever reached, -1 = none.</summary>
    public int FurthestOnboardingStepRecorded { get; init; } = -1;

    /// <summary>Random per-install identifier.</summary>
    public string? AnalyticsId { get; init; }

    /// <summary>Whether updates are checked for automatically.</summary>
    public bool ChecksForUpdatesAutomatically { get; init; } = true;

    /// <summary>
    /// The last time a check actually ran, success or failure.
    /// </summary>
    public DateTimeOffset? LastUpdateCheck { get; init; }

    /// <summary>
    /// The shortcut bound to one action. Shortcuts that are not set come back as null.
    /// </summary>
    public Shortcut? ShortcutFor(ShortcutAction action) => action switch
    {
        ShortcutAction.TranslateRegion => TranslateRegionShortcut,
        ShortcutAction.TranslateWindow => TranslateWindowShortcut,
        _                              => TranslateAgainShortcut,
    };

    /// <summary>Same idea for writing one back.</summary>
    public AppSettings WithShortcut(ShortcutAction action, Shortcut? shortcut) => action switch
    {
        ShortcutAction.TranslateRegion => this with { TranslateRegionShortcut = shortcut! },
        ShortcutAction.TranslateWindow => this with { TranslateWindowShortcut = shortcut },
        _                              => this with { TranslateAgainShortcut = shortcut },
    };
}
