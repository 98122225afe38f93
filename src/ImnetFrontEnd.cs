/*
 * Receives what the bridge decodes; CmnetBridge calls only set, passing arg as a boxed int or a
 * string.
 */
namespace zenbetec.bridge
{
    public interface ImnetFrontEnd
    {
        void systemChanged(int ch, int prop, int value);
        void systemError(int ch, int type, int err, string desc);
        void get(int p, int ch, int flags);
        void dataPresent(int chBlock, long ioMask);
        void set(int p, int ch, object arg, int flags);
        void addChannel(ServiceRecord channel);
    }
}
