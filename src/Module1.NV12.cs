/*
 * Converts an NV12 frame (a full-size luma plane followed by an interleaved U/V plane at half
 * resolution) into 32-bit pixels. Each output pixel holds red in bits 16–23, green in bits 8–15,
 * blue in bits 0–7 and zero in the top byte. The outer loop walks pairs of rows. The inner loop
 * reads four luma bytes from each of the two rows plus one U/V word, and writes a 2x4 block of
 * pixels. All colour math is integer fixed point with eight fractional bits.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// Each inner step consumes four columns and two rows, so width is expected to be a multiple of
    /// four and height a multiple of two. The source must hold height luma rows followed by
    /// height/2 chroma rows, all srcStride bytes apart.
    /// </summary>
    internal static unsafe void TransformImage_MyNV12(byte* pDst, int dstStride, byte* pSrc, int srcStride, uint dwWidthInPixels, uint dwHeightInPixels, [MarshalAs(UnmanagedType.U1)] bool flip)
    {
        byte* pSrcLuma = pSrc;
        // The chroma plane starts right after the last luma row.
        byte* pSrcChroma = pSrc + srcStride * (int)dwHeightInPixels;
        byte* pDstLine = pDst;
        // Line offsets round the stride down to a multiple of four bytes. The row-pair offsets are
        // twice the stride for even strides, e.g. stride 1280 gives 1280 and 2560.
        int srcLineOffset = (srcStride >> 2) * 4;
        int dstLineOffset = (dstStride >> 2) * 4;
        int srcRowPairOffset = (srcStride >> 1) * 4;
        int dstRowPairOffset = (dstStride >> 1) * 4;
        for (uint dwY = 0U; dwY < dwHeightInPixels; dwY += 2U)
        {
            uint* pSrc0 = (uint*)pSrcLuma;
            uint* pSrc1 = (uint*)(pSrcLuma + srcLineOffset);
            // One chroma row is shared by both luma rows of the pair.
            uint* pUV = (uint*)pSrcChroma;
            uint* pDst0 = (uint*)pDstLine;
            uint* pDst1 = (uint*)(pDstLine + dstLineOffset);
            for (uint dwX = 0U; dwX < dwWidthInPixels; dwX += 4U)
            {
                // On a little-endian machine the lowest byte of each 32-bit read is the leftmost
                // pixel.
                uint luma0 = *pSrc0++;
                uint luma1 = *pSrc1++;
                uint chroma = *pUV++;

                // Luma is only scaled by 298 here; its 16 offset is folded into the chroma
                // constants below.
                int y00 = (int)(luma0 & 255) * 298;
                int y01 = (int)((luma0 >> 8) & 255) * 298;
                int y02 = (int)((luma0 >> 16) & 255) * 298;
                int y03 = (int)((luma0 >> 24) & 255) * 298;
                int y10 = (int)(luma1 & 255) * 298;
                int y11 = (int)((luma1 >> 8) & 255) * 298;
                int y12 = (int)((luma1 >> 16) & 255) * 298;
                int y13 = (int)((luma1 >> 24) & 255) * 298;

                // One chroma word carries U and V for pixels 0–1, then U and V for pixels 2–3.
                int u0 = (int)(chroma & 255);
                int v0 = (int)((chroma >> 8) & 255);
                int u1 = (int)((chroma >> 16) & 255);
                int v1 = (int)((chroma >> 24) & 255);

                // The constant folds the 128 chroma centre, the 16*298 luma offset and +128
                // rounding: -128*516 - 4768 + 128 = -70688, and likewise -128*409 - 4768 + 128 =
                // -56992 for red.
                int blue0 = u0 * 516 - 70688;
                // Unlike blue and red, the green term is subtracted from the scaled luma below.
                int green0 = (v0 - 166) * 208 + u0 * 100;
                int red0 = v0 * 409 - 56992;
                int blue1 = u1 * 516 - 70688;
                int green1 = (v1 - 166) * 208 + u1 * 100;
                int red1 = v1 * 409 - 56992;

                int c;
                byte blue, green, red;

                c = blue0 + y00;
                // Sums are clamped before dropping the fraction. For Y=16 and U=128, c = 4768 -
                // 4640 = 128, giving 0; anything above 65535 saturates to 255.
                blue = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = y00 - green0;
                green = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = red0 + y00;
                red = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                *pDst0++ = (uint)((red << 8 | green) << 8 | blue);

                c = blue0 + y01;
                blue = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = y01 - green0;
                green = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = red0 + y01;
                red = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                *pDst0++ = (uint)((red << 8 | green) << 8 | blue);

                // Pixels 2 and 3 switch to the second chroma pair.
                c = blue1 + y02;
                blue = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = y02 - green1;
                green = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = red1 + y02;
                red = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                *pDst0++ = (uint)((red << 8 | green) << 8 | blue);

                c = blue1 + y03;
                blue = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = y03 - green1;
                green = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = red1 + y03;
                red = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                *pDst0++ = (uint)((red << 8 | green) << 8 | blue);

                // The second row reuses the same chroma values as the first.
                c = blue0 + y10;
                blue = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = y10 - green0;
                green = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = red0 + y10;
                red = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                *pDst1++ = (uint)((red << 8 | green) << 8 | blue);

                c = blue0 + y11;
                blue = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = y11 - green0;
                green = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = red0 + y11;
                red = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                *pDst1++ = (uint)((red << 8 | green) << 8 | blue);

                c = blue1 + y12;
                blue = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = y12 - green1;
                green = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = red1 + y12;
                red = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                *pDst1++ = (uint)((red << 8 | green) << 8 | blue);

                c = blue1 + y13;
                blue = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = y13 - green1;
                green = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                c = red1 + y13;
                red = (byte)(c < 0 ? 0 : (c > 65535 ? 255 : c >> 8));
                *pDst1++ = (uint)((red << 8 | green) << 8 | blue);
            }
            // Luma and destination advance two lines per pass, chroma only one.
            pDstLine += dstRowPairOffset;
            pSrcLuma += srcRowPairOffset;
            pSrcChroma += srcLineOffset;
        }
    }
}
