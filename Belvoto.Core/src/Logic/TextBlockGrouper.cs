using Belvoto.Core.Models;

namespace Belvoto.Core.Logic;

/// <summary>
/// Joins OCR lines that sit close together vertically into a single paragraph, each block remembering
/// the lines it came from so translated text can go back over the image afterwards.
///
/// <para>Image pixels throughout.</para>
/// </summary>
public static class TextBlockGrouper
{
    /// <summary>
    /// The largest gap between consecutive lines, in multiples of their height, that still counts as one
    /// paragraph rather than separate ones.
    /// </summary>
    public const double MaxGapFactor = 0.7;

    /// <summary>
    /// The most two lines' heights may differ, relatively, to still belong together.
    /// </summary>
    public const double MaxHeightDifference = 0.35;

    /// <summary>
    /// At least this share of the narrower line must sit under the wider one for the two to count as
    /// overlapping horizontally.
    /// </summary>
    public const double MinOverlapFraction = 0.5;

    /// <summary>Drops junk such as a stray ":" without losing genuine text.</summary>
    public const float MinimumConfidence = 0.3f;

    /// <summary>
    /// The largest horizontal gap between two pieces of the same row, in multiples of the taller one's
    /// height, that still joins them into one line.
    /// </summary>
    public const double MaxRowFragmentGapFactor = 0.8;

    /// <summary>
    /// The fewest characters a line may contain before its width is trusted as a character-size
    /// estimate. A short token is mostly side bearing rather than glyph width.
    /// </summary>
    public const int MinimumCharactersForWidth = 8;

    /// <summary>
    /// How far, relatively, two character widths may differ before the lines are no longer taken to be
    /// the same size of text.
    /// </summary>
    public const double MaxCharacterWidthDifference = 0.25;

    /// <summary>
    /// Only the final character is checked against this set, after a letter (see EndsWithHyphen),
    /// so a dash standing alone does not get dropped.
    /// </summary>
    private static readonly HashSet<char> Hyphens = ['-', '‐', '\u00AD'];

    /// <summary>Leading characters that read as a point or sub-point in a list.</summary>
    private static readonly HashSet<char> BulletMarkers = ['•', '◦', '▪', '‣', '·', '-', '*'];

    /// <summary>Lines worth translating: enough confidence, and something other than blank text.</summary>
    public static IReadOnlyList<TextLine> UsableLines(IEnumerable<TextLine> lines,
                                                      float minimumConfidence = MinimumConfidence) =>
        lines.Where(line => line.Confidence >= minimumConfidence && !string.IsNullOrWhiteSpace(line.Text)).ToList();

    /// <summary>
    /// Joins OCR lines into the blocks a paragraph should belong to, in vertical order. Pieces of the
    /// same row are joined first. A line that <see cref="CanMerge(IReadOnlyList{TextLine},TextLine)"/>
    /// accepts joins the closest such block above it; a line opening a list entry, or one no block
    /// accepts, starts a new block. Each block's text joins its lines' text as <see cref="JoinedText"/> does.
    /// </summary>
    public static IReadOnlyList<TextBlock> Group(IEnumerable<TextLine> lines)
    {
        // Row pieces are joined before sorting, so a row split by OCR gets sorted by its left-most
        // piece's top.
        var ordered = JoinRowFragments(lines).OrderBy(l => l.Box.MinY).ThenBy(l => l.Box.MinX).ToList();
        var groups = new List<List<TextLine>>();
        foreach (var line in ordered)
        {
            // A line opening a list entry always starts a block of its own.
            if (!StartsWithListMarker(line.Text) && BestGroup(line, groups) is { } index)
                groups[index].Add(line);
            else
                groups.Add([line]);
        }

        // Lines stay in top-to-bottom order in each group, which is the order JoinedText needs for
        // stitching hyphens.
        return groups.Select(group => new TextBlock(group, JoinedText(group))).ToList();
    }

    /// <summary>
    /// True when one line sits directly under another closely enough to read as the same paragraph.
    /// </summary>
    public static bool CanMerge(TextLine upper, TextLine lower) =>
        CanMerge(new[] { upper }, lower);

