namespace Belvoto.Core.Models;

/// <summary>
/// Image in a frozen-in-time form, for bitmaps that weren't obtained from `RenderTargetBitmap`.
/// <para>
/// This class is immutable, and is suitable for use on any thread.
/// </para>
/// <para>
/// To create an instance, use the <see cref="StillImage(int, int, byte[])"/> constructor.
/// </para>
/// <para>
/// <b>Thread safe</b>.
/// </para>
/// </summary>
/// <remarks>
/// Bitmaps are thread-safe. However, they are bound to a UI context. This class is a general-purpose
/// image that can be generated off a UI thread, serialized, or transferred without `TaskScheduler`.
/// </remarks>
public sealed class StillImage {

    private const int BytesPerPixel = 4;

    /// <summary> Width of the image in pixels. </summary>
    public int Width { get; }

    /// <summary> Height of the image in pixels. </summary>
    public int Height { get; }

    /// <summary> Stride of the image (number of bytes on one image row).<br/>
    /// Note: this is one row's length; a row starts in <see cref="Pixels"/> at its number times this. </summary>
    public int Stride => Width * BytesPerPixel;

    /// <summary> Raw pixel data. </summary>
    public byte[] Pixels { get; }

    /// <summary> Size of the image in bytes. </summary>
    public long ByteCount => (long) Width * Height * BytesPerPixel;

    /// <summary>
    /// Initializes a new <see cref="StillImage"/> from its raw parameters.
    /// </summary>
    /// <param name="width"> Width of the image in pixels. </param>
    /// <param name="height"> Height of the image in pixels. </param>
    /// <param name="bgrx"> Raw pixel data. </param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when <paramref name="width"/> or <paramref name="height"/> are negative or zero.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="bgrx"/> is too small to hold the specified image.
    /// </exception>
    public StillImage(int width, int height, byte[] bgrx) {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // This is only a lower bound. Longer buffers are accepted, and Pixels keeps the caller's
        // array as given. Rows are still read from the start with a stride of Width * 4 bytes.
        if (bgrx.Length < width * height * BytesPerPixel) {
            throw new ArgumentException("Buffer too small for the size", nameof(bgrx));
        }
        Width = width;
        Height = height;
        Pixels = bgrx;
    }

    /// <summary> Gets the color of the pixel at the specified index. </summary>
    /// <param name="x"> Horizontal index of the pixel. </param>
    /// <param name="y"> Vertical index of the pixel. </param>
    /// <returns> The color of the specified pixel. Alpha is not currently supported. </returns>
    /// <exception cref="IndexOutOfRangeException">
    /// Thrown when <paramref name="x"/> is negative or greater than <see cref="Width"/>, or
    /// <paramref name="y"/> is negative or greater than <see cref="Height"/>.
    /// </exception>
    public (byte B, byte G, byte R) At(int x, int y) {
        int offset = (y * Width + x) * BytesPerPixel;
        return (Pixels[offset + 0], Pixels[offset + 1], Pixels[offset + 2]);
    }

    /// <summary> Crops this image to the specified rectangle. If the rectangle extends beyond the image boundaries,
    /// it will be origin-clamped. </summary>
    /// <param name="rect"> The rectangle to crop. </param>
    /// <returns> A new <see cref="StillImage"/> containing the cropped region. </returns>
    public StillImage? Crop(PixelRect rect) {
        // Intersecting with the full image bounds keeps every copied row inside Pixels. A rect
        // lying wholly outside gives an empty intersection and a null result instead of an
        // exception.
        PixelRect actualRect = rect.Intersect(new PixelRect(0, 0, Width, Height));
        if (actualRect.IsEmpty) return null;

        var croppedPixels = new byte[actualRect.Width * actualRect.Height * BytesPerPixel];
        for (int row = 0; row < actualRect.Height; row++) {
            // Rows are copied one at a time because the source stride is the full image width,
            // while the cropped rows are packed at actualRect.Width * 4 bytes. E.g. cropping X=10,
            // Width=5 from a 100-wide image copies 20 bytes starting at offset (row * 100 + 10) *
            // 4.
            Buffer.BlockCopy(
                Pixels, ((actualRect.Y + row) * Width + actualRect.X) * BytesPerPixel,
                croppedPixels, row * actualRect.Width * BytesPerPixel,
                actualRect.Width * BytesPerPixel);
        }

        return new StillImage(
            actualRect.Width,
            actualRect.Height,
            croppedPixels);
    }

