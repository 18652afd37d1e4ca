/*
 * Decodes an 8×2 YUY2 frame, 16 bytes a line, into 32-bit pixels with a 32-byte stride, then
 * encodes those pixels back to YUY2 and prints both, so the round trip can be compared.
 */
using System;

byte[] yuy2 =
{
  16, 128, 235, 128, 81, 90, 81, 240, 145, 54, 145, 34, 41, 240, 41, 110,
  41, 240, 41, 110, 145, 54, 145, 34, 81, 90, 81, 240, 16, 128, 235, 128,
};
uint[] rgb32 = new uint[16];
byte[] back = new byte[32];
unsafe
{
  fixed (byte* frame = yuy2, again = back)
  fixed (uint* pixels = rgb32)
  {
    Module1.TransformImage_MyYUY2((byte*)pixels, 32, frame, 16, 8u, 2u, false);
    Module1.TransformImage_MyRGB32ToYUY2(again, 16, (byte*)pixels, 32, 8u, 2u, false);
  }
}
Console.WriteLine("RGB32: " + string.Join(" ", Array.ConvertAll(rgb32, pixel => pixel.ToString("X6"))));
Console.WriteLine("YUY2:  " + string.Join(" ", back));
