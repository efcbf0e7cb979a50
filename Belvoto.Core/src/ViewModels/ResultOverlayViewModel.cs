using Belvoto.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Belvoto.Core.ViewModels;

/// <summary>The result screen: a freeze-frame screenshot with translated text drawn over
/// the original text plates.</summary>
public sealed partial class ResultOverlayViewModel : ObservableObject {
	/// <summary>Each translated plate extends this many DIPs beyond the original plate on
	/// every side, so CJK letterforms with overshoots and descenders don't get clipped at
	/// the plate edge.</summary>
	public const double BackgroundPadding = 2;

	/// <summary>Plate corner radius, DIPs.</summary>
	public const double CornerRadius = 3;

	/// <summary>One block per (source plate, background color, foreground color)
	/// triple, without text. Blocks holds these until <see cref="ShowTranslations"/> replaces them.</summary>
	private readonly IReadOnlyList<Block> _placeholders;

	public ResultOverlayViewModel(IReadOnlyList<(DipRect Rect, RgbColor Background, RgbColor Foreground)> placeholders) {
		// Each Id is the plate's index in the input list. A null Text marks the block as
		// untranslated.
		_placeholders = placeholders
			.Select((p, i) => new Block(i, p.Rect, p.Background, p.Foreground, null, 0, TextAlignmentHint.Leading))
			.ToList();
		// The same list instance is kept, so ShowPlaceholders can restore it without rebuilding.
		Blocks = _placeholders;
	}

	/// <summary>
	/// Assigning Blocks also raises a change for IsTranslating, since that property is computed
	/// from Blocks and has no setter of its own.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsTranslating))]
	public partial IReadOnlyList<Block> Blocks { get; private set; }

	/// <summary>
	/// True while any block has no text, which holds for every placeholder. An empty block list
	/// reports false, so an overlay with no plates never shows as translating.
	/// </summary>
	public bool IsTranslating => Blocks.Any(b => b.Text == null);

	/// <summary>Whether the user is holding to peek at the original text. Toggled by the
	/// overlay itself on press/release; not part of the translator's output.</summary>
	[ObservableProperty]
	public partial bool IsPeeking { get; private set; }

	/// <summary>Sets the peek state directly.</summary>
	public void SetPeeking(bool peeking) => IsPeeking = peeking;

	/// <summary>Go back to the placeholder blocks and end any peek.</summary>
	public void ShowPlaceholders() {
		// Clears the peek before swapping the blocks back.
		IsPeeking = false;
		Blocks = _placeholders;
	}

	/// <summary>Fill in the translated blocks; null entries are skipped.</summary>
	public void ShowTranslations(IReadOnlyList<StyledBlock?> styled) => Blocks = styled
		.Select((s, i) => s is null ? null : new Block(i, s.Rect, s.Background, s.Foreground, s.Text, s.FontSize, s.Alignment, s.IsTruncated, s.IsRightToLeft))
		.OfType<Block>()
		.ToList();

	/// <summary>
	/// A null Text means the block is a placeholder.
	/// </summary>
	public sealed record Block(int Id, DipRect Rect, RgbColor Background, RgbColor Foreground, string? Text, double FontSize, TextAlignmentHint Alignment, bool IsTruncated = false, bool IsRightToLeft = false);
}