    /// <summary>
    /// True when lower continues the block as the same paragraph: it sits below the block's last line
    /// within MaxGapFactor times the smaller of the block's median height and its own height, prints
    /// at a similar size, and overlaps or lines up with the last line horizontally.
    /// </summary>
    public static bool CanMerge(IReadOnlyList<TextLine> block, TextLine lower)
    {
        if (block.Count == 0)
            return false;

        // Gap, overlap and alignment are measured against the block's last line only, while size
        // is measured against the whole block's median.
        var upper = block[^1].Box;
        var below = lower.Box;
        var tallest = Math.Max(upper.Height, below.Height);
        // An empty box has no height to measure gaps against.
        if (tallest <= 0 || Math.Min(upper.Height, below.Height) <= 0)
            return false;
        // The lower line must start past the upper line's vertical middle.
        if (below.MinY < upper.MidY)
            return false;
        // Measured from the bottom of the block's last line.
        var verticalGap = below.MinY - upper.MaxY;
        var medianHeight = MedianHeight(block);
        // Using the smaller height keeps a large heading from stretching the allowed gap for small
        // body text below it, and the other way round.
        var referenceHeight = Math.Min(medianHeight, below.Height);
        // For example, a median of 20 and a lower line of 18 allow a gap just under 0.7 × 18 =
        // 12.6.
        if (verticalGap >= MaxGapFactor * referenceHeight)
            return false;

        // A list entry does not take a line that starts well left of the entry's own marker.
        if (StartsWithListMarker(block[0].Text) && below.MinX < block[0].Box.MinX - 0.5 * tallest)
            return false;

        // Lines only belong together when they print at a similar size: compared against the block's
        // median height, or failing that, by their character widths.
        var heightsMatch = Math.Abs(medianHeight - below.Height) / Math.Max(medianHeight, below.Height) <=
                           MaxHeightDifference || CharacterWidthsMatch(block, lower) == true;
        if (!heightsMatch)
            return false;

        var horizontalOverlap = Math.Min(upper.MaxX, below.MaxX) - Math.Max(upper.MinX, below.MinX);
        var narrower = Math.Min(upper.Width, below.Width);
        var overlaps = narrower > 0 && horizontalOverlap > MinOverlapFraction * narrower;
        // Left edges within one line-height count as aligned, so a short last line of a paragraph
        // still joins even with little overlap.
        var aligned = Math.Abs(upper.MinX - below.MinX) <= tallest;
        return overlaps || aligned;
    }

    /// <summary>A line's average character width, or null when the line is too short or empty to tell.</summary>
    public static double? CharacterWidth(TextLine line)
    {
        // Counting text elements instead of chars means a combined glyph or surrogate pair counts
        // as one character.
        var count = TextElements.Count(line.Text);
        return count < MinimumCharactersForWidth || line.Box.Width <= 0
            ? null : line.Box.Width / count;
    }

    /// <summary>
    /// True when lower's character width is within MaxCharacterWidthDifference of the median of the
    /// block's measurable lines; null when either side cannot be measured.
    /// </summary>
    public static bool? CharacterWidthsMatch(IReadOnlyList<TextLine> block, TextLine lower)
    {
        if (CharacterWidth(lower) is not { } lowerWidth)
            return null;
        var others = block.Select(CharacterWidth).OfType<double>().Order().ToList();
        if (others.Count == 0)
            return null;
        // For an even count this takes the upper middle value instead of averaging the two middle
        // values.
        var blockWidth = others[others.Count / 2];
        return Math.Abs(blockWidth - lowerWidth) <= MaxCharacterWidthDifference * Math.Max(blockWidth, lowerWidth);
    }

    /// <summary>
    /// Joins pieces of the same row that OCR returned as separate lines into one line, left to right,
    /// their text separated by a space, their boxes and ink combined and the lower confidence kept.
    /// </summary>
    public static IReadOnlyList<TextLine> JoinRowFragments(IEnumerable<TextLine> lines)
    {
        var result = new List<TextLine>();
        // Lines are taken left to right, so each piece can only join something already found
        // further left.
        foreach (var line in lines.OrderBy(l => l.Box.MinX))
        {
            // The first matching row wins. A joined line's box grows, so later pieces are tested
            // against the whole combined row.
            var index = result.FindIndex(j => IsRowContinuation(j, line));
            if (index >= 0)
            {
                var existing = result[index];
                result[index] = new TextLine(existing.Text + " " + line.Text,
                    existing.Box.Union(line.Box), Math.Min(existing.Confidence, line.Confidence),
                    existing.Ink is { } existingInk && line.Ink is { } lineInk ? existingInk.Union(lineInk) : null);
                continue;
            }
            result.Add(line);
        }
        return result;
    }

