namespace Belvoto.Core.Models;

/// <summary>
/// A read-only definition of OCR text line.
/// </summary>
/// <param name="Text"> String. Usually one sentence, but actually it doesn't need to be a complete sentence. </param>
/// <param name="Box"> Bounding box. </param>
/// <param name="Confidence"> Confidence that <paramref name="Text"/> is correct. </param>
public sealed record TextLine(
    string Text,
    ImageBox Box,
    float Confidence,
    ImageBox? Ink = null
);
