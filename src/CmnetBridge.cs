/*
 * Bridges a front end to a back end over a connected UDP socket on the loopback interface, using
 * fixed-layout datagrams. In each datagram, byte 4 holds the command (0 for a request, 1 for an
 * integer, 2 for a string), byte 5 the channel, byte 6 the property and byte 7 the flags, with a
 * big-endian length in bytes 8 to 11 and the payload from byte 12. Outgoing requests and integer
 * sets are built in three rotating 16-byte native buffers. A background thread started by the
 * constructor decodes each incoming datagram and forwards it to the front end under tLock until
 * close sets closed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace zenbetec.bridge
{
    [ComVisible(true)]
    public unsafe partial class CmnetBridge:IDisposable
    {
        /// <summary>
        /// Native receive buffer of 1024 bytes; readPipe fills at most 1023, so a terminating zero
        /// always fits after the datagram.
        /// </summary>
        sbyte* inData = null;
        /// <summary>
        /// Three 16-byte outgoing buffers handed out in turn by nextOutputData.
        /// </summary>
        sbyte* outOne = null, outTwo = null, outThree = null;
        int nrChannels = 0;
        int viewMask = 0;
        int lastScrollY = 0;
        int upCnt = 0;
        int downCnt = 0;
        int maxID = 0;
        /// <summary>
        /// Index of the buffer nextOutputData handed out last, cycling through 0, 1 and 2.
        /// </summary>
        int odCnt = 0;
        bool driverLoaded = false;
        bool channelsSent = false;
        ImnetFrontEnd frontEnd;

        //back end
        char* appRegistryPath = null;
        char* exeDir = null;
        HDRVR__* hdrvr = null;
        uint ctrlSocket = 0;
        void* hThread = null;
        /// <summary>
        /// Set to 1 by close; setInt and setString check it before forwarding anything.
        /// </summary>
        int closed = 0;
        /// <summary>
        /// Serialises the front-end calls made from the reader thread.
        /// </summary>
        object tLock;
        Socket pipe;

        /// <summary>
        /// Links fe to the back end, whose control port on this machine is port.
        /// </summary>
        public CmnetBridge(ImnetFrontEnd fe, int port)
        {
            frontEnd = fe;
            tLock = new object();
            // The buffers are zeroed, so bytes 0 to 3 of each outgoing buffer, which nothing
            // writes, go out as zero.
            inData = (sbyte*)NativeMemory.AllocZeroed(1024);
            outOne = (sbyte*)NativeMemory.AllocZeroed(16);
            outTwo = (sbyte*)NativeMemory.AllocZeroed(16);
            outThree = (sbyte*)NativeMemory.AllocZeroed(16);
            pipe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting the datagram socket fixes the peer, so Send needs no address and Receive
            // only accepts datagrams from that port.
            pipe.Connect(IPAddress.Loopback, port);
            // A background thread does not keep the process alive; it may start delivering
            // front-end calls before the constructor returns.
            new Thread(readPipe) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Hands each answer from the back end on to the front end, until the pipe fails.
        /// </summary>
        void readPipe()
        {
            // Any SocketException from Receive ends the loop and the thread quietly; other
            // exceptions are not caught here.
            try
            {
                for (;;)
                {
                    int len = pipe.Receive(new Span<byte>(inData, 1023));
                    // A zero after the last received byte terminates a string payload starting at
                    // byte 12 for new string.
                    inData[len] = 0;
                    int ch = (byte)inData[5];
                    int p = (byte)inData[6];
                    // Property 4 is always read as a link list whatever the command; otherwise
                    // byte 7 is widened as a signed byte, so flags 0xFF arrive as -1.
                    if (p == 4) readLinks(inData, 12, false);
                    else if (inData[4] == 1) setInt(p, ch, readInt(inData, 12, 4), inData[7]);
                    else if (inData[4] == 2) setString(p, ch, inData + 12, inData[7]);
                }
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// Marks the bridge closed and frees the two native strings, nulling each so that a
        /// repeated close does not free it again.
        /// </summary>
        void close()
        {
            closed = 1;
            if (exeDir != null) NativeString.free(exeDir);
            exeDir = null;
            if (appRegistryPath != null) NativeString.free(appRegistryPath);
            appRegistryPath = null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool isLinked(int ch) {return false;}

        /// <summary>
        /// Logs val in decimal.
        /// </summary>
        public void logln(sbyte* dbg, int val)
        {
            logln(dbg, val, false);
        }

        /// <summary>
        /// Writes dbg, a space and val, in hexadecimal when hex is set, as one line to standard error.
        /// </summary>
        public void logln(sbyte* dbg, int val, [MarshalAs(UnmanagedType.U1)] bool hex)
        {
            // For example, dbg "level" with val 255 and hex set prints "level ff".
            Console.Error.WriteLine(new string(dbg) + " " + (hex ? val.ToString("x") : val.ToString()));
        }

        /// <summary>
        /// Sends a request for property p of channel ch as command 0, always as the whole 16-byte
        /// buffer; asking for property 1 also clears channelsSent.
        /// </summary>
        public void get(int p, int ch, int flags)
        {
            sbyte* buf=nextOutputData();
            if (p == 1) channelsSent = false;
            if (buf!=null)
            {
                buf[4] = 0;//unset
                buf[5] = (sbyte)ch;
                buf[6] = (sbyte)p;
                buf[7] = (sbyte)flags;
            }
            // When there is no buffer, pipeWrite skips the send.
            pipeWrite(buf, 16);
        }

        /// <summary>
        /// Sends an integer set as command 1: the header brings pos to 8 and writeIntValue brings
        /// it to 16; a null buffer leaves pos at 0 and nothing is sent.
        /// </summary>
        public void set(int p, int ch, int val, int flags)
        {
            sbyte* buf = nextOutputData();
            int pos = writeHeader(buf, 1, ch, p, flags);
            if (pos != 0) pos = writeIntValue(buf, val, pos);
            pipeWrite(buf, pos);
        }

        void pipeWrite(sbyte* data, int len)
        {
            if (data != null) pipe.Send(new ReadOnlySpan<byte>(data, len));
        }

        /// <summary>
        /// Advances odCnt before choosing, so starting from 0 the calls return outTwo, outThree,
        /// outOne, outTwo and so on.
        /// </summary>
        sbyte* nextOutputData()
        {
            odCnt++;
            if (odCnt > 2) odCnt = 0;
            switch(odCnt)
            {
                case 0: return outOne;
                case 1: return outTwo;
                case 2: return outThree;
            }
            return outOne;
        }


        /// <summary>
        /// Forwards a zero-terminated 8-bit string, as carried by command 2 payloads.
        /// </summary>
        void setString(int p, int ch, sbyte* str, int flags) {
            System.Threading.Monitor.Enter(tLock);
            try
            {
                if (closed == 0) frontEnd.set(p, ch, new string(str), flags);
            }
            finally
            {
                System.Threading.Monitor.Exit(tLock);
            }
        }
        /// <summary>
        /// Same as the sbyte* overload, for a zero-terminated UTF-16 string.
        /// </summary>
        void setString(int p, int ch, char* str, int flags){
            System.Threading.Monitor.Enter(tLock);
            try {
                if (closed == 0) frontEnd.set(p, ch, new string(str), flags);
            }
            finally
            {
                System.Threading.Monitor.Exit(tLock);
            }
        }

        /// <summary>
        /// Reads a 16-bit big-endian length from the two bytes before at (bytes 10 and 11 for at
        /// 12) and treats it as a run of 8-byte entries.
        /// </summary>
        void readLinks(sbyte* data, int at, [MarshalAs(UnmanagedType.U1)] bool single)
        {
            int cnt = at - 2;
            int blockLen = 0;
            {
                int cnt2 = cnt;
                int sh = 8;
                for (; cnt2 < cnt + 2; cnt2++)
                {
                    blockLen = blockLen | (byte)data[cnt2] << sh;
                    sh = sh - 8;
                }
            }
            // For example, a length of 16 gives two links read from bytes 16 and 24, while a
            // length under 8 gives none.
            int nLinks = blockLen / 8;
            if (nLinks == 0)
            {
                // Value -1 with flags -1 tells the front end the list is empty.
                setInt(4, 255, -1, -1);
            }
            else
            {
                at = at + 4;
                // Value 0 with flags -1 opens a non-empty list, and each link then follows with
                // flags 0.
                setInt(4, 255, 0, -1);
                if (0 < nLinks)
                {
                    int cur = at;
                    int all = nLinks;

                    do
                    {
                        int i = 0;
                        {
                            int cnt2 = cur;
                            int sh = 24;
                            for (; cnt2 < cur + 4; cnt2++)
                            {
                                // Only the first four bytes of each 8-byte entry are read, as a
                                // big-endian int.
                                i = i | (byte)data[cnt2] << sh;
                                sh = sh - 8;
                            }
                        }
                        setInt(4, 255, i, 0);
                        cur = cur + 8;
                        all = all - 1;
                    } while (all != 0);
                }
            }
        }

        /// <summary>
        /// Writes the length field 0, 0, 0, 4 and then val big-endian; for val 300 at pos 8, bytes
        /// 8 to 15 become 00 00 00 04 00 00 01 2C and 16 is returned.
        /// </summary>
        int writeIntValue(sbyte* data, int val, int pos)
        {
            data[pos] = 0;
            pos++;
            data[pos] = 0;
            pos++;
            data[pos] = 0;
            pos++;
            data[pos] = 4;
            pos++;
            int cnt = pos;
            int all=pos + 4;
            {
                int sh = 24;
                for (; cnt < all; cnt++)
                {
                    data[cnt] = (sbyte)(val >> sh);
                    sh = sh - 8;
                }
            }
            return all;
        }

        /// <summary>
        /// Returns 8, where the length field starts, or 0 when there is no buffer.
        /// </summary>
        int writeHeader(sbyte* data, int cmd, int ch, int prop, int flags)
        {
            if (data == null) return 0;
            data[4] = (sbyte)cmd;
            data[5] = (sbyte)ch;
            data[6] = (sbyte)prop;
            data[7] = (sbyte)flags;
            return 8;
        }

        /// <summary>
        /// Reads big-endian, casting each byte to byte first so a high bit does not sign-extend
        /// over the other bytes; bytes 00 00 01 2C give 300.
        /// </summary>
        int readInt(sbyte* data, int start, int numBytes)
        {
            int value = 0;
            {
                int pos = start;
                int end;
                int byteShift = numBytes - 1;
                for (end = numBytes + start; pos < end; pos++)
                {
                    value = value | (byte)data[pos] << byteShift * 8;
                    byteShift--;
                }
            }
            return value;
        }

        void setInt(int p, int ch, int val, int flags)
        {
            System.Threading.Monitor.Enter(tLock);
            try
            {
                // Every front-end call takes tLock and is dropped once close has set closed.
                if (closed == 0) frontEnd.set(p, ch, val, flags);
            }
            finally
            {
                System.Threading.Monitor.Exit(tLock);
            }
        }


        //interface

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Only explicit disposal closes the bridge; the false path does nothing.
            if (disposing) close();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
