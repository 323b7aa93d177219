/*
 * Flags enum of drive alarm conditions, one bit each across the low sixteen bits, so several
 * alarms can combine in one value; None, zero, means no alarm bit is set.
 */
using System;

namespace AppliedMotionManager.Models
{
    [Flags]
    public enum AppliedMotionAlarmStatus
    {
        None = 0,
        PositionLimit = 1 << 0,
        CcwLimit = 1 << 1,
        CwLimit = 1 << 2,
        OverTemp = 1 << 3,
        InternalVoltage = 1 << 4,
        OverVoltage = 1 << 5,
        UnderVoltage = 1 << 6,
        OverCurrent = 1 << 7,
        OpenMotorWinding = 1 << 8,
        BadEncoder = 1 << 9,
        CommError = 1 << 10,
        BadFlash = 1 << 11,
        NoMove = 1 << 12,
        CurrentFoldback = 1 << 13,
        BlankQsegment = 1 << 14,
        NVMemoryDoubleError = 1 << 15
    }
}
