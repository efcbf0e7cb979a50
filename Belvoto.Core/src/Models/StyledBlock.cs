namespace Belvoto.Core.Models;

/// <summary> A text block after determining its look. Its <see cref="DipRect"/> equals
/// to the <see cref="TextBlock.InkBox"/> rect. </summary>
/// <param name="Rect"> Where to draw, without scaling to any display size. </param>
/// <param name="Text"> </param>
/// <param name="Background"> Will quantify to a bitmap on the UI. You don't need to handle DPI stuff. </param>
/// <param name="Foreground"> </param>
/// <param name="FontSize"> </param>
/// <param name="Alignment"> </param>
/// <param name="IsTruncated"> Text won't fit on the context, hence truncated. </param>
/// <param name="IsRightToLeft"> Layout should use RTL. Text may center or be left/right aligned. </param>
public sealed record StyledBlock(
    DipRect Rect,
    string Text,
    RgbColor Background,
    RgbColor Foreground,
    double FontSize,
    TextAlignmentHint Alignment,
    bool IsTruncated = false,
    bool IsRightToLeft = false
);
