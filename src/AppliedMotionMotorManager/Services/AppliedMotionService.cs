/*
 * Opens and closes Applied Motion motors for the hardware device framework. OpenDevice builds the
 * controller for the descriptor's motor type and initializes it on the descriptor's IP. When the
 * descriptor is enabled, it then connects, raises OnDeviceConnected and applies a start-up
 * configuration: default protocol, jog off, motor on, then motor and jog speed, acceleration and
 * deceleration from the static initial values. KillDevice stops and disconnects a controller.
 * Failures inside the open sequence are logged and reported through OnDeviceOpenError, and the
 * controller is still returned.
 */
using System;
using System.Runtime.Versioning;
using AppliedMotionManager.Descriptor;
using AppliedMotionManager.Devices;
using IDEA.CommonModels;
using IDEA.Extensions;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services;
using Serilog;

namespace AppliedMotionManager.Services
{
    /// <summary>
    /// The Windows-only marker makes the platform analyzer warn callers built for other platforms.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class AppliedMotionService : DeviceService<AppliedMotionControllerBase, AppliedMotionMotorDescriptor>
    {
        #region Public constants

        /// <summary>
        ///     Initial motor state enable/disable
        /// </summary>
        public static readonly bool InitialMotorState = true;

        /// <summary>
        ///     Initial jog enable/disable
        /// </summary>
        public static readonly bool InitialJogState = false;

        /// <summary>
        ///     Initial motor velocity in rps.
        /// </summary>
        public static readonly double InitialVelocityInRps = 1;

        /// <summary>
        ///     Initial motor acceleration in rev/s^2
        /// </summary>
        public static readonly double InitialAccelInRpss = 50;

        /// <summary>
        ///     Initial motor deceleration in rev/s^2
        /// </summary>
        public static readonly double InitialDecelInRpss = 50;

        #endregion

        #region Public Methods

        public override event EventHandler? OnDeviceOpenError;

        /// <summary>
        /// Handlers added here are discarded, so subscribers to this event are never called.
        /// </summary>
        public override event EventHandler OnDeviceCloseError
        {
            add
            {
            }
            remove
            {
            }
        }

        public override event EventHandler? OnDeviceConnected;

        public override event EventHandler? OnDeviceDisconnected;

        public override HardwareDeviceType DeviceType => HardwareDeviceType.AppliedMotionsMotor;

        #endregion

        #region Constructors

        public AppliedMotionService()
        {
        }

        /// <summary>
        /// Missing connection data and an unsupported motor type throw before the try block, so
        /// they reach the caller instead of OnDeviceOpenError.
        /// </summary>
        protected override AppliedMotionControllerBase? OpenDevice(AppliedMotionMotorDescriptor devDesc)
        {
            var conn =
                devDesc
                    .Connection
                ?? throw new InvalidOperationException("TCP Connection data is null for applied motion motor.");

            var motor = GenerateMotorBaseObject(devDesc) ??
                        throw new InvalidOperationException("Could not initialize a valid motor.");

            // This only logs a warning; Initialize below receives just the IP, so the descriptor's
            // port is not passed on.
            if (conn.Port != AppliedMotionControllerBase.DesignedPort)
            {
                Log.Warning(
                    "Applied motion motors has a defined port. Given port {InputPort} will be overridden with the correct one ({ValidPort}).",
                    conn.Port, AppliedMotionControllerBase.DesignedPort
                );
            }

            motor.Name = devDesc.Name ?? String.Empty;

            try
            {
                //Initialize communication channel
                motor.Initialize(ip: conn.IPAddress);

                // A disabled descriptor yields an initialized but unconnected controller with no
                // initial state applied.
                if (devDesc.Enabled)
                {
                    //Try to connect.
                    motor.Connect(blocking: true);

                    // The event is raised before SetInitialState, so handlers see the motor before
                    // its states and speeds are configured.
                    OnDeviceConnected?.Invoke(this, new DeviceOpenedEventArgs(motor));

                    Log.Information(
                        "Applied motion motor[{LastIndex}] (Dev:{IpAddress}) connected.",
                        LastIndex, motor.IP
                    );
                    
                    //Establish initial state and shut down motor until further use.
                    SetInitialState(motor);
                }

                return motor;
            }
            catch (Exception ex)
            {
                // The error is logged and raised as an event rather than rethrown.
                Log.Error(ex, "Applied motion motor open device error. Ip: {IP}.", conn.IPAddress);
                OnDeviceOpenError?.Invoke(this,
                    new DeviceErrorEventArgs(
                        "Applied motion motor open device error. Ip: " + conn.IPAddress + ".", ex));
                // The controller is returned even after a failure, so the caller may hold one that
                // is not connected.
                return motor;
            }
        }

        protected override void KillDevice(AppliedMotionControllerBase device)
        {
            try
            {
                // If StopAll throws, Disconnect is skipped and the error is only logged.
                device.StopAll();
                device.Disconnect();
            }
            catch (Exception ex)
            {
                Log.Error(
                    ex,
                    "Could not kill applied motion motor '{Type}' with IP: {Ip}",
                    device.DeviceType, device.IP
                );
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Only TSM23X3BIP is mapped; any other type throws InvalidOperationException, which
        /// OpenDevice lets escape.
        /// </summary>
        private static AppliedMotionControllerBase GenerateMotorBaseObject(AppliedMotionMotorDescriptor devDesc)
        {
            if (devDesc is null)
                throw new ArgumentNullException(nameof(devDesc));

            AppliedMotionControllerBase instance;
            
            // Factory pattern
            if (devDesc.MotorType == AppliedMotionManager.Enums.AppliedMotionMotorType.TSM23X3BIP)
            {
                instance = new AppliedMotionTSM23X3BIP();
            }
            else
            {
                throw new InvalidOperationException($"Motor type {devDesc.MotorType} not supported");
            }

            return instance;
        }

        /// <summary>
        ///     Sets an initial state to motor on creation. <br />
        ///     The state establish the initial protocol, jog and motor states,
        ///     as well as the initial velocity and acceleration/decel values.
        /// </summary>
        /// <param name="motor"></param>
        /// <exception cref="ArgumentNullException"></exception>
        private static void SetInitialState(AppliedMotionControllerBase motor)
        {
            if (motor is null)
                throw new ArgumentNullException(nameof(motor));

            // Each helper catches and logs its own errors, so one failing step does not stop the
            // steps after it.
            SetInitialProtocol(motor);

            SetInitialJogState(motor);

            SetInitialMotorState(motor);

            SetInitialSpeedAccelValues(motor);
        }

        /// <summary>
        /// Errors are logged with the motor's IP and swallowed.
        /// </summary>
        private static void SetInitialProtocol(AppliedMotionControllerBase motor)
        {
            try
            {
                motor.SetDefaultProtocol();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred setting default protocol to motor with IP {IP}", motor.IP);
            }
        }

        private static void SetInitialMotorState(AppliedMotionControllerBase motor)
        {
            try
            {
                // InitialMotorState is true, so this enables the motor.
                motor.SetMotorState(InitialMotorState);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred enabling motor with IP {IP}", motor.IP);
            }
        }

        private static void SetInitialJogState(AppliedMotionControllerBase motor)
        {
            try
            {
                // InitialJogState is false, so jog is turned off.
                motor.SetJogState(InitialJogState);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred disabling jog to motor with IP {IP}", motor.IP);
            }
        }

        private static void SetInitialSpeedAccelValues(AppliedMotionControllerBase motor)
        {
            try
            {
                // One try block covers all six writes, so the first failure skips the rest. The
                // jog settings reuse the motor values of 1 rps and 50 rev/s².
                motor.SetMotorSpeed(InitialVelocityInRps);
                motor.SetMotorAccel(InitialAccelInRpss);
                motor.SetMotorDecel(InitialDecelInRpss);

                motor.SetJogSpeed(InitialVelocityInRps);
                motor.SetJogAccel(InitialAccelInRpss);
                motor.SetJogDecel(InitialDecelInRpss);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred setting initial velocity and acceleration.");
            }
        }

        #endregion
    }
}
