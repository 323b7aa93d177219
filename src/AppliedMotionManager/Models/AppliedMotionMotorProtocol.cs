/*
 * Flags enum of protocol option bits, one per value from 1 to 128; All is ~0, so it also sets bits
 * no member names.
 */
using System;

namespace AppliedMotionManager.Models
{
    [Flags]
    public enum AppliedMotionMotorProtocol
    {
        None = 0,
        StandardSCL = 1,
        Address = 2,
        Acknowledge = 4,
        Checksum = 8,
        ThreeDigitRegister = 16,
        ChecksumType = 32,
        ModbusMode = 64,
        FullDuplex = 128,
        All = ~0
    }
}
