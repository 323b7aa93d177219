/*
 * Tracks a motor's position relative to home as a non-negative step count plus a direction, and
 * SignedSteps folds the two into one number with clockwise positive. Each step-changing mutation
 * ends in ValidateDirection, which flips the direction when a move crosses home, keeps the count
 * non-negative and resets zero to clockwise. An optional distance converter lets callers set,
 * move, read and compare positions in millimeters. Those methods throw InvalidOperationException
 * until a converter is loaded through a constructor, CreateDistanceParser or LoadDistanceParser.
 */
using System;

namespace AppliedMotionManager.Models
{
    public class MotorPosition : IEquatable<MotorPosition>
    {
        #region Constants

        /// <summary>
        ///     Constant that determines the motor control initial steps.
        /// </summary>
        private const int HomeSteps = 0;

        /// <summary>
        ///     Constant that determines the motor initial direction.
        /// </summary>
        private const MotorDirection HomeDirection = MotorDirection.Clockwise;

        #endregion

        #region Properties

        /// <summary>
        ///     Unsigned-steps relative to home position.
        /// </summary>
        public int UnsignedSteps { get; private set; } = HomeSteps;

        /// <summary>
        ///     Direction relative to home positioning.
        /// </summary>
        public MotorDirection Direction { get; private set; } = HomeDirection;

        /// <summary>
        /// Example: 20 steps counter-clockwise gives -20, and 20 steps clockwise gives 20.
        /// </summary>
        public int SignedSteps => Direction == MotorDirection.Clockwise ? UnsignedSteps : -UnsignedSteps;

