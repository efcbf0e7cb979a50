namespace Belvoto.Core.Logic;

/// <summary>
/// Decides whether text should be laid out right to left.
///
/// <para>Kept apart from the renderer so the Hebrew and Arabic script ranges and the majority rule
/// can be tested without drawing anything.</para>
/// </summary>
public static class TextDirection
{
    /// <summary>True when the text's right-to-left characters outnumber its other letters.</summary>
    public static bool IsRightToLeft(string text)
    {
        var rightToLeft = 0;
        var other = 0;
        foreach (var c in text)
        {
            // These ranges cover the Hebrew-to-Arabic blocks and their presentation forms; the
            // last one runs up to U+FEFF, which also includes the byte-order mark.
            var isRightToLeft = c is >= '\u0590' and <= '\u08FF'
                                  or >= '\uFB1D' and <= '\uFDFF'
                                  or >= '\uFE70' and <= '\uFEFF';
            if (isRightToLeft)
                rightToLeft++;
            else if (char.IsLetter(c))
                other++;
        }

        // Digits and punctuation count on neither side, and a tie, including empty text, gives
        // left to right.
        return rightToLeft > other;
    }
}
