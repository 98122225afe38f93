/*
 * Each test gets a fresh stub back end and a recording front end, because xUnit builds a new class
 * instance for every fact. Each test sends get or set calls and reads the answers the front end
 * receives, waiting up to five seconds for each. It then checks their parameter, channel, value
 * and flags. Two tests check that nothing arrives after Dispose, and that a get to a port with
 * nothing listening throws nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace zenbetec.bridge.tests
{
    /// <summary>
    /// A front end that keeps every set call it receives.
    /// </summary>
    class Recorder : ImnetFrontEnd
    {
        /// <summary>
        /// The blocking collection lets the test thread wait for calls that are added from whatever
        /// thread delivers the answers.
        /// </summary>
        public BlockingCollection<(int, int, object, int)> calls = new BlockingCollection<(int, int, object, int)>();

        public void set(int p, int ch, object arg, int flags) { calls.Add((p, ch, arg, flags)); }
        public void systemChanged(int ch, int prop, int value) { }
        public void systemError(int ch, int type, int err, string desc) { }
        public void get(int p, int ch, int flags) { }
        public void dataPresent(int chBlock, long ioMask) { }
        public void addChannel(ServiceRecord channel) { }

        public (int, int, object, int) next()
        {
            // The five-second limit fails the test with a message instead of letting it hang when
            // no answer comes.
            Assert.True(calls.TryTake(out (int, int, object, int) call, 5000), "no answer from the back end");
            return call;
        }
    }

    public class BridgeTests
    {
        BackEnd backEnd = new BackEnd();
        Recorder frontEnd = new Recorder();

        CmnetBridge bridge() => new CmnetBridge(frontEnd, backEnd.port);

        [Fact]
        public void getBringsIntAndString()
        {
            backEnd.values[(1, 2)] = 42;
            backEnd.values[(1, 3)] = "abcd";
            using CmnetBridge b = bridge();
            b.get(2, 1, 5);
            // The flags passed to get, here 5, come back unchanged with the value.
            Assert.Equal((2, 1, (object)42, 5), frontEnd.next());
            b.get(3, 1, -1);
            Assert.Equal((3, 1, (object)"abcd", -1), frontEnd.next());
        }

        [Fact]
        public void setThenGetBringsBackTheValue()
        {
            using CmnetBridge b = bridge();
            b.set(7, 2, 258, 0);
            Assert.Equal((7, 2, (object)258, 0), frontEnd.next());
            b.get(7, 2, 0);
            Assert.Equal((7, 2, (object)258, 0), frontEnd.next());
        }

        [Fact]
        public void linkListGivesMarkerThenEachId()
        {
            backEnd.links.AddRange(new[] { 300, 9 });
            using CmnetBridge b = bridge();
            b.get(4, 255, 0);
            // A link list opens with value 0 and flags -1, followed by each id with flags 0.
            Assert.Equal((4, 255, (object)0, -1), frontEnd.next());
            Assert.Equal((4, 255, (object)300, 0), frontEnd.next());
            Assert.Equal((4, 255, (object)9, 0), frontEnd.next());
            backEnd.links.Clear();
            b.get(4, 255, 0);
            // With no links, a single value of -1 with flags -1 is expected.
            Assert.Equal((4, 255, (object)-1, -1), frontEnd.next());
        }

        [Fact]
        public void noAnswerReachesFrontEndAfterDispose()
        {
            backEnd.values[(1, 2)] = 42;
            CmnetBridge b = bridge();
            b.Dispose();
            b.get(2, 1, 0);
            Assert.False(frontEnd.calls.TryTake(out _, 500));
        }

        [Fact]
        public void readerEndsQuietlyWhenNoBackEndListens()
        {
            int port;
            // Binding and then releasing the port leaves a port number with nothing listening on
            // it.
            using (UdpClient gone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)gone.Client.LocalEndPoint).Port;
            using CmnetBridge b = new CmnetBridge(frontEnd, port);
            b.get(2, 1, 0);
            // The pause gives any failure from the unanswered request time to surface.
            Thread.Sleep(300);
        }
    }
}
