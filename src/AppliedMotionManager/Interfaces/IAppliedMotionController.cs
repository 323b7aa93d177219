/*
 * Declares the contract for one motor drive reached by IP address. It extends the shared device
 * interface with connection, jogging, positioning, homing, limit, parameter and status operations.
 * Positions are passed as MotorPosition values or as millimeters, and the distance converter
 * together with ToSteps and ToMillimeters translates between millimeters and whole steps. Status,
 * alarm and protocol queries return the flag enums below, and connection changes are announced
 * through two events.
 */
using IDEA.CommonModels.Interfaces;
using AppliedMotionManager.Models;
using AppliedMotionManager.Events;

namespace AppliedMotionManager.Interfaces
{
    public interface IAppliedMotionController : IDevice
    {
        string IP { get; }
        bool BackgroundTaskTerminated { get; }
        Enums.AppliedMotionMotorType MotorType { get; }
        IMotorDistanceConverter DistanceConverter { get; }

        event MotorConnected OnMotorConnected;
        event MotorDisconnected OnMotorDisconnected;
        void Initialize(string ip);
        bool CanMoveInDirection(MotorDirection direction);
        void Connect(bool blocking = false);
        void Disconnect();
        void DisableJog();
        void EnableJog();
        void SetJogState(bool state);
        /// <summary>
        /// The direction is nullable and defaults to null, so a jog can be started without naming
        /// one; SetJogDirection sets a direction on its own.
        /// </summary>
        void StartJog(MotorDirection? direction = null);
        void StopJog();
        void DisableMotor();
        void EnableMotor();
        void SetMotorState(bool state);
        string GetFirmwareVersion();
        AppliedMotionAlarmStatus GetAlarmCode();
        MotorPosition GetCurrentPosition();
        AppliedMotionMotorProtocol GetCurrentProtocol();
        bool HasDefaultProtocol();
        void SetCurrentProtocol(AppliedMotionMotorProtocol desiredProtocol);
        void SetDefaultProtocol();
        IMotorDistanceConverter GetDistanceConverter();
        double GetJogAccel();
        double GetJogDecel();
        double GetJogSpeed();
        double GetMotorAccel();
        double GetMotorDecel();
        double GetMotorSpeed();
        MotorPosition GetSoftwareLimit(MotorDirection direction);
        AppliedMotionStatus GetStatusCode();
        MotorPosition GetStepsTarget();
        double GetValidVelocity(double revPerSecond);
        void GoToHome();
        void GoToLimitPosition(MotorDirection direction);
        bool InHome();
        bool InLimitPosition();
        bool IsJogging();
        bool IsMoving();
        bool IsAlarmed();
        bool IsHoming();
        bool IsFaulted();
        bool IsMotorEnabled();
        bool IsPositionWithinLimits(MotorPosition position);
        bool IsResponding();
        /// <summary>
        /// Takes the position by ref, so the implementation may change or replace the caller's own
        /// variable rather than a copy of it.
        /// </summary>
        void LoadConverterToPosition(ref MotorPosition position);
        void MoveDistance(MotorPosition position);
        void MoveToPosition(double millimeters);
        void MoveToPosition(MotorPosition position);
        void ResetAlarm();
        void ResetMotor();
        void SaveParametersToMemory();
        /// <summary>
        /// Jog settings are kept apart from the motor move settings below; speeds are in
        /// revolutions per second and accelerations in revolutions per second squared, as the
        /// parameter names say.
        /// </summary>
        void SetJogAccel(double revPerSecondSquared);
        void SetJogDecel(double revPerSecondSquared);
        void SetJogDirection(MotorDirection direction);
        void SetJogSpeed(double revPerSecond);
        void SetMotorAccel(double revPerSecondSquared);
        void SetMotorDecel(double revPerSecondSquared);
        void SetMotorSpeed(double revPerSecond);
        void SetPositionAsHome();
        void SetSoftwareLimitInSteps(MotorPosition position);
        void SetStepsTarget(MotorPosition position);
        void StopAll();
        void StopMove();
        double ToMillimeters(int steps);
        /// <summary>
        /// Returns an int, so a millimeter distance comes back as a whole number of steps.
        /// </summary>
        int ToSteps(double millimeters);
    }
}
