// Stand-in for Media Foundation's MFCopyImage (mfplat).
internal partial class Module1
{
  /// <summary>
  /// Returns nothing, where the real MFCopyImage returns an HRESULT.
  /// </summary>
  internal static unsafe void MFCopyImage(byte* dest, int destStride, byte* src, int srcStride, uint widthInBytes, uint lines)
  {
    for (uint line = 0u; line < lines; line++)
    {
      System.Buffer.MemoryCopy(src, dest, widthInBytes, widthInBytes);
      dest += destStride;
      src += srcStride;
    }
  }
}
