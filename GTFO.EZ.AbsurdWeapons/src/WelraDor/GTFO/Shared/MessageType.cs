/*
 * Four kinds of message, with fixed values 0 to 3.
 */
namespace WelraDor.GTFO.Shared;

internal enum MessageType
{
    Warden = 0,
    EventLog = 1,
    Center = 2,
    Subtitle = 3
}
