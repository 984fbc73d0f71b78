/*
 * Names four message kinds with fixed numbers, Warden 0 through Subtitle 3.
 */
namespace WelraDor.GTFO.Shared;

internal enum MessageType
{
    Warden = 0,
    EventLog = 1,
    Center = 2,
    Subtitle = 3,
}
