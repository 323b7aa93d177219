/*
 * Records where a conveyor target length comes from: either a data provider or a fixed distance in
 * millimeters. The constructor is private, so which one applies depends on the factory method that
 * is called.
 */
using IDEA.CommonModels.Interfaces;

namespace AppliedMotionManager.Models
{
    public class ConveyorTargetLengthProvider
    {
        private ConveyorTargetLengthProvider(ITEModelDataProvider? provider, double distanceInMillimeters)
        {
            TEDataProvider = provider;
            DistanceInMillimeters = distanceInMillimeters;
        }

        public static ConveyorTargetLengthProvider Create(ITEModelDataProvider provider)
        {
            return new ConveyorTargetLengthProvider(provider, 0);
        }
        
        public static ConveyorTargetLengthProvider Create(double distanceInMillimeters)
        {
            return new ConveyorTargetLengthProvider(null, distanceInMillimeters);
        }


        /// <summary>
        /// True only when a non-null provider was given. A null passed to the provider overload
        /// also yields false here, with the distance left at 0.
        /// </summary>
        public bool UseTEProvider => TEDataProvider is not null;
        public ITEModelDataProvider? TEDataProvider { get; }
        public double DistanceInMillimeters { get; }
    }
}
