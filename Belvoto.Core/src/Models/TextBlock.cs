namespace Belvoto.Core.Models;

/// <summary>
/// A read-only definition of OCR text block. On the current version, this is only
/// guaranteed to contain one <see cref="TextLine"/>.
/// </summary>
/// <param name="Lines"> <see cref="IReadOnlyList{T}"/> of <see cref="TextLine"/>. </param>
/// <param name="Text"> Detected text. If there are multiple lines, the text will be joined with a whitespace. </param>
public sealed record TextBlock(IReadOnlyList<TextLine> Lines, string Text) {

    /// <summary> Bounding box of all <see cref="TextLine"/>s in <see cref="Lines"/>. </summary>
    public ImageBox Box => Lines.Skip(1).Aggregate(Lines[0].Box, (acc, l) => acc.Union(l.Box));

    /// <summary> Bounding box of glyph Ink.</summary>
    public ImageBox InkBox => Lines.Skip(1).Aggregate(Lines[0].Ink ?? Lines[0].Box, (acc, l) => acc.Union(l.Ink ?? l.Box));

    /// <summary> Tests whether this <see cref="TextBlock"/> equals to the other block. </summary>
    /// <remarks>
    /// This won't compare <see cref="Box"/> or other parts of the object, except for the detected text
    /// and its lines. These properties are considered auto-derivable, hence are not reliable.
    /// </remarks>
    /// <param name="other"> Other text block. </param>
    /// <returns> <see langword="true"/> if the text objects are judged to be equal. </returns>
    public bool Equals(TextBlock? other) => other != null && Text == other.Text && Lines.SequenceEqual(other.Lines);

    /// <summary> Gets a hash code for this text block. </summary>
    /// <returns> Hash code for the given <see cref="TextBlock"/>.</returns>
    public override int GetHashCode() => HashCode.Combine(Text, Lines.Count);
}
