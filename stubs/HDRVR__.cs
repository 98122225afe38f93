// Stand-in for HDRVR__, the Windows driver-handle struct from windows.h, which can't be had here.
namespace zenbetec.bridge
{
    public struct HDRVR__
    {
        public int unused;
    }
}