    /// <summary> Upscales this image to the specified dimensions using bicubic interpolation.
    /// Image quality is not wonderful. </summary>
    /// <param name="width"> Target width in pixels. </param>
    /// <param name="height"> Target height in pixels. </param>
    /// <returns> A new <see cref="StillImage"/> at the specified dimensions. </returns>
    public StillImage Upscale(int width, int height) {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        (int[] hIdx, float[] hW) = CubicWeights(Width, width);
        (int[] vIdx, float[] vW) = CubicWeights(Height, height);

        // Horizontal pass, keeping float precision
        var temp = new float[Height * width * 3];
        // The horizontal pass resamples only columns, into a Height x width float buffer, and the
        // vertical pass then reads that buffer. Two 1-D passes cost 8 taps per output pixel
        // instead of 16, and keeping floats avoids rounding twice.
        for (int y = 0; y < Height; y++)
            for (int dx = 0; dx < width; dx++) {
                float b = 0, g = 0, r = 0;
                for (int k = 0; k < 4; k++) {
                    // Taps past the left or right edge are clamped to the border column, so edge
                    // pixels repeat instead of being read from outside the row.
                    int sx = Math.Clamp(hIdx[dx] + k, 0, Width - 1);
                    float w = hW[dx * 4 + k];

                    int pixOffset = (y * Width + sx) * BytesPerPixel;
                    b += w * Pixels[pixOffset + 0];
                    g += w * Pixels[pixOffset + 1];
                    r += w * Pixels[pixOffset + 2];
                }
                int tmpOff = (y * width + dx) * 3;
                temp[tmpOff + 0] = b;
                temp[tmpOff + 1] = g;
                temp[tmpOff + 2] = r;
            }

        // Vertical pass + quantize to byte
        var output = new byte[width * height * BytesPerPixel];
        for (int dy = 0; dy < height; dy++)
            for (int dx = 0; dx < width; dx++) {
                float b = 0, g = 0, r = 0;
                for (int k = 0; k < 4; k++) {
                    // Taps past the top or bottom edge are clamped to the border row of the
                    // intermediate buffer.
                    int sy = Math.Clamp(vIdx[dy] + k, 0, Height - 1);
                    float w = vW[dy * 4 + k];
                    int tmpOff = (sy * width + dx) * 3;
                    b += w * temp[tmpOff + 0];
                    g += w * temp[tmpOff + 1];
                    r += w * temp[tmpOff + 2];
                }

                int outOff = (dy * width + dx) * BytesPerPixel;
                output[outOff + 0] = ToByte(b);
                output[outOff + 1] = ToByte(g);
                output[outOff + 2] = ToByte(r);
                // Alpha is always written as opaque, and the source alpha byte is never read.
                output[outOff + 3] = 255;
            }

        return new StillImage(width, height, output);
    }

    /// <summary>
    /// Cubic weights can be negative, so sums may overshoot or undershoot 0..255. Rounding and then
    /// clamping keeps the result a valid byte.
    /// </summary>
    private static byte ToByte(float value) => (byte) Math.Clamp((int) MathF.Round(value), 0, 255);

    private static (int[] indices, float[] weights) CubicWeights(int source, int target) {
        static double Cubic(double x) {
            x = Math.Abs(x);
            if (x <= 1) return (1.5 * x * x * x) - (2.5 * x * x) + 1;
            if (x < 2) return (-0.5 * x * x * x) + (2.5 * x * x) - (4 * x) + 2;
            return 0;
        }

        var idx = new int[target];
        var w = new float[target * 4];

        // Output pixel centers are mapped back to source coordinates. E.g. source 100 and target
        // 200 give scale 0.5. For i=3, c=1.25, floor=1 and t=0.25, so the taps start at index 0.
        double scale = (double) source / target;
        for (int i = 0; i < target; i++) {
            double c = ((i + 0.5) * scale) - 0.5;
            int floor = (int) Math.Floor(c);
            double t = c - floor;

            // The four taps cover floor-1 through floor+2. These indices can fall outside the
            // source, and the callers clamp them.
            idx[i] = floor - 1;

            double w0 = Cubic(1 + t);
            double w1 = Cubic(t);
            double w2 = Cubic(1 - t);
            double w3 = Cubic(2 - t);

            // Dividing by the sum makes the four weights add up to 1, so flat regions keep their
            // value.
            double sum = w0 + w1 + w2 + w3;

            // Store in float for performance
            w[i * 4 + 0] = (float) (w0 / sum);
            w[i * 4 + 1] = (float) (w1 / sum);
            w[i * 4 + 2] = (float) (w2 / sum);
            w[i * 4 + 3] = (float) (w3 / sum);
        }

        return (idx, w);
    }

    /// <summary> Downscales this image to the specified dimensions using box sampling with uniform weighting. </summary>
    /// <param name="width"> Target width in pixels. </param>
    /// <param name="height"> Target height in pixels. </param>
    /// <returns> A new <see cref="StillImage"/> at the specified dimensions. </returns>
    public StillImage Downscale(int width, int height) {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        var filteredPixels = new byte[width * height * BytesPerPixel];

        for (int y = 0; y < height; y++) {
            // Each output row averages source rows from y * Height / height up to (y + 1) * Height
            // / height. The long arithmetic avoids int overflow on large products. E.g. Height=10
            // and height=3: y=1 covers rows 3 through 5.
            int srcYStart = (int) (((long) y * Height) / height);
            // Max guarantees at least one source row, and likewise one column below, so
            // sampleCount is never zero even when the target is larger than the source.
            int srcYEnd = Math.Max(srcYStart + 1,
                (int) (((long) (y + 1) * Height) / height));

            for (int x = 0; x < width; x++) {
                int srcXStart = (int) (((long) x * Width) / width);
                int srcXEnd = Math.Max(srcXStart + 1,
                    (int) (((long) (x + 1) * Width) / width));

                long sumB = 0, sumG = 0, sumR = 0, sampleCount = 0;
                for (int sy = srcYStart; sy < srcYEnd; sy++)
                    for (int sx = srcXStart; sx < srcXEnd; sx++) {
                        int pixOffset = (sy * Width + sx) * BytesPerPixel;
                        sumB += Pixels[pixOffset + 0];
                        sumG += Pixels[pixOffset + 1];
                        sumR += Pixels[pixOffset + 2];
                        sampleCount++;
                    }

                int outOffset = (y * width + x) * BytesPerPixel;
                // Integer division truncates the average toward zero instead of rounding it.
                filteredPixels[outOffset + 0] = (byte) (sumB / sampleCount);
                filteredPixels[outOffset + 1] = (byte) (sumG / sampleCount);
                filteredPixels[outOffset + 2] = (byte) (sumR / sampleCount);
                filteredPixels[outOffset + 3] = 255;
            }
        }

        return new StillImage(width, height, filteredPixels);
    }
}
