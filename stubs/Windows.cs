// Stand-in for the Windows SDK that the module calls: the types of guiddef.h, winsock.h and comutil.h,
// lstrlenA and MultiByteToWideChar (kernel32), CoTaskMemAlloc (ole32), the BSTR calls (oleaut32)
// and _com_issue_error (comsupp).
using System.Runtime.InteropServices;
using System.Text;

internal unsafe struct _GUID
{
  internal fixed byte bytes[16];
}

internal struct timeval
{
  internal int tv_sec;
  internal int tv_usec;
}

internal unsafe struct _bstr_t
{
  internal Data_t* data;

  internal struct Data_t
  {
    internal char* wide;
    internal sbyte* narrow;
    internal int count;
  }
}

internal partial class Module1
{
  /// <summary>
  /// A null pointer is read here, while lstrlenA returns 0 for it.
  /// </summary>
  internal static unsafe int lstrlenA(sbyte* s)
  {
    int length = 0;
    while (s[length] != 0) {
      length++;
    }
    return length;
  }

  /// <summary>
  /// Flags are ignored, and a source length of -1 is not taken as null-terminated, unlike the
  /// Windows call.
  /// </summary>
  internal static unsafe int MultiByteToWideChar(uint codePage, uint flags, sbyte* src, int srcLength, char* dest, int destLength)
  {
    Encoding encoding = Encoding.GetEncoding((int)codePage);
    return destLength == 0 ? encoding.GetCharCount((byte*)src, srcLength) : encoding.GetChars((byte*)src, srcLength, dest, destLength);
  }

  internal static unsafe void* CoTaskMemAlloc(uint size)
  {
    return (void*)Marshal.AllocCoTaskMem((int)size);
  }

  internal static unsafe char* SysAllocString(char* s)
  {
    return s == null ? null : (char*)Marshal.StringToBSTR(new string(s));
  }

  internal static unsafe char* SysAllocStringLen(char* s, uint length)
  {
    return (char*)Marshal.StringToBSTR(s == null ? new string('\0', (int)length) : new string(s, 0, (int)length));
  }

  internal static unsafe void SysFreeString(char* s)
  {
    Marshal.FreeBSTR((nint)s);
  }

  internal static void _com_issue_error(int hr)
  {
    Marshal.ThrowExceptionForHR(hr);
  }
}
