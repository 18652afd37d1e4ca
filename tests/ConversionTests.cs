/*
 * Runs tiny hand-built frames through the module's converters and checks every output element. The
 * cases are NV12, I420 and YUY2 into 32-bit pixels, a 32-bit line copy, RGB24 and RGB32 into YUY2,
 * and NV12 into YUY2.
 */
using Xunit;

public class ConversionTests
{
  /// <summary>
  /// Y 235 with neutral chroma decodes with green 0xFE, not 0xFF.
  /// </summary>
  const uint White = 0xFFFEFFu;
  const uint Red = 0xFF0000u;

  [Fact]
  public unsafe void Nv12ToRgb32()
  {
    // Luma is 4×2, then one U,V row serves both lines: pixels 2–3 take U 90 and V 240, which turns
    // Y 81 into Red.
    byte[] frame = { 16, 235, 81, 81, 235, 16, 81, 81, 128, 128, 90, 240 };
    uint[] rgb = new uint[8];
    fixed (byte* src = frame)
    fixed (uint* dest = rgb)
    {
      Module1.TransformImage_MyNV12((byte*)dest, 16, src, 4, 4u, 2u, false);
    }
    Assert.Equal(new uint[] { 0u, White, Red, Red, White, 0u, Red, Red }, rgb);
  }

  static unsafe uint[] I420ToRgb32(bool flip)
  {
    // Luma is 8×2, then come 4-byte U and V planes, and only chroma pair 1 (pixels 2–3) is
    // colored.
    byte[] frame = { 16, 235, 81, 81, 16, 16, 16, 16, 235, 16, 81, 81, 235, 235, 235, 235, 128, 90, 128, 128, 128, 240, 128, 128 };
    uint[] rgb = new uint[16];
    fixed (byte* src = frame)
    fixed (uint* dest = rgb)
    {
      Module1.TransformImage_MyI420((byte*)dest, 32, src, 8, 8u, 2u, flip);
    }
    return rgb;
  }

  [Fact]
  public void I420ToRgb32Plain()
  {
    Assert.Equal(new uint[] { 0u, White, Red, Red, 0u, 0u, 0u, 0u, White, 0u, Red, Red, White, White, White, White }, I420ToRgb32(false));
  }

  [Fact]
  public void I420ToRgb32FlipMirrorsEachLine()
  {
    uint[] plain = I420ToRgb32(false);
    uint[] flipped = I420ToRgb32(true);
    for (int x = 0; x < 16; x++)
    {
      // Flip mirrors each 8-pixel line in place: x 2 matches plain[5], and x 9 matches plain[14].
      Assert.Equal(plain[(x & ~7) + 7 - (x & 7)], flipped[x]);
    }
  }

  [Fact]
  public unsafe void Yuy2ToRgb32()
  {
    byte[] frame = { 16, 128, 235, 128, 81, 90, 81, 240 };
    uint[] rgb = new uint[4];
    fixed (byte* src = frame)
    fixed (uint* dest = rgb)
    {
      Module1.TransformImage_MyYUY2((byte*)dest, 16, src, 8, 4u, 1u, false);
    }
    Assert.Equal(new uint[] { 0u, White, Red, Red }, rgb);
  }

  [Fact]
  public unsafe void Rgb32CopiesEachLine()
  {
    uint[] frame = { 1u, 2u, 3u, 4u };
    uint[] copy = new uint[6];
    fixed (uint* src = frame)
    fixed (uint* dest = copy)
    {
      // A destination stride of 12 holds three pixels, so the third pixel of each line stays 0.
      Module1.TransformImage_RGB32((byte*)dest, 12, (byte*)src, 8, 2u, 2u, false);
    }
    Assert.Equal(new uint[] { 1u, 2u, 0u, 3u, 4u, 0u }, copy);
  }

  [Fact]
  public unsafe void Rgb24ToYuy2()
  {
    // Bytes run B, G, R, and the red-and-white pair expects red's own chroma rather than an
    // average.
    byte[] frame = { 0, 0, 255, 255, 255, 255, 0, 0, 0, 255, 255, 255 };
    byte[] yuy2 = new byte[8];
    fixed (byte* src = frame)
    fixed (byte* dest = yuy2)
    {
      Module1.TransformImage_MyRGB24ToYUY2(dest, 8, src, 12, 4u, 1u, false);
    }
    Assert.Equal(new byte[] { 82, 90, 235, 240, 16, 128, 235, 128 }, yuy2);
  }

  [Fact]
  public unsafe void Rgb32ToYuy2()
  {
    uint[] frame = { Red, 0xFFFFFFu };
    byte[] yuy2 = new byte[4];
    fixed (uint* src = frame)
    fixed (byte* dest = yuy2)
    {
      Module1.TransformImage_MyRGB32ToYUY2(dest, 4, (byte*)src, 8, 2u, 1u, false);
    }
    Assert.Equal(new byte[] { 82, 90, 235, 240 }, yuy2);
  }

  [Fact]
  public unsafe void Nv12ToYuy2()
  {
    byte[] frame = { 10, 20, 30, 40, 50, 60, 70, 80, 1, 2, 3, 4 };
    byte[] yuy2 = new byte[16];
    fixed (byte* src = frame)
    fixed (byte* dest = yuy2)
    {
      // The single U,V row is copied unscaled into both YUY2 lines.
      Module1.TransformImage_NV12_YUY2(dest, 8, 4u, 2u, src, 4, 4u, 2u);
    }
    Assert.Equal(new byte[] { 10, 1, 20, 2, 30, 3, 40, 4, 50, 1, 60, 2, 70, 3, 80, 4 }, yuy2);
  }
}
