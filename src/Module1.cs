/*
 * Gathers low-level helpers that work on raw pointers: a device record whose frame buffer is
 * allocated on open and freed on close unless it was preallocated, reference-counted holders for a
 * wide and a narrow string, bounded formatting and string copying, a pool of surface entries
 * addressed by fixed byte offsets, and row-by-row pixel converters between RGB32, RGB24, YUY2 and
 * NV12. captureDevices_init must run before open, and open and close switch Isca and framecount
 * between the open and closed states. A preallocated buffer is shared through two static fields
 * and is detached from its device before it is freed.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{
  /// <summary>
  /// Buffer set up outside the device; when VCBpreAlloc is nonzero, captureDevices_open uses
  /// whatever framebuf already holds instead of allocating.
  /// </summary>
  internal static unsafe byte* prealloc_framebuf;
  /// <summary>
  /// Device that may currently hold prealloc_framebuf as its framebuf.
  /// </summary>
  internal static unsafe captureDevices* prealloc_device;

  /// <summary>
  /// Detaches the buffer from the device before freeing it, so the device never keeps a pointer to
  /// freed memory.
  /// </summary>
  internal static unsafe void free_prealloc_framebuf()
  {
    if (prealloc_framebuf != null) {
        if (prealloc_device != null) {
            // release_buffer clears framebuf before closing, so close frees null here rather than
            // freeing this buffer a second time.
            captureDevices_release_buffer(prealloc_device, prealloc_framebuf);
        }
        free(prealloc_framebuf);
        prealloc_framebuf = null;
    }
  }

  /// <summary>
  /// Acts only when the device still points at this exact buffer; any other buffer leaves the
  /// device open and untouched.
  /// </summary>
  internal static unsafe void captureDevices_release_buffer(captureDevices* c, byte* buffer)
  {
    if (c->framebuf == buffer) {
      c->framebuf = null;
      captureDevices_close(c);
    }
  }

  /// <summary>
  /// Compares all 16 bytes in order and returns 1 or 0, stopping at the first byte that differs.
  /// </summary>
  internal static unsafe int IsEqualGUID(_GUID* rguid1, _GUID* rguid2)
  {
    byte* left = (byte*)rguid1;
    byte* right = (byte*)rguid2;
    for (uint index = 0u; index < 16u; index++)
    {
      if (left[index] != right[index])
      {
        return 0;
      }
    }
    return 1;
  }

  internal static unsafe captureDevices* captureDevices_init(captureDevices* c)
  {
    // A framecount of -1 marks the closed state, which close restores and open replaces with 0.
    c->framecount = -1;
    c->Isca = 0;
    c->rtype = 1;
    c->hThread = null;
    c->framebuf = null;
    c->xsize = 0;
    c->ysize = 0;
    c->useYUY2 = 0;
    c->decYUY2 = 0;
    c->VCBNotSupportMMX = 0;
    c->VCBpreAlloc = 0;
    return c;
  }

  internal static unsafe void captureDevices_destroy(captureDevices* c)
  {
  }

  /// <summary>
  /// Close followed by open, so new xsize, ysize or useYUY2 values resize the buffer.
  /// </summary>
  internal static unsafe int captureDevices_reopen(captureDevices *c)
  {
    captureDevices_close(c);
    return captureDevices_open(c);
  }

  internal static unsafe void captureDevices_close(captureDevices* c)
  {
    // A preallocated buffer belongs to its owner, so only a buffer that open allocated is freed
    // here.
    if (c->VCBpreAlloc == 0) {
      free(c->framebuf);
      c->framebuf = null;
    }
    c->Isca = 0;
    c->framecount = -1;
  }

  internal static unsafe int captureDevices_open(captureDevices* c)
  {
    // Both sizes must be positive; otherwise the call fails before any allocation.
    if ((c->xsize <= 0) || (c->ysize <= 0)) {
      return -1;
    }
    if (c->VCBpreAlloc == 0) {
      // Two bytes per pixel for YUY2 and four otherwise; 640x480 gives 614400 bytes with useYUY2
      // set and 1228800 without.
      c->framebuf = malloc((uint)(c->xsize * c->ysize * (c->useYUY2 != 0 ? 2 : 4)));
    }
    // Catches both a failed malloc and a preallocated mode in which no buffer was supplied.
    if (c->framebuf == null) {
      return -1;
    }
    c->Isca = 1;
    c->framecount = 0;
    return 0;
  }

  internal static unsafe int StringValidateDestW(char* pszDest, uint cchDest, uint cchMax)
  {
    int result = 0;
    // Zero is rejected, and so is any count above the given maximum.
    if ((cchDest == 0) || (cchMax < cchDest)) {
      result = -2147024809;
    }
    return result;
  }

  internal static unsafe int StringVPrintfWorkerW(char* pszDest, uint cchDest, uint* pcchNewDestLength, char* pszFormat, sbyte* argList)
  {
    int result = 0;
    // cchDest must be nonzero, as StringValidateDestW requires, because the subtraction would wrap
    // to a huge count.
    uint maxLength = cchDest - 1u;
    uint newLength;
    int written = _vsnwprintf(pszDest, maxLength, pszFormat, argList);
    // The format call is limited to cchDest-1 characters, leaving the last slot free for a
    // terminator.
    if ((written >= 0) && ((uint)written <= maxLength)) {
      // Exactly filling the limit leaves no terminator from the format call, so one is written
      // here.
      if ((uint)written == maxLength) {
        pszDest[maxLength] = '\0';
        newLength = maxLength;
      }
      else {
        newLength = (uint)written;
      }
    }
    else {
      // A negative or oversized result means the output was cut short; the text is terminated at
      // the final slot and an error code is returned.
      pszDest[maxLength] = '\0';
      newLength = maxLength;
      result = -2147024774;
    }
    if (pcchNewDestLength != null) {
      *pcchNewDestLength = newLength;
    }
    return result;
  }

  internal static unsafe _bstr_t* _bstr_t_init(_bstr_t* c, sbyte* s)
  {
    // Data_t layout: wide pointer at offset 0, narrow pointer at one pointer size, and an int
    // reference count at two pointer sizes.
    _bstr_t.Data_t* data = (_bstr_t.Data_t*)@new((uint)sizeof(_bstr_t.Data_t));
    bool constructed = false;
    _bstr_t.Data_t* result;
    try {
      // The narrow copy starts empty and the count starts at 1 for this handle.
      if (data != null) {
        *(sbyte**)((byte*)data + sizeof(void*)) = null;
        *(int*)((byte*)data + 2 * sizeof(void*)) = 1;
        *(char**)data = alloc_bstr(s);
        result = data;
      }
      else {
        result = null;
      }
      constructed = true;
    }
    finally {
      // If anything inside the try throws before constructed is set, the half-built block is
      // deleted here.
      if (!constructed) {
        delete(data);
      }
    }
    *(_bstr_t.Data_t**)c = result;
    if (result == null) {
      // Runs only when the block itself could not be allocated.
      _com_issue_error(-2147024882);
    }
    return c;
  }

  /// <summary>
  /// Same layout as the narrow overload, but copies a wide string directly.
  /// </summary>
  internal static unsafe _bstr_t* _bstr_t_init(_bstr_t* c, char* s)
  {
    _bstr_t.Data_t* data = (_bstr_t.Data_t*)@new((uint)sizeof(_bstr_t.Data_t));
    bool constructed = false;
    _bstr_t.Data_t* result;
    try {
      if (data != null) {
        *(sbyte**)((byte*)data + sizeof(void*)) = null;
        *(int*)((byte*)data + 2 * sizeof(void*)) = 1;
        char* wide = SysAllocString(s);
        *(char**)data = wide;
        // A null input legitimately gives a null string; only a failed copy of real text raises
        // the error.
        if ((wide == null) && (s != null)) {
          _com_issue_error(-2147024882);
        }
        result = data;
      }
      else {
        result = null;
      }
      constructed = true;
    }
    finally {
      if (!constructed) {
        delete(data);
      }
    }
    *(_bstr_t.Data_t**)c = result;
    if (result == null) {
      _com_issue_error(-2147024882);
    }
    return c;
  }

  internal static unsafe void _bstr_t_release(_bstr_t* c)
  {
    // Clearing the handle after release makes a second call do nothing.
    _bstr_t.Data_t* data = *(_bstr_t.Data_t**)c;
    if (data != null) {
      Data_t_release(data);
      *(_bstr_t.Data_t**)c = null;
    }
  }

  /// <summary>
  /// Decrements the shared count and, once it reaches zero, frees both strings and then the block
  /// itself.
  /// </summary>
  internal static unsafe void Data_t_release(_bstr_t.Data_t* c)
  {
    int* count = (int*)((byte*)c + 2 * sizeof(void*));
    *count = *count - 1;
    if (*count == 0) {
      Data_t_free(c);
      delete(c);
    }
  }

  /// <summary>
  /// Each pointer is cleared after freeing, so a repeated free does nothing.
  /// </summary>
  internal static unsafe void Data_t_free(_bstr_t.Data_t* c)
  {
    char* wide = *(char**)c;
    if (wide != null) {
      SysFreeString(wide);
      *(char**)c = null;
    }
    sbyte* narrow = *(sbyte**)((byte*)c + sizeof(void*));
    if (narrow != null) {
      delete(narrow);
      *(sbyte**)((byte*)c + sizeof(void*)) = null;
    }
  }

  /// <summary>
  /// Two passes: the first conversion, with a null buffer, returns the needed length; the string is
  /// then allocated and filled by the second.
  /// </summary>
  internal static unsafe char* alloc_bstr(sbyte* s)
  {
    char* result = null;
    if (s != null) {
      // The length excludes the terminator; the allocator adds its own.
      int length = lstrlenA(s);
      int wideLength = MultiByteToWideChar(65001u, 0u, s, length, null, 0);
      result = SysAllocStringLen(null, (uint)wideLength);
      if (result != null) {
        MultiByteToWideChar(65001u, 0u, s, length, result, wideLength);
      }
    }
    return result;
  }

  /// <summary>
  /// Scans to the terminator and allocates length plus one; "abc" gives a 4-byte copy from the COM
  /// task allocator, which is freed with CoTaskMemFree.
  /// </summary>
  internal static unsafe sbyte* copy_string(sbyte* ori)
  {
    if (ori == null) {
      return null;
    }
    sbyte* end = ori;
    while (*end != 0) {
      end++;
    }
    sbyte* copy = (sbyte*)CoTaskMemAlloc((uint)(end - ori + 1));
    if (copy != null) {
      strcpy_s(copy, (uint)(end - ori + 1), ori);
    }
    return copy;
  }

  internal static unsafe int timeval_subtract(timeval* result, timeval* t2, timeval* t1)
  {
    // Works in microseconds: t2 = 5 s 200 us minus t1 = 3 s 900000 us gives 1100200, stored as 1 s
    // 100200 us with return 0. The difference must fit in an int, roughly ±2147 seconds.
    int difference = (t2->tv_sec - t1->tv_sec) * 1000000 - t1->tv_usec + t2->tv_usec;
    // Division truncates toward zero, so -1500000 gives -1 s and -500000 us, and the method
    // returns 1.
    int seconds = difference / 1000000;
    result->tv_sec = seconds;
    result->tv_usec = difference - seconds * 1000000;
    return difference < 0 ? 1 : 0;
  }

  internal static unsafe dxva2* dxva2_init(dxva2* c)
  {
    return c;
  }

  internal static unsafe void dxva2_destroy(dxva2* c)
  {
  }

  /// <summary>
  /// Entries begin at offset 1628 and are 12 bytes each: a surface pointer, then an int at +8. The
  /// count at 1356 bounds the loop, and both the count and the flag at 1200 are reset afterwards.
  /// </summary>
  internal static unsafe void dxva2_free_surfaces(dxva2* c)
  {
    byte* entry = (byte*)c + 1628;
    for (uint index = 0u; index < *(uint*)((byte*)c + 1356); index++)
    {
      delete(*(IDirect3DSurface9**)entry);
      entry += 12;
    }
    *(uint*)((byte*)c + 1356) = 0u;
    *(int*)((byte*)c + 1200) = 0;
  }

  internal static unsafe int dxva2_alloc_surfaces(dxva2* c)
  {
    // Fills every 12-byte slot that fits between offset 1628 and the end of the structure, using
    // the width and height at 1348 and 1352. It always returns 0.
    uint count = (uint)((sizeof(dxva2) - 1628) / 12);
    byte* entry = (byte*)c + 1628;
    for (uint index = 0u; index < count; index++)
    {
      IDirect3DSurface9* surface = (IDirect3DSurface9*)@new((uint)sizeof(IDirect3DSurface9));
      surface->Width = *(int*)((byte*)c + 1348);
      surface->Height = *(int*)((byte*)c + 1352);
      *(IDirect3DSurface9**)entry = surface;
      *(int*)(entry + 8) = 0;
      entry += 12;
    }
    *(uint*)((byte*)c + 1356) = count;
    *(int*)((byte*)c + 1200) = 1;
    return 0;
  }

  internal static unsafe void dxva2_release_picture(dxva2* c, Picture* pic)
  {
    IDirect3DSurface9* surface = *(IDirect3DSurface9**)((byte*)pic + 12);
    // Starts at 1636, the int field of the first entry, so entry-8 reads that entry's surface
    // pointer.
    byte* entry = (byte*)c + 1636;
    for (uint index = 0u; index < *(uint*)((byte*)c + 1356); index++)
    {
      // Every entry holding the picture's surface, taken from pic+12, has its count lowered by
      // one; the picture is then zeroed.
      if (*(IDirect3DSurface9**)(entry - 8) == surface)
      {
        *(int*)entry = *(int*)entry - 1;
      }
      entry += 12;
    }
    *(int*)pic = 0;
    *(int*)((byte*)pic + 4) = 0;
    *(int*)((byte*)pic + 8) = 0;
    *(void**)((byte*)pic + 12) = null;
  }

  internal static unsafe int dxva2_resize(dxva2* c, int width, int height)
  {
    // Reallocation is skipped only when the size matches and the allocated flag at 1200 is set, so
    // a repeated resize to 640x480 returns 0 at once.
    if (!(((*(int*)((byte*)c + 1348) == width) && (*(int*)((byte*)c + 1352) == height)) &&
        (*(int*)((byte*)c + 1200) != 0)))
    {
      dxva2_free_surfaces(c);
      if ((0 < width) && (0 < height))
      {
        *(int*)((byte*)c + 1348) = width;
        *(int*)((byte*)c + 1352) = height;
        if (dxva2_alloc_surfaces(c) != 0)
          return -1;
      }
      else {
        // A non-positive size returns -1 after the surfaces are already freed.
        return -1;
      }
    }
    return 0;
  }

  internal static unsafe void TransformImage_RGB32(byte* pDest, int lDestStride, byte* pSrc, int lSrcStride, uint dwWidthInPixels, uint dwHeightInPixels, [MarshalAs(UnmanagedType.U1)] bool flip)
  {
    // Four bytes per pixel, so a width of 640 copies 2560 bytes per row.
    MFCopyImage(pDest, lDestStride, pSrc, lSrcStride, dwWidthInPixels << 2, dwHeightInPixels);
  }

  internal static unsafe void TransformImage_MyYUY2(byte* pDest, int lDestStride, byte* pSrc, int lSrcStride, uint dwWidthInPixels, uint dwHeightInPixels, [MarshalAs(UnmanagedType.U1)] bool flip)
  {
    // Strides are rounded down to a multiple of 4, so a stride of 1282 steps 1280 bytes.
    int srcStep = (lSrcStride >> 2) * 4;
    int destStep = (lDestStride >> 2) * 4;
    byte* srcRow = pSrc;
    byte* destRow = pDest;
    for (uint row = 0u; row < dwHeightInPixels; row++)
    {
      uint* src = (uint*)srcRow;
      uint* dest = (uint*)destRow;
      // Each source word holds Y0, U, Y1 and V for two pixels; an odd width rounds up to a full
      // pair.
      uint pairs = dwWidthInPixels > 0u ? ((dwWidthInPixels - 1u) >> 1) + 1u : 0u;
      for (uint pair = 0u; pair < pairs; pair++)
      {
        uint packed = *src++;
        int luma0 = (int)(packed & 255u) * 298;
        int cb = (int)((packed >> 8) & 255u);
        int luma1 = (int)((packed >> 16) & 255u) * 298;
        int cr = (int)(packed >> 24);
        // Fixed-point conversion scaled by 256: Y=16 with U=V=128 gives 4768 for the luma term and
        // -4640 for the blue and red offsets, so each sum is 128, and shifting it right by 8 gives
        // 0, which is black.
        int blueOffset = cb * 516 - 70688;
        int greenOffset = (cr - 166) * 208 + cb * 100;
        int redOffset = cr * 409 - 56992;

        int value = blueOffset + luma0;
        // Negative sums clamp to 0 and sums above 65535 clamp to 255.
        int blue = value < 0 ? 0 : (value > 65535 ? 255 : value >> 8);
        value = luma0 - greenOffset;
        int green = value < 0 ? 0 : (value > 65535 ? 255 : value >> 8);
        value = redOffset + luma0;
        int red = value < 0 ? 0 : (value > 65535 ? 255 : value >> 8);
        *dest++ = (uint)((red << 8 | green) << 8 | blue);

        value = blueOffset + luma1;
        blue = value < 0 ? 0 : (value > 65535 ? 255 : value >> 8);
        value = luma1 - greenOffset;
        green = value < 0 ? 0 : (value > 65535 ? 255 : value >> 8);
        value = redOffset + luma1;
        red = value < 0 ? 0 : (value > 65535 ? 255 : value >> 8);
        *dest++ = (uint)((red << 8 | green) << 8 | blue);
      }
      srcRow += srcStep;
      destRow += destStep;
    }
  }

  internal static unsafe void TransformImage_MyRGB24ToYUY2(byte* pDest, int lDestStride, byte* pSrc, int lSrcStride, uint dwWidthInPixels, uint dwHeightInPixels, [MarshalAs(UnmanagedType.U1)] bool flip)
  {
    int srcStep = (lSrcStride >> 2) * 4;
    int destStep = (lDestStride >> 2) * 4;
    byte* srcRow = pSrc;
    byte* destRow = pDest;
    for (uint row = 0u; row < dwHeightInPixels; row++)
    {
      uint* src = (uint*)srcRow;
      uint* dest = (uint*)destRow;
      // Reads three words, 12 bytes or four packed 3-byte pixels, and writes two YUY2 words per
      // group; the width rounds up to a multiple of 4.
      uint groups = dwWidthInPixels > 0u ? ((dwWidthInPixels - 1u) >> 2) + 1u : 0u;
      for (uint group = 0u; group < groups; group++)
      {
        uint first = *src++;
        uint second = *src++;
        uint third = *src++;

        int blue0 = (int)(first & 255u);
        int green0 = (int)((first >> 8) & 255u);
        int red0 = (int)((first >> 16) & 255u);
        int blue1 = (int)(first >> 24);
        int green1 = (int)(second & 255u);
        int red1 = (int)((second >> 8) & 255u);
        int blue2 = (int)((second >> 16) & 255u);
        int green2 = (int)(second >> 24);
        int red2 = (int)(third & 255u);
        int blue3 = (int)((third >> 8) & 255u);
        int green3 = (int)((third >> 16) & 255u);
        int red3 = (int)(third >> 24);

        // The addition binds before the shift; black (0,0,0) gives Y=16, and the same formulas
        // give U=V=128.
        int value = (blue0 * 25 + (green0 * 129 + red0 * 66) + 128 >> 8) + 16;
        int luma0 = value < 0 ? 0 : (value <= 255 ? value : 255);
        // Chroma is taken only from pixels 0 and 2 of each group and is shared with the following
        // pixel.
        value = (blue0 * 112 - green0 * 74 - red0 * 38 + 128 >> 8) + 128;
        int chromaU0 = value < 0 ? 0 : (value <= 255 ? value : 255);
        value = (red0 * 112 - green0 * 94 - blue0 * 18 + 128 >> 8) + 128;
        int chromaV0 = value < 0 ? 0 : (value <= 255 ? value : 255);
        value = (blue1 * 25 + (green1 * 129 + red1 * 66) + 128 >> 8) + 16;
        int luma1 = value < 0 ? 0 : (value <= 255 ? value : 255);

        value = (blue2 * 25 + (green2 * 129 + red2 * 66) + 128 >> 8) + 16;
        int luma2 = value < 0 ? 0 : (value <= 255 ? value : 255);
        value = (blue2 * 112 - green2 * 74 - red2 * 38 + 128 >> 8) + 128;
        int chromaU2 = value < 0 ? 0 : (value <= 255 ? value : 255);
        value = (red2 * 112 - green2 * 94 - blue2 * 18 + 128 >> 8) + 128;
        int chromaV2 = value < 0 ? 0 : (value <= 255 ? value : 255);
        value = (blue3 * 25 + (green3 * 129 + red3 * 66) + 128 >> 8) + 16;
        int luma3 = value < 0 ? 0 : (value <= 255 ? value : 255);

        *dest++ = (uint)(((chromaV0 << 8 | luma1) << 8 | chromaU0) << 8 | luma0);
        *dest++ = (uint)(((chromaV2 << 8 | luma3) << 8 | chromaU2) << 8 | luma2);
      }
      srcRow += srcStep;
      destRow += destStep;
    }
  }

  internal static unsafe void TransformImage_MyRGB32ToYUY2(byte* pDest, int lDestStride, byte* pSrc, int lSrcStride, uint dwWidthInPixels, uint dwHeightInPixels, [MarshalAs(UnmanagedType.U1)] bool flip)
  {
    int srcStep = (lSrcStride >> 2) * 4;
    int destStep = (lDestStride >> 2) * 4;
    byte* srcRow = pSrc;
    byte* destRow = pDest;
    for (uint row = 0u; row < dwHeightInPixels; row++)
    {
      uint* src = (uint*)srcRow;
      uint* dest = (uint*)destRow;
      // The fourth byte of each source pixel is ignored, and chroma comes from the first pixel of
      // each pair.
      uint pairs = dwWidthInPixels > 0u ? ((dwWidthInPixels - 1u) >> 1) + 1u : 0u;
      for (uint pair = 0u; pair < pairs; pair++)
      {
        uint first = *src++;
        uint second = *src++;

        int blue0 = (int)(first & 255u);
        int green0 = (int)((first >> 8) & 255u);
        int red0 = (int)((first >> 16) & 255u);
        int blue1 = (int)(second & 255u);
        int green1 = (int)((second >> 8) & 255u);
        int red1 = (int)((second >> 16) & 255u);

        int value = (blue0 * 25 + (green0 * 129 + red0 * 66) + 128 >> 8) + 16;
        int luma0 = value < 0 ? 0 : (value <= 255 ? value : 255);
        value = (blue0 * 112 - green0 * 74 - red0 * 38 + 128 >> 8) + 128;
        int chromaU = value < 0 ? 0 : (value <= 255 ? value : 255);
        value = (red0 * 112 - green0 * 94 - blue0 * 18 + 128 >> 8) + 128;
        int chromaV = value < 0 ? 0 : (value <= 255 ? value : 255);
        value = (blue1 * 25 + (green1 * 129 + red1 * 66) + 128 >> 8) + 16;
        int luma1 = value < 0 ? 0 : (value <= 255 ? value : 255);

        *dest++ = (uint)(((chromaV << 8 | luma1) << 8 | chromaU) << 8 | luma0);
      }
      srcRow += srcStep;
      destRow += destStep;
    }
  }

  internal static unsafe void TransformImage_NV12_YUY2(byte* pDst, int dstStride, uint dwDstWidthInPixels, uint dwDstHeightInPixels, byte* pSrc, int srcStride, uint dwSrcWidthInPixels, uint dwSrcHeightInPixels)
  {
    int destRowStep = (dstStride >> 2) * 4;
    // lumaPairStep skips two luma rows because each pass handles a row pair; a stride of 1280
    // gives 2560.
    int lumaPairStep = (srcStride >> 1) * 4;
    int srcRowStep = (srcStride >> 2) * 4;
    int destPairStep = (dstStride >> 1) * 4;
    byte* lumaRow = pSrc;
    // The chroma plane begins right after srcHeight luma rows, and one chroma row serves both luma
    // rows.
    byte* chromaRow = pSrc + srcStride * (int)dwSrcHeightInPixels;
    byte* destRow = pDst;
    uint rowPairs = dwDstHeightInPixels > 0u ? ((dwDstHeightInPixels - 1u) >> 1) + 1u : 0u;
    for (uint rowPair = 0u; rowPair < rowPairs; rowPair++)
    {
      uint* luma0 = (uint*)lumaRow;
      uint* luma1 = (uint*)(lumaRow + srcRowStep);
      uint* chroma = (uint*)chromaRow;
      uint* dest0 = (uint*)destRow;
      uint* dest1 = (uint*)(destRow + destRowStep);
      uint groups = dwDstWidthInPixels > 0u ? ((dwDstWidthInPixels - 1u) >> 2) + 1u : 0u;
      for (uint group = 0u; group < groups; group++)
      {
        uint top = *luma0++;
        uint bottom = *luma1++;
        uint uv = *chroma++;

        // uv holds U0 V0 U1 V1; these shifts give Y0 U0 Y1 V0 in the first output word and Y2 U1
        // Y3 V1 in the second, on both rows.
        uint firstChroma = ((uv & 0xFFFFFF00u) << 8) | (uv & 0xFFu);
        *dest0++ = (((top & 0xFF00u) | firstChroma) << 8) | (top & 0xFFu);
        *dest1++ = (((bottom & 0xFF00u) | firstChroma) << 8) | (bottom & 0xFFu);

        uint secondU = uv & 0xFF0000u;
        uint secondV = uv & 0xFF000000u;
        *dest0++ = ((((top >> 8) & 0xFF00u) | (top & 0xFF0000FFu) | secondU) >> 8) | secondV;
        *dest1++ = ((((bottom >> 8) & 0xFF00u) | (bottom & 0xFF0000FFu) | secondU) >> 8) | secondV;
      }
      lumaRow += lumaPairStep;
      chromaRow += srcRowStep;
      destRow += destPairStep;
    }
  }
}
