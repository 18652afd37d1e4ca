/*
 * Exercises the module's helpers outside image conversion: the capture-device life cycle, bounded
 * wide formatting, reference-counted COM strings, GUID equality, time subtraction and the surface
 * pool. The two opaque blocks have no fields, so the tests allocate them zeroed and read them at
 * fixed byte offsets.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

public class ModuleTests
{
  [Fact]
  public unsafe void CaptureDeviceOpensReopensAndGivesBackTheModuleBuffer()
  {
    captureDevices device;
    Module1.captureDevices_init(&device);
    device.xsize = 4;
    device.ysize = 2;
    device.useYUY2 = 1;
    Assert.Equal(0, Module1.captureDevices_reopen(&device));
    Assert.True(device.framebuf != null);
    Assert.Equal(1, device.Isca);
    Assert.Equal(0, device.framecount);
    Module1.captureDevices_close(&device);
    Assert.True(device.framebuf == null);

    // With VCBpreAlloc set and framebuf already pointing at the module's preallocated buffer,
    // reopen keeps that buffer instead of allocating another.
    Module1.prealloc_framebuf = (byte*)Module1.malloc(32u);
    Module1.prealloc_device = &device;
    device.VCBpreAlloc = 1;
    device.framebuf = Module1.prealloc_framebuf;
    Assert.Equal(0, Module1.captureDevices_reopen(&device));
    Assert.True(device.framebuf == Module1.prealloc_framebuf);
    // Freeing the preallocated buffer also resets the device that prealloc_device points to, so
    // that pointer must still be set here. Clearing it afterwards leaves no module-wide pointer to
    // this stack local.
    Module1.free_prealloc_framebuf();
    Module1.prealloc_device = null;
    Assert.True(Module1.prealloc_framebuf == null);
    Assert.True(device.framebuf == null);
    Assert.Equal(0, device.Isca);
    Assert.Equal(-1, device.framecount);
  }

  [Fact]
  public unsafe void CaptureDeviceRefusesZeroSize()
  {
    captureDevices device;
    Module1.captureDevices_init(&device);
    device.ysize = 2;
    Assert.Equal(-1, Module1.captureDevices_reopen(&device));
    Assert.Equal(0, device.Isca);
  }

  [Fact]
  public unsafe void FormatsBoundedWideText()
  {
    char* buffer = stackalloc char[16];
    // Each argument takes one pointer-sized slot, matching how the formatter steps argList. On
    // little-endian machines, 42 is read from the low four bytes.
    nint* args = stackalloc nint[2];
    uint length;
    fixed (char* name = "w")
    fixed (char* format = "%s=%d%%")
    {
      args[0] = (nint)name;
      args[1] = 42;
      Assert.Equal(0, Module1.StringValidateDestW(buffer, 16u, 2147483647u));
      Assert.Equal(0, Module1.StringVPrintfWorkerW(buffer, 16u, &length, format, (sbyte*)args));
      Assert.Equal("w=42%", new string(buffer));
      Assert.Equal(5u, length);
      // With room for 4 characters, the worker returns a negative code but still leaves "w=4"
      // terminated, with length 3.
      Assert.Equal(-2147024774, Module1.StringVPrintfWorkerW(buffer, 4u, &length, format, (sbyte*)args));
      Assert.Equal("w=4", new string(buffer));
      Assert.Equal(3u, length);
    }
    Assert.Equal(-2147024809, Module1.StringValidateDestW(buffer, 0u, 2147483647u));
  }

  [Fact]
  public unsafe void ComStrings()
  {
    _bstr_t narrow, wide, shared;
    fixed (byte* utf8 = "h\u00e9llo\0"u8)
    fixed (char* text = "wide")
    {
      Module1._bstr_t_init(&narrow, (sbyte*)utf8);
      Module1._bstr_t_init(&wide, text);
      sbyte* copy = Module1.copy_string((sbyte*)utf8);
      Assert.Equal("h\u00e9llo", Marshal.PtrToStringUTF8((nint)copy));
      Marshal.FreeCoTaskMem((nint)copy);
    }
    // These reads come after the fixed blocks end, so init must have copied the text into its own
    // BSTR.
    Assert.Equal("h\u00e9llo", new string(narrow.data->wide));
    Assert.Equal("h\u00e9llo", Marshal.PtrToStringBSTR((nint)narrow.data->wide));
    Assert.Equal("wide", new string(wide.data->wide));
    Module1._bstr_t_release(&narrow);
    Assert.True(narrow.data == null);

    // Copying the struct copies only the data pointer and leaves count alone, so the test raises
    // count to 2 by hand. One release then leaves count at 1.
    shared = wide;
    wide.data->count = 2;
    Module1._bstr_t_release(&wide);
    Assert.Equal(1, shared.data->count);
    Assert.Equal("wide", new string(shared.data->wide));
    Module1._bstr_t_release(&shared);
  }

  [Fact]
  public unsafe void ComparesGuids()
  {
    Guid first = Guid.NewGuid(), same = first, other = Guid.NewGuid();
    Assert.Equal(1, Module1.IsEqualGUID((_GUID*)&first, (_GUID*)&same));
    Assert.Equal(0, Module1.IsEqualGUID((_GUID*)&first, (_GUID*)&other));
  }

  [Fact]
  public unsafe void TimeBetweenFrames()
  {
    // 100000 − 900000 is negative, so one second is borrowed: 3.1 s − 1.9 s gives 1 s and 200000
    // µs.
    timeval earlier = new timeval { tv_sec = 1, tv_usec = 900000 };
    timeval later = new timeval { tv_sec = 3, tv_usec = 100000 };
    timeval result;
    Assert.Equal(0, Module1.timeval_subtract(&result, &later, &earlier));
    Assert.Equal(1, result.tv_sec);
    Assert.Equal(200000, result.tv_usec);
  }

  /// <summary>
  /// Pool entry i is a surface pointer at 1628 + 12·i, with its count 8 bytes further on, which
  /// assumes 8-byte pointers.
  /// </summary>
  static unsafe IDirect3DSurface9* Surface(dxva2* c, int index)
  {
    return *(IDirect3DSurface9**)((byte*)c + 1628 + 12 * index);
  }

  static unsafe int* Count(dxva2* c, int index)
  {
    return (int*)((byte*)c + 1636 + 12 * index);
  }

  [Fact]
  public unsafe void SurfacePoolFollowsTheSize()
  {
    dxva2* c = (dxva2*)NativeMemory.AllocZeroed((nuint)sizeof(dxva2));
    Assert.Equal(0, Module1.dxva2_resize(c, 64, 32));
    uint surfaces = *(uint*)((byte*)c + 1356);
    Assert.True(surfaces > 0u);
    for (int index = 0; index < surfaces; index++)
    {
      Assert.Equal(64, Surface(c, index)->Width);
      Assert.Equal(32, Surface(c, index)->Height);
      Assert.Equal(0, *Count(c, index));
    }

    *Count(c, 0) = 5;
    // Resizing to the same size keeps every count, while a new width rebuilds the entries with
    // count 0.
    Assert.Equal(0, Module1.dxva2_resize(c, 64, 32));
    Assert.Equal(5, *Count(c, 0));
    Assert.Equal(0, Module1.dxva2_resize(c, 128, 32));
    Assert.Equal(128, Surface(c, 0)->Width);
    Assert.Equal(0, *Count(c, 0));

    Assert.Equal(-1, Module1.dxva2_resize(c, 0, 32));
    Assert.Equal(0, *(int*)((byte*)c + 1200));
    Assert.Equal(0u, *(uint*)((byte*)c + 1356));
    NativeMemory.Free(c);
  }

  [Fact]
  public unsafe void ReleasingAPictureLowersOnlyItsSurface()
  {
    dxva2* c = (dxva2*)NativeMemory.AllocZeroed((nuint)sizeof(dxva2));
    Module1.dxva2_resize(c, 64, 32);
    *Count(c, 0) = 1;
    *Count(c, 1) = 1;
    Picture* pic = (Picture*)NativeMemory.AllocZeroed((nuint)sizeof(Picture));
    *(IDirect3DSurface9**)((byte*)pic + 12) = Surface(c, 1);
    Module1.dxva2_release_picture(c, pic);
    Assert.Equal(1, *Count(c, 0));
    Assert.Equal(0, *Count(c, 1));
    Assert.True(*(void**)((byte*)pic + 12) == null);
    Module1.dxva2_free_surfaces(c);
    NativeMemory.Free(pic);
    NativeMemory.Free(c);
  }
}
