/*
 * Two rotation directions stored in a byte; Clockwise is zero.
 */
namespace AppliedMotionManager.Models
{
    public enum MotorDirection : byte
    {
        Clockwise,
        CounterClockwise
    }
}
