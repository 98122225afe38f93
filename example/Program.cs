// Starts the back-end stand-in, links a front end that prints what it receives, and asks for values.
using System;
using System.Threading;
using zenbetec.bridge;

// Fills the stub back end with an int at channel 1, parameter 2, a string at parameter 3 and two
// link ids. It then drives a bridge with get and set calls whose answers print from another
// thread.
BackEnd backEnd = new BackEnd();
// Keys are (channel, parameter), while the bridge's get takes parameter first.
backEnd.values[(1, 2)] = 42;
backEnd.values[(1, 3)] = "zenb";
backEnd.links.AddRange(new[] { 7, 9 });
CmnetBridge bridge = new CmnetBridge(new PrintingFrontEnd(), backEnd.port);
unsafe
{
    fixed (byte* dbg = "back-end port\0"u8) bridge.logln((sbyte*)dbg, backEnd.port);
}
bridge.set(5, 1, 258, 0);
bridge.get(2, 1, 0);
bridge.get(3, 1, 0);
bridge.get(4, 255, 0);
// Answers arrive asynchronously, so the pause lets them print before Dispose.
Thread.Sleep(500);
bridge.Dispose();

class PrintingFrontEnd : ImnetFrontEnd
{
    public void set(int p, int ch, object arg, int flags)
    {
        Console.WriteLine($"set p={p} ch={ch} value={arg} flags={flags}");
    }
    public void systemChanged(int ch, int prop, int value) { }
    public void systemError(int ch, int type, int err, string desc) { }
    public void get(int p, int ch, int flags) { }
    public void dataPresent(int chBlock, long ioMask) { }
    public void addChannel(ServiceRecord channel) { }
}