    /// <summary>
    /// True when right reads as the next piece of the row left belongs to: the two share most of the
    /// shorter one's height vertically, are of similar height, and right starts just after left ends.
    /// </summary>
    public static bool IsRowContinuation(TextLine left, TextLine right)
    {
        var a = left.Box;
        var b = right.Box;
        var tallest = Math.Max(a.Height, b.Height);
        var shortest = Math.Min(a.Height, b.Height);
        if (shortest <= 0)
            return false;

        // Vertical overlap, measured against the shorter of the two heights.
        if (Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY) < 0.5 * shortest)
            return false;
        // With MaxHeightDifference 0.35, a tallest of 20 allows the shorter piece down to 13.
        if (tallest - shortest > MaxHeightDifference * tallest)
            return false;
        var gap = b.MinX - a.MaxX;

        // A slight overlap, down to half the shorter line's height, still counts.
        return gap >= -0.5 * shortest && gap < MaxRowFragmentGapFactor * tallest;
    }

    /// <summary>
    /// Concatenates lines' text with single spaces, except where a line ends in a hyphen after a letter
    /// and the next starts in lowercase: there the hyphen stands in for a line break, so it is dropped
    /// and the word stitched back together.
    /// </summary>
    public static string JoinedText(IEnumerable<TextLine> lines)
    {
        var joined = "";
        foreach (var line in lines)
        {
            // Only spaces and tabs are trimmed, so other whitespace such as newlines inside OCR
            // text is kept.
            var text = line.Text.Trim(' ', '\t');
            if (joined.Length == 0)
                joined = text;
            else if (EndsWithHyphen(joined) && text.Length > 0 && char.IsLower(text[0]))
                joined = joined[..^1] + text;
            else
                joined += " " + text;
        }

        return joined;
    }

    /// <summary>The middle of lines' own heights - an average line's size, unskewed by its largest or smallest line.</summary>
    public static double MedianHeight(IReadOnlyList<TextLine> lines)
    {
        var heights = lines.Select(l => l.Box.Height).Order().ToList();
        if (heights.Count == 0)
            return 0;
        var mid = heights.Count / 2;
        // With an even number of heights the two middle ones are averaged, so [10, 12, 14, 20]
        // gives 13.
        return heights.Count % 2 == 0 ? (heights[mid - 1] + heights[mid]) / 2 : heights[mid];
    }

    /// <summary>
    /// The index of the group that can take line and whose last line ends closest above it, or null
    /// when no group can take it.
    /// </summary>
    private static int? BestGroup(TextLine line, List<List<TextLine>> groups)
    {
        int? best = null;
        var bestGap = double.MaxValue;
        for (var i = 0; i < groups.Count; i++)
        {
            if (!CanMerge(groups[i], line))
                continue;
            // A group whose last line ends below this line's top gives a negative gap, which wins
            // outright. On equal gaps the earlier group is kept.
            var gap = line.Box.MinY - groups[i][^1].Box.MaxY;
            if (best is null || gap < bestGap)
            {
                best = i;
                bestGap = gap;
            }
        }

        return best;
    }

    private static bool EndsWithHyphen(string text) =>
        text.Length > 0 && Hyphens.Contains(text[^1]) && text.Length >= 2 && char.IsLetter(text[^2]);

    /// <summary>
    /// True when text reads as the opening of a list entry: a bullet character followed by whitespace,
    /// or one to three digits, or a single letter, followed by ')' and then whitespace.
    /// </summary>
    public static bool StartsWithListMarker(string text)
    {
        var line = text.Trim(' ', '\t');
        if (line.Length == 0)
            return false;

        // A bullet character needs whitespace straight after it, so "-5" or "*note" is not treated
        // as a list entry.
        if (BulletMarkers.Contains(line[0]))
            return line.Length > 1 && char.IsWhiteSpace(line[1]);

        // Only the first five characters are examined; that covers three digits, ')' and a space.
        var prefix = line.Length > 5 ? line[..5] : line;
        var digitCount = 0;
        var i = 0;
        // char.IsNumber also accepts digits from other scripts and numeric symbols, not just 0-9.
        while (i < prefix.Length && char.IsNumber(prefix[i]))
        {
            digitCount++;
            i++;
        }

        // Letter-prefixed enumeration (e.g. "a)") also counts as a list entry.
        if (digitCount == 0 && i < prefix.Length && char.IsLetter(prefix[i]))
        {
            digitCount = 1;
            i++;
            // Only one letter may come before ')'; "ab)" is rejected here.
            if (i >= prefix.Length || prefix[i] != ')')
                return false;
        }

        if (digitCount == 0 || digitCount > 3 || i >= prefix.Length || prefix[i] != ')')
            return false;

        var after = i + 1 < prefix.Length ? prefix[i + 1] : (char?)null;
        // Text ending right at ')' with nothing after it is not a list entry.
        return after is not null && char.IsWhiteSpace((char)after);
    }
}
