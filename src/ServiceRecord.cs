/*
 * Describes one channel for ImnetFrontEnd.addChannel through public fields, whose text fields are
 * filled from native zero-terminated strings.
 */
using System;
using System.Runtime.InteropServices;

namespace zenbetec.bridge
{
    [ComVisible(true)]
    public unsafe class ServiceRecord:IDisposable
    {
        public int id = 0;
        public int mode = 0;
        public string name="";
        public string ip="";
        public string ip6 = "";
        public int port = 0;
        public int localPort = 0;
        public int flags = 0;
        public int state = 0;
        public int nwa = 0;
        /// <summary>
        /// io starts at -1, while every other number starts at 0.
        /// </summary>
        public int io = -1;

        /// <summary>
        /// Sets the three strings to empty, matching their initialisers.
        /// </summary>
        public ServiceRecord()
        {
            name = string.Empty;
            ip = string.Empty;
            ip6 = string.Empty;
        }

        private void iz()
        {
        }

        /// <summary>
        /// Each setter maps a null pointer to an empty string, so name, ip and ip6 never become
        /// null through them.
        /// </summary>
        public void setName(sbyte* n)
        {
            if (n == null) this.name = string.Empty;
            else this.name = new String(n);
        }

        public void setIP(sbyte* inIP4)
        {
            if (inIP4 == null) this.ip = string.Empty;
            else this.ip = new String(inIP4);
        }

        public void setIP6(sbyte* inIP6)
        {
            if (inIP6 == null) this.ip6 = string.Empty;
            else this.ip6 = new String(inIP6);
        }
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
