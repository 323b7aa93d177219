/*
 * Converts distances between whole steps and millimeters and exposes per-revolution figures;
 * implementers must also support Clone.
 */
using System;

namespace AppliedMotionManager.Models
{
    public interface IMotorDistanceConverter : ICloneable
    {
        int StepsPerRevolution { get; }
        double MillimetersPerRevolution { get; }

        double ToMillimeters(int steps);
        int ToSteps(double millimeters);
    }
}
