/*
 * Callback signatures for motor connect and disconnect notifications, giving the peer address and
 * port.
 */
namespace AppliedMotionManager.Events
{
    public delegate void MotorConnected(string ip, int port);

    public delegate void MotorDisconnected(string ip, int port);
}
