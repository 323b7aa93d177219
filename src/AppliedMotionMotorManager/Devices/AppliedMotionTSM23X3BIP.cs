/*
 * Supplies the TSM23X3BIP model's values to the shared controller base: its motor type, a
 * step/millimeter converter, and its acceleration (rev/s²) and velocity (rev/s) bounds.
 */
using AppliedMotionManager.Enums;
using AppliedMotionManager.Models;

namespace AppliedMotionManager.Devices
{
    public class AppliedMotionTSM23X3BIP : AppliedMotionControllerBase
    {
        /// <summary>
        /// A new converter is built on every read of this property.
        /// </summary>
        public override IMotorDistanceConverter DistanceConverter => new TSM23X3BIPDistanceConverter();
        public override AppliedMotionMotorType MotorType => AppliedMotionMotorType.TSM23X3BIP;
        protected override double MinAccelInRpss => 0.167;
        protected override double MaxAccelInRpss => 5461.167;
        protected override double MinMotorVelocityInRps => 0.0042;
        protected override double MaxMotorVelocityInRps => 60;
    }
}
