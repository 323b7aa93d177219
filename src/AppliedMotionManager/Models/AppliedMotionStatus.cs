/*
 * Flags enum of drive status bits, one per state across the low sixteen bits, so one value can
 * hold several states at once; no member is zero.
 */
using System;

namespace AppliedMotionManager.Models
{
    [Flags]
    public enum AppliedMotionStatus
    {
        MotorEnabled = 1 << 0,
        Sampling = 1 << 1,
        DriveFaulted = 1 << 2,
        InPosition = 1 << 3,
        Moving = 1 << 4,
        Jogging = 1 << 5,
        Stopping = 1 << 6,
        WaitingInput = 1 << 7,
        Saving = 1 << 8,
        Alarmed = 1 << 9,
        Homing = 1 << 10,
        Waiting = 1 << 11,
        WizardRunning = 1 << 12,
        CheckingEncoder = 1 << 13,
        QProgramRunning = 1 << 14,
        Initializing = 1 << 15
    }
}
