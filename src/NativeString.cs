using System;
using System.Runtime.InteropServices;

namespace zenbetec.bridge
{
    static unsafe class NativeString
    {
        /// <summary>
        /// Frees a native string allocated with Marshal.AllocHGlobal.
        /// </summary>
        public static void free(char* str)
        {
            Marshal.FreeHGlobal((IntPtr)str);
        }
    }
}
