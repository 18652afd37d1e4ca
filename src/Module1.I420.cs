/*
 * Converts a planar I420 frame (a full luma plane followed by quarter-size U and V planes) into
 * 32-bit RGB pixels, optionally mirrored left to right. TransformImage_MyI420 walks the source two
 * rows at a time and eight pixels per step, loading four-byte words of Y, U and V. For each U/V
 * pair, I420StoreChromaBlock writes the 2×2 block of pixels that share it. It does this through
 * I420Luma and I420ToRgb32, which add fixed-point terms scaled by 256 and let I420ClampChannel
 * bring them back to bytes.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{
    internal static unsafe void TransformImage_MyI420(byte* pDst, int dstStride, byte* pSrc, int srcStride, uint dwWidthInPixels, uint dwHeightInPixels, [MarshalAs(UnmanagedType.U1)] bool flip)
    {
        int ySize = srcStride * (int)dwHeightInPixels;
        int uvPitch = srcStride >> 1;
        byte* pYPels = pSrc;
        byte* pUPels = pSrc + ySize;
        // The V plane starts after the U plane, which holds height/2 rows of uvPitch bytes; with
        // stride 640 and height 480, Y takes 307200 bytes and U 76800, so V starts at offset
        // 384000.
        byte* pVPels = pSrc + ySize + (int)(dwHeightInPixels >> 1) * uvPitch;
        byte* pDstLine = pDst;

        // Only the row sizes computed below see the positive value; the plane pointers above were
        // already set from the original stride.
        if (flip && srcStride < 0)
        {
            srcStride = -srcStride;
        }

        // Row sizes are rounded down to multiples of four bytes for the word reads; stride 642
        // gives yRowBytes 640, yPairBytes 1284 for two rows and uvRowBytes 320 for one chroma row.
        int yRowBytes = (srcStride >> 2) * 4;
        int yPairBytes = (srcStride >> 1) * 4;
        int uvRowBytes = (srcStride >> 3) * 4;
        int dstRowBytes = (dstStride >> 2) * 4;
        int dstPairBytes = (dstStride >> 1) * 4;

        for (uint yHeight = 0; yHeight < dwHeightInPixels; yHeight += 2)
        {
            uint* pDstLine0 = (uint*)pDstLine;
            uint* pDstLine1 = (uint*)(pDstLine + dstRowBytes);

            if (flip)
            {
                // Mirrored reading starts at the last word of each row, measured by yRowBytes
                // rather than the width, and walks backward, taking the high word before the low
                // one.
                byte* pY0 = pYPels + yRowBytes - 4;
                byte* pY1 = pYPels + 2 * yRowBytes - 4;
                byte* pU = pUPels + uvRowBytes - 4;
                byte* pV = pVPels + uvRowBytes - 4;

                for (uint yWidth = 0; yWidth < dwWidthInPixels; yWidth += 8)
                {
                    uint y0High = *(uint*)pY0;
                    pY0 -= 4;
                    uint y0Low = *(uint*)pY0;
                    pY0 -= 4;
                    uint y1High = *(uint*)pY1;
                    pY1 -= 4;
                    uint y1Low = *(uint*)pY1;
                    pY1 -= 4;
                    uint uWord = *(uint*)pU;
                    pU -= 4;
                    uint vWord = *(uint*)pV;
                    pV -= 4;

                    // Running the index from 3 down to 0 with mirrored set writes the last chroma
                    // sample's pixels first, so the eight pixels come out reversed.
                    for (int index = 3; index >= 0; index--)
                    {
                        I420StoreChromaBlock(uWord, vWord, index,
                            index < 2 ? y0Low : y0High,
                            index < 2 ? y1Low : y1High,
                            true, pDstLine0, pDstLine1);
                        pDstLine0 += 2;
                        pDstLine1 += 2;
                    }
                }
            }
            else
            {
                byte* pY0 = pYPels;
                byte* pY1 = pYPels + yRowBytes;
                byte* pU = pUPels;
                byte* pV = pVPels;

                for (uint yWidth = 0; yWidth < dwWidthInPixels; yWidth += 8)
                {
                    uint y0Low = *(uint*)pY0;
                    pY0 += 4;
                    uint y0High = *(uint*)pY0;
                    pY0 += 4;
                    uint y1Low = *(uint*)pY1;
                    pY1 += 4;
                    uint y1High = *(uint*)pY1;
                    pY1 += 4;
                    uint uWord = *(uint*)pU;
                    pU += 4;
                    uint vWord = *(uint*)pV;
                    pV += 4;

                    for (int index = 0; index < 4; index++)
                    {
                        I420StoreChromaBlock(uWord, vWord, index,
                            index < 2 ? y0Low : y0High,
                            index < 2 ? y1Low : y1High,
                            false, pDstLine0, pDstLine1);
                        pDstLine0 += 2;
                        pDstLine1 += 2;
                    }
                }
            }

            // One pass consumes two luma rows, one chroma row and two destination rows.
            pDstLine += dstPairBytes;
            pYPels += yPairBytes;
            pUPels += uvRowBytes;
            pVPels += uvRowBytes;
        }
    }

    // Writes the two pixels of each of the two lines that share one U/V sample.
    private static unsafe void I420StoreChromaBlock(uint uWord, uint vWord, int index, uint y0Word, uint y1Word, bool mirrored, uint* pDstLine0, uint* pDstLine1)
    {
        int u = (int)(uWord >> (8 * index)) & 255;
        int v = (int)(vWord >> (8 * index)) & 255;
        int blue = u * 516 - 70688;
        int green = (v - 166) * 208 + u * 100;
        int red = v * 409 - 56992;

        // Chroma sample index covers luma bytes 2*index and 2*index+1 of the eight; indices 0 and
        // 1 use the low word, and (index & 1) selects bytes 0–1 or 2–3 in it. Mirrored swaps the
        // two shifts so the right pixel is written first.
        int lumaShift = (index & 1) * 16;
        int firstShift = mirrored ? lumaShift + 8 : lumaShift;
        int secondShift = mirrored ? lumaShift : lumaShift + 8;

        pDstLine0[0] = I420ToRgb32(I420Luma(y0Word, firstShift), blue, green, red);
        pDstLine0[1] = I420ToRgb32(I420Luma(y0Word, secondShift), blue, green, red);
        pDstLine1[0] = I420ToRgb32(I420Luma(y1Word, firstShift), blue, green, red);
        pDstLine1[1] = I420ToRgb32(I420Luma(y1Word, secondShift), blue, green, red);
    }

    private static int I420Luma(uint word, int shift)
    {
        // Luma is scaled by 298 into the same 256-based units as the chroma terms.
        return (int)((word >> shift) & 255) * 298;
    }

    private static uint I420ToRgb32(int luma, int blue, int green, int red)
    {
        int b = I420ClampChannel(blue + luma);
        int g = I420ClampChannel(luma - green);
        int r = I420ClampChannel(red + luma);
        // Red lands in bits 16–23, green in 8–15 and blue in 0–7; the top byte stays zero.
        return (uint)((r << 16) | (g << 8) | b);
    }

    private static int I420ClampChannel(int value)
    {
        // Inputs are scaled by 256: below 0 gives 0, above 65535 gives 255, otherwise for example
        // 30000 >> 8 gives 117.
        if (value < 0)
        {
            return 0;
        }
        if (value > 65535)
        {
            return 255;
        }
        return value >> 8;
    }
}
