using CommunityToolkit.Mvvm.ComponentModel;
using Belvoto.Core.Coordinators;
using Belvoto.Core.Models;
using Belvoto.Core.Services;

namespace Belvoto.Core.ViewModels;

public sealed partial class TrayMenuViewModel : ObservableObject
{
    /// <summary>Distinct commands the tray menu can issue — the platform menu maps its items to these.</summary>
    public enum Action { TranslateRegion, TranslateAgain, RecentTranslations, Settings, ShowWelcome, CheckForUpdates, Quit }

    /// <summary>
    /// One row of the menu. <see cref="Command"/> rows fire an <see cref="Action"/> when clicked;
    /// <see cref="Separator"/> and <see cref="Notice"/> rows are inert.
    /// </summary>
    public abstract record Entry
    {
        /// <summary>
        /// Private constructor keeps the row kinds closed to the three nested records.
        /// </summary>
        private Entry() { }

        public sealed record Command(Item Item) : Entry;
        public sealed record Separator : Entry;
        public sealed record Notice(string Text) : Entry;
    }

    /// <summary>One command row. <see cref="Shortcut"/> is the combo's label, or null when unbound.</summary>
    public sealed record Item(Action Action, string Title, string? Shortcut = null);

    private readonly CaptureCoordinator _coordinator;
    private readonly ShortcutRegistrar _registrar;
    private readonly WeakReference<IAppNavigator> _navigator;
    private readonly IUpdates? _updates;

    public TrayMenuViewModel(CaptureCoordinator coordinator, ShortcutRegistrar registrar, IAppNavigator navigator, IUpdates? updates = null)
    {
        _updates = updates;
        _coordinator = coordinator;
        _registrar = registrar;
        // Held weakly so this tray model does not keep the navigator alive; once it is collected,
        // navigation actions and Quit silently do nothing.
        _navigator = new WeakReference<IAppNavigator>(navigator);
        // Refresh is re-run on every registrar change so the warning row tracks binds that fail or
        // recover after startup.
        registrar.Changed += Refresh;
        Refresh();
    }

    public string ToolTip => "Belvoto";

    /// <summary>Why a working hotkey is disabled or wasn't registered; null when everything bound is working.</summary>
    [ObservableProperty]
    public partial string? ShortcutWarning { get; private set; }

    /// <summary>Flat rows in display order — derived, so no backing collection to keep in sync.</summary>
    public IReadOnlyList<Entry> Entries
    {
        get
        {
            var rows = new List<Entry>();
            // The warning goes first, with its own separator, so it sits apart from the command
            // rows.
            if (ShortcutWarning is { } warning) rows.AddRange([new Entry.Notice(warning), new Entry.Separator()]);
            // Only a working combo is shown as the label, so a failed bind shows no shortcut text
            // rather than a dead one.
            rows.Add(new Entry.Command(new Item(Action.TranslateRegion, "Translate Region", _registrar.Working(ShortcutAction.TranslateRegion)?.ToString())));
            rows.Add(new Entry.Command(new Item(Action.TranslateAgain, "Translate Same Region Again", _registrar.Working(ShortcutAction.TranslateAgain)?.ToString())));
            rows.Add(new Entry.Command(new Item(Action.RecentTranslations, "Recent Translations")));
            rows.Add(new Entry.Separator());
            rows.Add(new Entry.Command(new Item(Action.Settings, "Settings…")));
            rows.Add(new Entry.Command(new Item(Action.ShowWelcome, "Show Welcome…")));
            // The update row appears only when an updates service was passed in and reports it is
            // available; a pending version turns it into an install prompt with the same action.
            if (_updates is { IsAvailable: true } updates) rows.Add(new Entry.Command(new Item(Action.CheckForUpdates, updates.PendingUpdateVersion is { } pending ? $"Install Update ({pending})…" : "Check for Updates…")));
            rows.Add(new Entry.Separator());
            rows.Add(new Entry.Command(new Item(Action.Quit, "Quit")));
            return rows;
        }
    }

    /// <summary>What the platform menu calls on a clicked row's <see cref="Item.Action"/>.</summary>
    public void Perform(Action action)
    {
        switch (action)
        {
            case Action.TranslateRegion:
                _coordinator.StartSelection();
                break;
            case Action.TranslateAgain:
                _coordinator.TranslateAgain();
                break;
            case Action.RecentTranslations:
                if (_navigator.TryGetTarget(out var recent)) recent.ShowRecentTranslations();
                break;
            case Action.Settings:
                if (_navigator.TryGetTarget(out var settings)) settings.ShowSettings();
                break;
            case Action.ShowWelcome:
                if (_navigator.TryGetTarget(out var welcome)) welcome.ShowWelcome();
                break;
            case Action.CheckForUpdates:
                // No-op when no updates service was supplied, matching the row being absent.
                _updates?.CheckForUpdates();
                break;
            case Action.Quit:
                if (_navigator.TryGetTarget(out var navigator)) navigator.Quit();
                break;
        }
    }

    private void Refresh()
    {
        // Only the first problem across all shortcut actions is kept, in enum order; later
        // problems stay hidden until the earlier one clears. Null when every action reports no
        // problem.
        ShortcutWarning = Enum.GetValues<ShortcutAction>().Select(_registrar.Problem).FirstOrDefault(p => p is not null);
    }
}
