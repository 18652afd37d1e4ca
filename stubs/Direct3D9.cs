// Stand-in for Direct3D 9: a surface is plain memory that holds only its size.
internal struct IDirect3DSurface9
{
  internal int Width;
  internal int Height;
}
