/*
 * Checks that record setters copy null-terminated byte strings into strings, and that null gives
 * an empty string. It also checks that logln writes its text, a space and the decimal value as one
 * line on standard error.
 */
using System;
using System.IO;
using Xunit;

namespace zenbetec.bridge.tests
{
    public unsafe class RecordTests
    {
        [Fact]
        public void settersTakeCStringsAndNullGivesEmpty()
        {
            ServiceRecord rec = new ServiceRecord();
            fixed (byte* name = "drv one\0"u8, ip = "127.0.0.1\0"u8)
            {
                rec.setName((sbyte*)name);
                rec.setIP((sbyte*)ip);
            }
            rec.setIP6(null);
            Assert.Equal("drv one", rec.name);
            Assert.Equal("127.0.0.1", rec.ip);
            Assert.Equal("", rec.ip6);
        }

        [Fact]
        public void loglnWritesTextAndDecimalValue()
        {
            StringWriter err = new StringWriter();
            TextWriter old = Console.Error;
            // Standard error is redirected to capture the line, and the finally block restores it
            // even if the test fails.
            Console.SetError(err);
            try
            {
                using CmnetBridge bridge = new CmnetBridge(null, 9);
                fixed (byte* dbg = "count\0"u8) bridge.logln((sbyte*)dbg, 26);
            }
            finally
            {
                Console.SetError(old);
            }
            Assert.Equal("count 26" + Environment.NewLine, err.ToString());
        }
    }
}
