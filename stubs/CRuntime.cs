// Stand-in for the Microsoft C runtime: its heap, operator new and delete, strcpy_s and _vsnwprintf.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

internal partial class Module1
{
  /// <summary>
  /// Failure throws OutOfMemoryException here, where C malloc returns null.
  /// </summary>
  internal static unsafe void* malloc(uint size)
  {
    return NativeMemory.Alloc(size);
  }

  internal static unsafe void free(void* memory)
  {
    NativeMemory.Free(memory);
  }

  internal static unsafe void* @new(uint size)
  {
    return malloc(size);
  }

  internal static unsafe void delete(void* memory)
  {
    free(memory);
  }

  internal static unsafe int strcpy_s(sbyte* dest, uint size, sbyte* src)
  {
    for (uint index = 0u; index < size; index++)
    {
      dest[index] = src[index];
      if (src[index] == 0) {
        return 0;
      }
    }
    *dest = 0;
    return 34;
  }

  /// <summary>
  /// Reads only %d and %s, while the C runtime also handles other conversions, widths and flags.
  /// </summary>
  internal static unsafe int _vsnwprintf(char* buffer, uint count, char* format, sbyte* argList)
  {
    StringBuilder text = new StringBuilder();
    for (char* next = format; *next != '\0'; next++)
    {
      if (*next != '%') {
        text.Append(*next);
        continue;
      }
      next++;
      if (*next == 'd') {
        text.Append((*(int*)argList).ToString(CultureInfo.InvariantCulture));
        argList += sizeof(void*);
      }
      else if (*next == 's') {
        text.Append(new string(*(char**)argList));
        argList += sizeof(void*);
      }
      else {
        text.Append(*next);
      }
    }
    for (int index = 0; (index < text.Length) && ((uint)index < count); index++)
    {
      buffer[index] = text[index];
    }
    if ((uint)text.Length < count) {
      buffer[text.Length] = '\0';
    }
    return (uint)text.Length <= count ? text.Length : -1;
  }
}
