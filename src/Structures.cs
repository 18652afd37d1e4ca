/*
 * Declares native-layout records: a capture-device record, and two opaque blocks of which only the
 * size is fixed.
 */
using System.Runtime.InteropServices;

internal unsafe struct captureDevices
{
  internal int framecount;
  internal int Isca;
  internal int rtype;
  internal void* hThread;
  internal void* framebuf;
  internal int xsize;
  internal int ysize;
  internal int useYUY2;
  internal int decYUY2;
  internal int VCBNotSupportMMX;
  internal int VCBpreAlloc;
}

/// <summary>
/// Ends in 32 entries of 12 bytes, starting at offset 1628.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1628 + 12 * 32)]
internal struct dxva2
{
}

[StructLayout(LayoutKind.Sequential, Size = 12 + 8)]
internal struct Picture
{
}