        /// <summary>
        ///     Converter between millimeters-steps.
        /// </summary>
        public IMotorDistanceConverter? DistanceParser { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// SetToHome runs before the converter is stored; the other constructors chain here first
        /// and then apply their own position.
        /// </summary>
        public MotorPosition(IMotorDistanceConverter? distanceParser = null)
        {
            SetToHome();
            DistanceParser = distanceParser;
        }

        public MotorPosition(int steps, IMotorDistanceConverter? distanceParser = null)
            : this(distanceParser)
        {
            SetPosition(steps);
        }

        public MotorPosition(int steps, MotorDirection direction, IMotorDistanceConverter? distanceParser = null)
            : this(distanceParser)
        {
            SetPosition(steps, direction);
        }

        public static MotorPosition CreateDistanceParser(double millimeters, MotorDirection direction,
            IMotorDistanceConverter distanceParser)
        {
            if (distanceParser == null) throw new ArgumentNullException(nameof(distanceParser));

            // The instance is built without a converter and the checked one is loaded before any
            // millimeter call; the millimeter value reaches whole steps through the converter's
            // conversion.
            var position = new MotorPosition(distanceParser: null);
            position.LoadDistanceParser(distanceParser);
            position.SetPositionInmm(millimeters, direction);

            return position;
        }

        #endregion

        #region Public methods

        public void LoadDistanceParser(IMotorDistanceConverter distanceParser)
        {
            DistanceParser = distanceParser ?? throw new ArgumentNullException(nameof(distanceParser));
        }

        /// <summary>
        /// Millimeters are converted to steps and then counted along the current direction, exactly
        /// as MovePosition(int) does.
        /// </summary>
        public void MovePositionInmm(double millimeters)
        {
            ValidateParser();
            MovePosition(DistanceParser!.ToSteps(millimeters));
        }

        public void MovePositionInmm(double millimeters, MotorDirection direction)
        {
            ValidateParser();
            MovePosition(DistanceParser!.ToSteps(millimeters), direction);
        }

        public void SetPositionInmm(double millimeters)
        {
            ValidateParser();
            SetPosition(DistanceParser!.ToSteps(millimeters));
        }

        public void SetPositionInmm(double millimeters, MotorDirection direction)
        {
            ValidateParser();
            SetPosition(DistanceParser!.ToSteps(millimeters), direction);
        }

        public double GetUnsignedMillimeters()
        {
            ValidateParser();
            return DistanceParser!.ToMillimeters(UnsignedSteps);
        }

        public double GetSignedMillimeters()
        {
            ValidateParser();
            return DistanceParser!.ToMillimeters(SignedSteps);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// This is the guard shared by every millimeter method; the null-forgiving operators that
        /// follow it rely on this check.
        /// </summary>
        private void ValidateParser()
        {
            if (DistanceParser == null)
                throw new InvalidOperationException("Cannot receive millimeters as distance. No distance parser has been loaded yet.");
        }

        #endregion

        /// <summary>
        ///     This method adds the given steps to motor position.
        /// </summary>
        /// <param name="steps"></param>
        public void MovePosition(int steps)
        {
            // Steps count along the current direction, not clockwise. At 10 counter-clockwise, +5
            // gives 15 counter-clockwise. At 10 clockwise, -30 gives -20, which ValidateDirection
            // turns into 20 counter-clockwise.
            UnsignedSteps += steps;
            ValidateDirection();
        }

        /// <summary>
        ///     This method adds the given steps considering the given direction.
        /// </summary>
        /// <param name="steps"></param>
        /// <param name="direction"></param>
        public void MovePosition(int steps, MotorDirection direction)
        {
            // A zero move returns early and leaves both the count and the direction untouched.
            if (steps == 0) return;

            if (steps < 0) // Negative steps has no meaning and are repaired by changing direction parameter
                steps = -steps;

            // A move in the same direction adds and one in the opposite direction subtracts: at 10
            // clockwise, 30 counter-clockwise gives -20, which is then flipped to 20
            // counter-clockwise.
            UnsignedSteps += (direction == Direction ? steps : -steps);

            ValidateDirection();
        }

        /// <summary>
        ///     Determines if the motor has reached the home position.
        /// </summary>
        /// <returns></returns>
        public bool InHome()
        {
            return UnsignedSteps == HomeSteps;
        }

        /// <summary>
        ///     Sets the opposite direction to the current one.
        /// </summary>
        public void SetOppositeDirection()
        {
            // This does not run ValidateDirection, so calling it at home leaves a
            // counter-clockwise position of zero steps.
            Direction = GetOppositeDirection();
        }

        /// <summary>
        ///     Sets the position to the home steps and direction.
        /// </summary>
        public void SetToHome()
        {
            SetPosition(HomeSteps, HomeDirection);
        }

        /// <summary>
        ///     Sets controller position to the given values
        /// </summary>
        public void SetPosition(int steps, MotorDirection direction)
        {
            Direction = direction;
            // The sign of steps is dropped, so a non-zero count keeps the given direction: (-5,
            // Clockwise) stores 5 clockwise. Math.Abs throws OverflowException for int.MinValue.
            UnsignedSteps = Math.Abs(steps);

            ValidateDirection();
        }

        /// <summary>
        ///     Sets controller position to the given values
        /// </summary>
        public void SetPosition(int steps)
        {
            // Unlike the two-argument form, a negative value here flips the current direction:
            // from clockwise, -5 becomes 5 counter-clockwise.
            UnsignedSteps = steps;

            ValidateDirection();
        }

        /// <summary>
        ///     Checks if direction is adequate.
        /// </summary>
        private void ValidateDirection()
        {
            // Zero is normalized to clockwise, so positions set or moved to home share one
            // direction.
            if (UnsignedSteps == 0)
            {
                Direction = MotorDirection.Clockwise;
                return;
            }

            // A negative count means the position crossed home. Flipping the direction and taking
            // the magnitude moves the sign into Direction.
            if (UnsignedSteps < 0)
            {
                SetOppositeDirection();
                UnsignedSteps = Math.Abs(UnsignedSteps);
            }
        }

        private MotorDirection GetOppositeDirection()
        {
            return Direction == MotorDirection.Clockwise ? MotorDirection.CounterClockwise : MotorDirection.Clockwise;
        }

        public bool Equals(MotorPosition? other)
        {
            if (other is null)
                return false;

            // The converter plays no part in this equality.
            return Direction == other.Direction && SignedSteps == other.SignedSteps;
        }

        public bool EqualsWithTolerance(MotorPosition otherPosition, double millimetersTolerance)
        {
            // Both converters must be present and of the same runtime type, otherwise
            // InvalidOperationException is thrown; each side is converted with its own converter.
            if (DistanceParser is null || otherPosition.DistanceParser is null || DistanceParser.GetType() != otherPosition.DistanceParser.GetType())
                throw new InvalidOperationException("Cannot compare both position with tolerance. Distance converter must be filled and of the same type.");

            var thisPosition = GetSignedMillimeters();
            var otherPos = otherPosition.GetSignedMillimeters();

            // The bounds are inclusive: with the other position at 9.5 mm and a tolerance of 0.5,
            // values from 9.0 through 10.0 mm are equal.
            return thisPosition >= otherPos - millimetersTolerance &&
                   thisPosition <= otherPos + millimetersTolerance;
        }

        public bool LessThanWithTolerance(MotorPosition otherPosition, double millimetersTolerance)
        {
            if (DistanceParser is null || otherPosition.DistanceParser is null || DistanceParser.GetType() != otherPosition.DistanceParser.GetType())
                throw new InvalidOperationException("Cannot compare both position with tolerance. Distance converter must be filled and of the same type.");

            var thisPosition = GetSignedMillimeters();
            var otherPos = otherPosition.GetSignedMillimeters();

            // The comparison is strict: with the other at 10 mm and a tolerance of 0.5, 9.5 mm is
            // not less. A value inside the band is therefore neither less nor greater.
            return thisPosition < otherPos - millimetersTolerance;
        }

        public bool GreaterThanWithTolerance(MotorPosition otherPosition, double millimetersTolerance)
        {
            if (DistanceParser is null || otherPosition.DistanceParser is null || DistanceParser.GetType() != otherPosition.DistanceParser.GetType())
                throw new InvalidOperationException("Cannot compare both position with tolerance. Distance converter must be filled and of the same type.");

            var thisPosition = GetSignedMillimeters();
            var otherPos = otherPosition.GetSignedMillimeters();

            // This mirrors LessThanWithTolerance: only values above the other position plus the
            // tolerance count as greater.
            return thisPosition > otherPos + millimetersTolerance;
        }
    }
}
