using System.Linq;
using System.Text;

namespace Belvoto.Core.Models;

/// <summary>
/// One record per thing that happens, each variant's fields are its contract, and
/// the kind name and property bag sent to the analytics backend are derived from it.
/// </summary>
public abstract record AnalyticsEvent
{
	/// <summary>
	/// The constructor is private, so only the nested records can derive from this type, which
	/// keeps the Name and Properties switches exhaustive in practice.
	/// </summary>
	private AnalyticsEvent()
	{
	}

	public sealed record AppLaunched(bool FirstLaunch) : AnalyticsEvent;

	public sealed record OnboardingStepShown(OnboardingStep Step) : AnalyticsEvent;

	public sealed record OnboardingCompleted(bool TriedIt) : AnalyticsEvent;

	/// <summary>Blocks and FirstPaintMilliseconds may be null where no timing is available.</summary>
	public sealed record Translation(
		Trigger How, Outcome Result,
		IReadOnlyList<string> SourceLanguages, string TargetLanguage,
		string? Blocks, string? FirstPaintMilliseconds) : AnalyticsEvent
	{
		/// <summary>
		/// SourceLanguages is compared element by element, because the record's default equality
		/// would compare the list by reference and two events with equal languages would differ.
		/// </summary>
		public bool Equals(Translation? other) =>
			other is not null
			&& How == other.How
			&& Result == other.Result
			&& SourceLanguages.SequenceEqual(other.SourceLanguages)
			&& TargetLanguage == other.TargetLanguage
			&& Blocks == other.Blocks
			&& FirstPaintMilliseconds == other.FirstPaintMilliseconds;

		/// <summary>
		/// The hash leaves out SourceLanguages and the nullable strings. This stays consistent with
		/// Equals because equal events always agree on these three fields.
		/// </summary>
		public override int GetHashCode() => HashCode.Combine(How, Result, TargetLanguage);
	}

	public sealed record TranslationFailed(Trigger How, FailureReason Reason) : AnalyticsEvent;

	/// <summary>
	/// This record has no fields, so its Properties entry falls to the empty default.
	/// </summary>
	public sealed record FirstTranslation() : AnalyticsEvent;

	public sealed record FeatureUsed(Feature What) : AnalyticsEvent;

	public sealed record SettingChanged(Setting Which, string Value) : AnalyticsEvent;

	/// <summary>
	/// These member names are sent snake-cased as property values. Renaming one changes the
	/// reported string.
	/// </summary>
	public enum Trigger { Area, Window, FrontWindow, Again, Expand, Retranslate }
	public enum Outcome { Translated, NoText, NothingToTranslate, NothingReadable }
	public enum FailureReason { NotDownloaded, UnsupportedPair, TimedOut, TranslationFailed, Capture, Recognition }
	public enum Feature { Peek, Copy, LanguageChanged, LanguageDownload, WindowMode, RecentTranslations }
	public enum Setting { TargetLanguage, TranslationPanel, Dismiss, LaunchAtLogin, UsageStatistics }

	public enum OnboardingStep { Welcome, Language, TryIt, Done }

	/// <summary>PascalCase to snake_case, derived from the enum member names.</summary>
	public static string Snake(Enum value)
	{
		// The member name is used, so renaming an enum member changes the value sent to the
		// backend.
		var name = value.ToString();
		var sb = new StringBuilder();
		for (var i = 0; i < name.Length; i++)
		{
			// An underscore goes before every uppercase letter except the first, so FrontWindow
			// becomes "front_window". Consecutive capitals each get one, so "ABc" would become
			// "a_bc".
			if (char.IsUpper(name[i]) && i > 0) sb.Append('_');
			sb.Append(char.ToLowerInvariant(name[i]));
		}
		return sb.ToString();
	}

	/// <summary>The kind name the analytics backend stores (snake_case, per variant).</summary>
	public string Name =>
		this switch
		{
			AppLaunched => "app_launched",
			OnboardingStepShown => "onboarding_step",
			OnboardingCompleted => "onboarding_completed",
			Translation => "translation",
			TranslationFailed => "translation_failed",
			FirstTranslation => "first_translation",
			FeatureUsed => "feature_used",
			SettingChanged => "setting_changed",
			_ => "unknown",
		};

	/// <summary>The properties sent with the event, derived from the variant's own fields
	/// (snake-cased keys, enum values snaked too).</summary>
	public IReadOnlyDictionary<string, AnalyticsValue> Properties =>
		this switch
		{
			AppLaunched e => new Dictionary<string, AnalyticsValue> { ["first_launch"] = e.FirstLaunch },
			OnboardingStepShown e => new Dictionary<string, AnalyticsValue> { ["step"] = Snake(e.Step) },
			OnboardingCompleted e => new Dictionary<string, AnalyticsValue> { ["tried_it"] = e.TriedIt },
			Translation e => new Dictionary<string, AnalyticsValue>
			{
				["trigger"] = Snake(e.How),
				["outcome"] = Snake(e.Result),
				["source_languages"] = string.Join(",", e.SourceLanguages),
				["target_language"] = e.TargetLanguage,
				["blocks"] = e.Blocks,
				["first_paint_ms"] = e.FirstPaintMilliseconds,
			},
			TranslationFailed e => new Dictionary<string, AnalyticsValue>
			{
				["trigger"] = Snake(e.How),
				["reason"] = Snake(e.Reason),
			},
			FeatureUsed e => new Dictionary<string, AnalyticsValue> { ["feature"] = Snake(e.What) },
			SettingChanged e => new Dictionary<string, AnalyticsValue> { ["setting"] = Snake(e.Which), ["value"] = e.Value },
			_ => new Dictionary<string, AnalyticsValue>(),
		};
}
