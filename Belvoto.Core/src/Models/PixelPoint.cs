namespace Belvoto.Core.Models;

/// <summary>Integer position in physical (device) pixels of the virtual desktop.</summary>
public readonly record struct PixelPoint(int X, int Y);
