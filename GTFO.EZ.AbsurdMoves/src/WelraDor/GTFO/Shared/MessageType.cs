/*
 * Lists four message kinds, valued 0 to 3 in declaration order.
 */
namespace WelraDor.GTFO.Shared
{
    internal enum MessageType
    {
        Warden,
        EventLog,
        Center,
        Subtitle
    }
}
