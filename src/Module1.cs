using System;
using System.Runtime.InteropServices;

namespace zenbetec.bridge
{
    static unsafe class Module1
    {
        /// <summary>
        /// Frees a native string allocated with Marshal.AllocHGlobal.
        /// </summary>
        public static void iy(char* str)
        {
            Marshal.FreeHGlobal((IntPtr)str);
        }
    }
}
