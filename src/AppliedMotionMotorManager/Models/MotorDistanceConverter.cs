/*
 * Base class for converting between motor steps and millimeters; subclasses supply the steps and
 * millimeters per revolution.
 */
using System;

namespace AppliedMotionManager.Models
{
    public abstract class MotorDistanceConverter : IMotorDistanceConverter, ICloneable
    {
        public abstract int StepsPerRevolution { get; }
        public abstract double MillimetersPerRevolution { get; }

        public double ToMillimeters(int steps)
        {
            return steps * MillimetersPerRevolution / StepsPerRevolution;
        }

        public int ToSteps(double millimeters)
        {
            // The cast truncates toward zero: with 200 steps and 10 mm per revolution, 1.27 mm
            // gives 25.4, which becomes 25 steps.
            return (int)(millimeters * StepsPerRevolution / MillimetersPerRevolution);
        }

        public abstract object Clone();
    }
}
