/*
 * Drives an Applied Motion motor over TCP by sending SCL text commands inside a two-byte header
 * and a carriage-return trailer. Initialize creates the socket client, and its connect event marks
 * the device connected, writes the default protocol and starts a thread that queries the alarm
 * code every 2.5 s until Disconnect stops and joins it. Each motor query or setting goes through
 * SendReceive, which holds one lock across a whole send, decode and retry exchange. Requests from
 * callers and the keep-alive thread therefore never overlap on the socket. Limits, targets and
 * positions are read from the drive on each call rather than cached, and millimetre values are
 * converted with the subclass's distance converter.
 */
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using AppliedMotionManager.Events;
using AppliedMotionManager.Interfaces;
using AppliedMotionManager.Models;
using IDEA.Comm.Net.Enums;
using IDEA.Comm.Net.Sockets;
using IDEA.CommonModels;
using IDEA.Extensions;
using IDEA.Hardware.Devices;
using AppliedMotionManager.Enums;
using AppliedMotionManager.Descriptor;
using IDEA.Hardware;

namespace AppliedMotionManager.Devices
{
    /// <summary>
    /// Subclasses supply MotorType, the DistanceConverter and the velocity and acceleration bounds
    /// used to clamp every speed and acceleration setting.
    /// </summary>
    public abstract class AppliedMotionControllerBase : Device,
        IAppliedMotionController
    {
        /// <summary>
        /// Held for a full request and its response reads, so a reply can't be taken by a different
        /// caller's command.
        /// </summary>
        private readonly Lock _sync = new();
        /// <summary>
        /// Stays null until Initialize runs, so Connect and any command need Initialize first.
        /// </summary>
        protected Client? _client;
        /// <summary>
        /// Created on each connect event and joined by Disconnect.
        /// </summary>
        protected Thread? KeepAliveThread;

        public override HardwareDeviceType DeviceType => HardwareDeviceType.AppliedMotionsMotor;

        protected const char AckResponse = '%';
        protected const char EndOfCommand = '\r';
        /// <summary>
        /// Every outgoing frame starts with these two bytes, and DecodeResponse rejects any reply
        /// that doesn't start with them.
        /// </summary>
        protected const byte FirstByteCommand = 0x00;
        protected const byte SecondByteCommand = 0x07;
        /// <summary>
        /// A reply body equal to this marks the drive as buffered, which makes SendReceive re-read
        /// instead of parsing.
        /// </summary>
        protected const string BufferedResponseStr = "*";

        /// <summary>
        /// Written on every connect event and compared against by HasDefaultProtocol.
        /// </summary>
        protected const AppliedMotionMotorProtocol DefaultProtocol =
            AppliedMotionMotorProtocol.StandardSCL | AppliedMotionMotorProtocol.Acknowledge;

        public static readonly int DesignedPort = 7776;

        /// <summary>
        /// Time in milliseconds before the next command is sent.
        /// </summary>
        private const int DelayBetweenCommandsInMilliseconds = 10;

        /// <summary>
        /// All three timings are in milliseconds.
        /// </summary>
        private const int GeneralCommandTimeout = 300;
        /// <summary>
        /// When a reply is buffered or belongs to another command, up to 5 extra reads of 100 ms
        /// each are made. A bad exchange can take about 500 ms more than the first timeout.
        /// </summary>
        private const int ReadCommandRetries = 5;
        private const int ReadRetriesTimeout = 100;

        private const string SaveParametersCommand = "SA";
        private const string ProtocolCommand = "PR";
        private const string RevisionVersionCommand = "RV";
        private const string MotorEnableCommand = "ME";
        private const string MotorDisableCommand = "MD";
        private const string StopAndKillCommand = "SK";
        private const string StopMoveCommand = "SM";
        private const string AlarmCodeCommand = "AL";
        private const string StatusCodeCommand = "SC";
        private const string JogDisableCommand = "JD";
        private const string JogEnableCommand = "JE";
        private const string JogSpeedCommand = "JS";
        private const string JogAccelCommand = "JA";
        private const string JogDecelCommand = "JL";
        private const string StopJogCommand = "SJ";
        private const string CommenceJoggingCommand = "CJ";
        private const string RequestDistanceCommand = "DI";
        private const string MotorSpeedCommand = "VE";
        private const string MotorAccelCommand = "AC";
        private const string MotorDecelCommand = "DE";
        private const string FeedToLengthCommand = "FL";
        private const string FeedToPositionCommand = "FP";
        private const string MotorPositionCommand = "SP";
        private const string SwLimitClockwiseCommand = "LP";
        private const string SwLimitCounterClockwiseCommand = "LM";
        private const string EncoderPositionCommand = "EP";
        private const string AlarmResetCommand = "AR";
        private const string ResetMotorCommand = "RE";
        private const string FindHomeCommand = "FH";
        private const string DefineLimitsCommand = "DL";
        private const string RequestStatusCommand = "RS";

        /// <summary>
        /// Only commands listed here can be sent, and SendReceive throws for any other. The value
        /// is passed to DecodeResponse as verifyCommand. True means the reply must contain
        /// "CMD=value" and only the text after the equals sign is parsed. False means the whole
        /// reply body is parsed. A new command needs an entry here.
        /// </summary>
        private static readonly Dictionary<string, bool>
            _returnsCommandDic = new()
            {
                { "PR", true }, // Protocol.
                { "RV", true }, // Revision version.

                { "SK", false }, // Stop move & disable.
                { "SM", false }, // Stop move.
                { "SC", true }, // Status code.

                { "ME", false }, // Motor enable.
                { "MD", false }, // Motor disable.
                { "AL", true }, // Alarm code.
                { "AR", true }, // Alarm reset.
                { "RE", false }, // Reset driver.

                { "SP", true }, // Motor position.
                { "EP", true }, // Encoder position.

                { "JE", false }, // Jog enable.
                { "JD", false }, // Jog disable.
                { "JS", true }, // Jog speed.
                { "JA", true }, // Jog acceleration.
                { "JL", true }, // Jog deceleration.
                { "CJ", true }, // Commence jogging.
                { "SJ", false }, // Stop jogging.

                { "VE", true }, // Motor speed.
                { "AC", true }, // Motor acceleration.
                { "DE", true }, // Motor deceleration.

                { "DI", true }, // Request distance.

                { "FL", false }, // Feed to length.
                { "FP", false }, // Feed to position.

                { "LM", true }, // Software limit counter clockwise.
                { "LP", true }, // Software limit clockwise.

                { "SA", false }, // Save to rom.

                { "DL", true }, // Define limits.
                { "FH", false }, // Find home.

                { "RS", true } // Request status.
            };

        /// <summary>
        /// Bounds used by GetValidAcceleration and GetValidVelocity to clamp values before they are
        /// sent.
        /// </summary>
        protected virtual double MinAccelInRpss { get; }

        protected virtual double MaxAccelInRpss { get; }

        protected virtual double MinMotorVelocityInRps { get; }

        protected virtual double MaxMotorVelocityInRps { get; }

        /// <summary>
        /// Loop condition of the keep-alive thread: false only between a connect event and a
        /// disconnect event or Disconnect call.
        /// </summary>
        public bool BackgroundTaskTerminated { get; private set; }

        public string? IP { get; private set; }

        public abstract AppliedMotionMotorType MotorType { get; }

        public abstract IMotorDistanceConverter DistanceConverter { get; }

        /// <summary>
        /// Starts disconnected with the keep-alive flag set, so commands throw until the connect
        /// event fires.
        /// </summary>
        public AppliedMotionControllerBase()
        {
            IsConnected = false;
            BackgroundTaskTerminated = true;
        }

        /// <summary>
        /// Runs Disconnect during finalization, which may wait on the keep-alive thread's join.
        /// </summary>
        ~AppliedMotionControllerBase()
        {
            Disconnect();
        }

        // Tcp port 7776.
        public void Initialize(string ip)
        {
            // The IP can be assigned only once per instance, so a second call throws even with the
            // same address.
            if (!string.IsNullOrWhiteSpace(IP))
                throw new InvalidOperationException("IP is already assigned.");

            if (string.IsNullOrWhiteSpace(ip))
                throw new ArgumentException($"'{nameof(ip)}' cannot be null or whitespace.", nameof(ip));

            IP = ip;
            if (string.IsNullOrWhiteSpace(IP))
                throw new ArgumentException("Ip not initialized.");


            // The client is created but not connected. Its connect and disconnect events are what
            // set IsConnected and start or stop the keep-alive loop.
            _client = new Client(IP, DesignedPort, NetProtocols.Unknown);
            _client.OnSocketConnect += MotorOnConnected;
            _client.OnSocketDisconnect += MotorOnDisconnect;
        }

        /// <summary>
        /// IsConnected must be true before SetCurrentProtocol, because SendReceive throws when
        /// disconnected. If the protocol write throws, the keep-alive thread is not started and
        /// OnMotorConnected is not raised.
        /// </summary>
        private void MotorOnConnected(string ip, int port)
        {
            IsConnected = true;
            BackgroundTaskTerminated = false;

            Serilog.Log.Information("Applied motion motor has been connected to: {Ip}:{Port}.", ip, port);
            SetCurrentProtocol(DefaultProtocol);
            KeepAliveThread =
                new Thread(KeepAliveTasks) { IsBackground = true };
            KeepAliveThread.Start();
            OnMotorConnected?.Invoke(ip, port);
        }

        /// <summary>
        /// Clears the flags so the keep-alive loop exits after its current sleep. The thread is not
        /// joined here.
        /// </summary>
        private void MotorOnDisconnect(string ip, int port)
        {
            IsConnected = false;
            BackgroundTaskTerminated = true;

            Serilog.Log.Information("Applied motion motor has been disconnected to: {Ip}:{Port}.", ip, port);
            OnMotorDisconnected?.Invoke(ip, port);
        }

        /// <summary>
        /// Does nothing when already connected. Otherwise it passes the blocking choice to the
        /// client created by Initialize.
        /// </summary>
        public void Connect(bool blocking = false)
        {
            if (IsConnected)
                return;

            _client.Connect(blocking);
        }

        /// <summary>
        /// The flag is set before the join so the loop can end. The join can wait up to one 2.5 s
        /// sleep plus a command in progress. The socket is closed in finally, even if the join
        /// throws.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                BackgroundTaskTerminated = true;
                KeepAliveThread?.Join();
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Cannot disconnect from applied motion motor.");
            }
            finally
            {
                _client?.Disconnect();
            }
        }

        public void SaveParametersToMemory()
        {
            SendSetBasicCommand("SA", null, GeneralCommandTimeout);
        }

        /// <summary>
        /// A three-character reply is split after its first digit, so "107" becomes "1.07". Replies
        /// of any other length are returned unchanged.
        /// </summary>
        public string GetFirmwareVersion()
        {
            var firmware = SendGetCommandStr("RV", null, GeneralCommandTimeout);

            if (string.IsNullOrWhiteSpace(firmware))
                throw new InvalidOperationException("Could not get firmware version.");

            if (firmware.Length == 3)
                return $"{firmware[0]}.{firmware[1]}{firmware[2]}";

            return firmware;
        }

        /// <summary>
        /// Resets the motor driver.
        /// </summary>
        public void ResetMotor()
        {
            // Any failure sending RE is swallowed, including a missing or malformed reply, so
            // callers never see an error from this method.
            try
            {
                SendSetBasicCommand("RE", null, GeneralCommandTimeout);
            }
            catch (Exception)
            {
                /*ignored*/
            }
        }

        /// <summary>
        /// Any exception from the status query is reported as false, whether from being
        /// disconnected, a timeout or an unparsable reply.
        /// </summary>
        public bool IsResponding()
        {
            try
            {
                GetStatusCode();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public AppliedMotionAlarmStatus GetAlarmCode()
        {
            // The alarm reply is parsed as hexadecimal and cast to the flags enum.
            return (AppliedMotionAlarmStatus) SendGetHexCommand("AL", null, GeneralCommandTimeout);
        }

        /// <summary>
        /// Sends AR only when the status shows an alarm, then queries the status again. An alarm
        /// that is still active is only logged as a warning and never thrown.
        /// </summary>
        public void ResetAlarm()
        {
            if (!IsAlarmed())
                return;

            SendSetBasicCommand("AR", null, GeneralCommandTimeout);

            if (IsAlarmed())
                Serilog.Log.Warning("Alarm reset command has been sent, but the alarm is still active. " +
                                    "Check for alarm code details.");
        }

        public AppliedMotionStatus GetStatusCode()
        {
            return (AppliedMotionStatus) SendGetHexCommand("SC", null, GeneralCommandTimeout);
        }

        /// <summary>
        /// Each of these checks sends its own SC query, so testing several flags costs one round
        /// trip per flag.
        /// </summary>
        public bool IsJogging()
        {
            return GetStatusCode().HasFlag(AppliedMotionStatus.Jogging);
        }

        public bool IsMoving()
        {
            return GetStatusCode().HasFlag(AppliedMotionStatus.Moving);
        }

        public bool IsAlarmed()
        {
            return GetStatusCode().HasFlag(AppliedMotionStatus.Alarmed);
        }

        public bool IsHoming()
        {
            return GetStatusCode().HasFlag(AppliedMotionStatus.Homing);
        }

        public bool IsFaulted()
        {
            return GetStatusCode().HasFlag(AppliedMotionStatus.DriveFaulted);
        }

        public bool IsMotorEnabled()
        {
            return GetStatusCode().HasFlag(AppliedMotionStatus.MotorEnabled);
        }

        public void SetDefaultProtocol()
        {
            SetCurrentProtocol(DefaultProtocol);
        }

        public bool HasDefaultProtocol()
        {
            return GetCurrentProtocol() ==
                   DefaultProtocol;
        }

        public AppliedMotionMotorProtocol GetCurrentProtocol()
        {
            // The PR reply after "PR=" is parsed straight into the enum by the TryParse extension.
            return SendGetBasicCommand<AppliedMotionMotorProtocol>("PR", null, GeneralCommandTimeout);
        }

        public void SetCurrentProtocol(AppliedMotionMotorProtocol desiredProtocol)
        {
            // The protocol flags are sent as their integer value, written after the command
            // letters.
            SendSetBasicCommand("PR",
                new MotorParameters((int)desiredProtocol),
                GeneralCommandTimeout);
        }

        /// <summary>
        /// Stop the movement of the motor but keeps the drive enabled.
        /// </summary>
        public void StopMove()
        {
            // Goes through the response-reading path, so a reply must arrive and decode or the
            // call throws. StopAll does the same.
            SendGetCommandStr("SM", null, GeneralCommandTimeout);
        }

        public void StopAll()
        {
            SendGetCommandStr("SK", null, GeneralCommandTimeout);
        }

        public void SetMotorState(bool state)
        {
            if (state)
                EnableMotor();
            else
                DisableMotor();
        }

        /// <summary>
        /// A reply that contains '&amp;' is treated as the drive refusing to enable. The status is
        /// then read again to confirm the enable, and either failure throws.
        /// </summary>
        public void EnableMotor()
        {
            var msg = SendReceiveStr("ME", true, null, GeneralCommandTimeout);

            if (!string.IsNullOrEmpty(msg) && msg.Contains('&'))
                throw new InvalidOperationException(
                    "Could not enable drive current to motor. Check Servo Enable input (SI) for proper state.");

            if (!IsMotorEnabled())
                throw new InvalidOperationException("Motor enable command was sent but motor reports disabled state.");
        }

        public void DisableMotor()
        {
            // The reply value is ignored, and the status read afterwards decides success.
            _ = SendReceiveStr("MD", false, null, GeneralCommandTimeout);
            if (IsMotorEnabled())
                throw new InvalidOperationException("Motor disable command was sent but motor reports enabled state.");
        }

        public double GetMotorSpeed()
        {
            return SendGetBasicCommand<double>("VE", null, GeneralCommandTimeout);
        }

        public void SetMotorSpeed(double revPerSecond)
        {
            // The speed is clamped to the subclass bounds before sending. For example, with bounds
            // of 1 to 10 rps, a request for 12 sends 10. The getters return the drive's value
            // unclamped.
            SendSetBasicCommand("VE", new MotorParameters(GetValidVelocity(revPerSecond)), GeneralCommandTimeout);
        }

        public double GetMotorAccel()
        {
            return SendGetBasicCommand<double>("AC", null, GeneralCommandTimeout);
        }

        public void SetMotorAccel(double revPerSecondSquared)
        {
            SendSetBasicCommand("AC", new MotorParameters(GetValidAcceleration(revPerSecondSquared)), GeneralCommandTimeout);
        }

        public double GetMotorDecel()
        {
            return SendGetBasicCommand<double>("DE", null, GeneralCommandTimeout);
        }

        public void SetMotorDecel(double revPerSecondSquared)
        {
            SendSetBasicCommand("DE", new MotorParameters(GetValidAcceleration(revPerSecondSquared)), GeneralCommandTimeout);
        }

        /// <summary>
        /// Without a direction, jogging uses whatever sign the DI target already holds.
        /// </summary>
        public void StartJog(MotorDirection? direction = null)
        {
            if (direction != null)
                SetJogDirection(direction.Value);

            SendSetBasicCommand("CJ", null, GeneralCommandTimeout);
        }

        public void StopJog()
        {
            SendSetBasicCommand("SJ", null, GeneralCommandTimeout);
        }

        public void SetJogState(bool state)
        {
            if (state)
                EnableJog();
            else
                DisableJog();
        }

        public void EnableJog()
        {
            SendSetBasicCommand("JE", null, GeneralCommandTimeout);
        }

        public void DisableJog()
        {
            SendSetBasicCommand("JD", null, GeneralCommandTimeout);
        }

        /// <summary>
        /// Jog direction is set by rewriting the DI target with its current magnitude and the given
        /// direction. For example, a DI of -400 with Clockwise becomes 400 steps Clockwise. A zero
        /// target is raised to 1 so there is a value that can carry the direction.
        /// </summary>
        public void SetJogDirection(MotorDirection direction)
        {
            var steps = Math.Abs(SendGetBasicCommand<int>("DI", null, GeneralCommandTimeout));

            if (steps == 0)
                steps = 1;

            SetStepsTarget(new MotorPosition(steps, direction, DistanceConverter));
        }

        public double GetJogSpeed()
        {
            return SendGetBasicCommand<double>("JS", null, GeneralCommandTimeout);
        }

        public void SetJogSpeed(double revPerSecond)
        {
            SendSetBasicCommand("JS", new MotorParameters(GetValidVelocity(revPerSecond)), GeneralCommandTimeout);
        }

        public double GetJogAccel()
        {
            return SendGetBasicCommand<double>("JA", null, GeneralCommandTimeout);
        }

        public void SetJogAccel(double revPerSecondSquared)
        {
            SendSetBasicCommand("JA", new MotorParameters(GetValidAcceleration(revPerSecondSquared)),
                GeneralCommandTimeout);
        }

        public double GetJogDecel()
        {
            return SendGetBasicCommand<double>("JL", null, GeneralCommandTimeout);
        }

        public void SetJogDecel(double revPerSecondSquared)
        {
            SendSetBasicCommand("JL", new MotorParameters(GetValidAcceleration(revPerSecondSquared)),
                GeneralCommandTimeout);
        }

        public bool InHome()
        {
            // Might throw an exception if no steps are found.
            return GetCurrentPosition().UnsignedSteps == 0;
        }

        public MotorPosition GetCurrentPosition()
        {
            // SP is read as a signed step count and wrapped with this motor's converter.
            return new MotorPosition(SendGetBasicCommand<int>("SP", null, GeneralCommandTimeout), DistanceConverter);
        }

        public IMotorDistanceConverter GetDistanceConverter()
        {
            return (DistanceConverter.Clone() as IMotorDistanceConverter)!;
        }

        public void MoveToPosition(double millimeters)
        {
            // Millimetres are converted to steps with the subclass converter before the absolute
            // move.
            MoveToPosition(new MotorPosition(ToSteps(millimeters)));
        }

        /// <summary>
        /// Writes the absolute target into DI and then issues FP. DI is shared with MoveDistance
        /// and jog direction, so this overwrites them.
        /// </summary>
        public void MoveToPosition(MotorPosition position)
        {
            SetStepsTarget(position);
            SendSetBasicCommand("FP", null, GeneralCommandTimeout);
        }

        public void GoToHome()
        {
            // The position built from the converter alone is the home target. It is the same value
            // SetPositionAsHome writes to the position counters.
            var position = new MotorPosition(DistanceConverter);
            SetStepsTarget(position);
            SendSetBasicCommand("FP", null, GeneralCommandTimeout);
        }

        /// <summary>
        /// Move the motor until it reach a software limit for the given direction.
        /// </summary>
        public void GoToLimitPosition(MotorDirection direction)
        {
            // A limit of zero steps counts as unset, so moving to it throws instead of sending the
            // motor home.
            var position = GetSoftwareLimit(direction);

            if (!IsValidSwLimit(position))
                throw new InvalidOperationException($"Current software limit for direction {direction} is not valid.");

            MoveToPosition(position);
        }

        private static bool IsValidSwLimit(MotorPosition position)
        {
            return position.UnsignedSteps != 0;
        }

        /// <summary>
        /// Same as doing a homing mannually.
        /// </summary>
        public void SetPositionAsHome()
        {
            // Writes the same step count to both the encoder and motor position registers so the
            // two counters agree on the new home.
            var position = new MotorPosition(DistanceConverter);
            SendSetBasicCommand("EP", new MotorParameters(position.UnsignedSteps), GeneralCommandTimeout);
            SendSetBasicCommand("SP", new MotorParameters(position.UnsignedSteps),
                GeneralCommandTimeout);
        }

        public void MoveDistance(MotorPosition position)
        {
            // DI is written even for a zero distance, so the stored target changes although no FL
            // move is sent.
            SetStepsTarget(position);

            // No motion.
            if (position.UnsignedSteps == 0)
                return;

            SendSetBasicCommand("FL", null, GeneralCommandTimeout);
        }

        public MotorPosition GetStepsTarget()
        {
            return new MotorPosition(
                SendGetBasicCommand<int>("DI", null, GeneralCommandTimeout),
                DistanceConverter);
        }

        public void SetStepsTarget(MotorPosition position)
        {
            // Signed steps are sent, so the sign of DI carries the direction for FP, FL and
            // jogging.
            SendSetBasicCommand("DI", new MotorParameters(position.SignedSteps), GeneralCommandTimeout);
        }

        /// <summary>
        /// Moving in the direction opposite to the current position's side is always allowed.
        /// Moving in the same direction is allowed only while the current position is inside that
        /// side's software limit.
        /// </summary>
        public bool CanMoveInDirection(MotorDirection direction)
        {
            var position = GetCurrentPosition();

            // Different direction, safe to move.
            if (position.Direction != direction)
                return true;

            return IsPositionWithinLimits(position);
        }

        /// <summary>
        /// Determines if the motor has reached a software limit position.
        /// </summary>
        public bool InLimitPosition()
        {
            return !IsPositionWithinLimits(GetCurrentPosition());
        }

        /// <summary>
        /// Determines if the given position is within the software limits.
        /// </summary>
        public bool IsPositionWithinLimits(MotorPosition position)
        {
            // A position at zero steps, or a direction with a limit of 0, is always inside the
            // limits. Otherwise the step count must be strictly below the limit. For example, with
            // LP at 1000, 600 Clockwise is inside and 1000 is not. Each call sends one limit
            // query.
            if (position == null)
                throw new ArgumentNullException(nameof(position));

            // In Home.
            if (position.UnsignedSteps == 0)
                return true;

            var swLimit = GetSoftwareLimit(position.Direction).UnsignedSteps;

            // No limit to checked.
            if (swLimit == 0)
                return true;

            return swLimit > position.UnsignedSteps;
        }

        public MotorPosition GetSoftwareLimit(MotorDirection direction)
        {
            // Reads LP or LM according to the direction, so each direction has its own limit.
            return new MotorPosition(
                SendGetBasicCommand<int>(GetSoftwareLimitCommand(direction),
                    null, GeneralCommandTimeout),
                DistanceConverter);
        }

        /// <summary>
        /// Sets the software limit using the given step count on the applied motion motor.
        /// When calling <see cref="IsPositionWithinLimits"/>, positions that
        /// lower than the step counts are valid depending on motor direction, and positions that
        /// higher or equals to the current steps aren't going to be valid.
        /// </summary>
        public void SetSoftwareLimitInSteps(MotorPosition position)
        {
            // The command is chosen from the position's direction and the signed step count is
            // written, so one call sets only that side's limit.
            SendSetBasicCommand(
                GetSoftwareLimitCommand(position.Direction),
                new MotorParameters(position.SignedSteps),
                GeneralCommandTimeout);
        }
        #region Utils

        private static string GetSoftwareLimitCommand(MotorDirection direction)
        {
            // Any direction other than Clockwise maps to the counter-clockwise limit command.
            return direction == MotorDirection.Clockwise ? "LP" : "LM";
        }

        /// <summary>
        /// Sends the command expecting a hexa value as a response.
        /// </summary>
        private int SendGetHexCommand(string command, MotorParameters? parameters = null, int timeout = GeneralCommandTimeout)
        {
            // Parses the reply in base 16, so "1A" becomes 26. A non-hex reply throws a format
            // exception from Convert.
            return Convert.ToInt32(SendGetCommandStr(command, parameters, timeout), 16);
        }

        /// <summary>
        /// Sends the command expeting a raw string response.
        /// </summary>
        /// <param name="command">Command to send.</param>
        /// <param name="parameters">Parameters that are initialized with command type..</param>
        /// <param name="timeout">Max communication timeout.</param>
        /// <returns>Raw communication response.</returns>
        private string SendGetCommandStr(string command, MotorParameters? parameters = null, int timeout = GeneralCommandTimeout)
        {
            return SendReceiveStr(command, true, parameters, timeout);
        }

        /// <summary>
        /// Sends a stringfield command expeting a string response.
        /// </summary>
        /// <param name="command">Command to send.</param>
        /// <param name="parameters">Parameters that are initialized with command type..</param>
        /// <param name="timeout">Max communication timeout.</param>
        /// <returns>Primitive parsed response.</returns>
        private TValue SendGetBasicCommand<TValue>(string command, MotorParameters? parameters = null, int timeout = GeneralCommandTimeout)
        {
            return SendReceive<TValue>(command, true, parameters, timeout);
        }

        /// <summary>
        /// Sends with expectsResponse false, so only the reply framing is checked and any returned
        /// value is discarded.
        /// </summary>
        private void SendSetBasicCommand(string command, MotorParameters? parameters = null, int timeout = GeneralCommandTimeout)
        {
            SendReceiveStr(command, false, parameters, timeout);
        }

        private string SendReceiveStr(string command, bool expectsResponse, MotorParameters? parameters = null,
            int timeout = GeneralCommandTimeout)
        {
            // A null or blank decoded string is normalized to empty, so callers can test the text
            // without null checks.
            var rawResponse = SendReceive<string>(command, expectsResponse, parameters, timeout);

            if (string.IsNullOrWhiteSpace(rawResponse))
                return string.Empty;

            return rawResponse;
        }

        /// <summary>
        /// Sends a command to the applied motion motor and decodes the value.
        /// </summary>
        /// <typeparam name="TValue">The expcted return data type.</typeparam>
        /// <param name="command">The command to send.</param>
        /// <param name="parameters">The command parameters if any. By default no parameter is used.</param>
        /// <param name="commTimeout">Command local communication timeout.</param>
        private TValue SendReceive<TValue>(string command, bool expectsResponse,
            MotorParameters? parameters = null, int commTimeout = GeneralCommandTimeout)
        {
            // Checks connection and command support before taking the lock. A null parameter set
            // becomes the shared empty one, which adds nothing to the frame.
            if (!IsConnected)
                throw new InvalidOperationException("Motor is not connected.");

            if (parameters == null)
                parameters = MotorParameters.DefaultMotorParameters;

            if (!_returnsCommandDic.ContainsKey(command))
                throw new InvalidOperationException(
                    $"Could not get valid decoding condition for the command {command}.");

            byte[]? rawResponse;
            DecodedResponse<TValue>? dRes = null;

            // The lock covers the first send, every retry read and the closing delay, so the next
            // command waits for all of them.
            using (_sync.EnterScope())
            {
                // Sends normally the command.
                rawResponse = _client.SendByteArrayMessage(BuildCommand(command, parameters.GetEquivalentString()),
                    out var bytesRead, commTimeout);

                dRes = DecodeResponse<TValue>(command, rawResponse, bytesRead,
                    _returnsCommandDic[command],
                    expectsResponse);

                // A buffered reply or an echo of a different command is not an answer to this
                // request. More replies are read without resending the command.
                if (dRes.InBufferedState || dRes.InCommandMismatch())
                {
                    var reads = ReadCommandRetries;

                    while (reads-- > 0)
                    {
                        try
                        {
                            // A failed read is swallowed but still uses one of the 5 attempts.
                            // dRes keeps the last decoded reply, so the checks below judge that
                            // reply.
                            rawResponse = _client.ReceiveByteArrayMessage(0, ref bytesRead, ReadRetriesTimeout);
                            dRes = DecodeResponse<TValue>(command, rawResponse, bytesRead,
                                _returnsCommandDic[command], expectsResponse);

                            if (!dRes.InBufferedState && !dRes.InCommandMismatch())
                                break;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // After the attempts, a buffered or mismatched reply still present becomes an
                    // exception rather than a returned value.
                    if (dRes.InBufferedState)
                        throw new InvalidOperationException(
                            $"Could not get valid response after {ReadCommandRetries} retries. Motor driver is in buffered state.");

                    if (dRes.InCommandMismatch())
                        throw new InvalidOperationException(
                            $"Could not get valid response after {ReadCommandRetries} retries. " +
                            $"Command expected: {dRes.CommandSent}. Last command received: {dRes.CommandReceived}.");
                }
                else
                {
                    // The pause only follows a reply that decoded correctly on the first try,
                    // spacing it from the next command.
                    Thread.Sleep(DelayBetweenCommandsInMilliseconds);
                }
            }

            // For set commands this is default(TValue), because DecodeResponse skips parsing when
            // no response is expected.
            return dRes.ValueRead;
        }

        /// <summary>
        /// Frame layout: the two header bytes, the ASCII command, the ASCII parameters and then a
        /// carriage return. For example, "VE" with parameter 5 becomes 00 07 'V' 'E' '5' '\r',
        /// which is 6 bytes.
        /// </summary>
        private static byte[] BuildCommand(string command, string parameterStr)
        {
            if (string.IsNullOrWhiteSpace(command))
                throw new ArgumentException($"'{nameof(command)}' cannot be null or whitespace", nameof(command));

            var cmdBytes = Encoding.ASCII.GetBytes(command);
            var paramBytes = GetValidParameterBytes(parameterStr);

            // Three extra bytes: two for the header and one for the trailing carriage return.
            var msg = new byte[cmdBytes.Length + paramBytes.Length + 3];
            msg[0] = FirstByteCommand;
            msg[1] = SecondByteCommand;

            Array.Copy(cmdBytes, 0, msg, 2, cmdBytes.Length);
            Array.Copy(paramBytes, 0, msg, 2 + cmdBytes.Length, paramBytes.Length);
            msg[^1] = (byte)EndOfCommand;

            return msg;
        }

        private static byte[] GetValidParameterBytes(string parameterStr)
        {
            return string.IsNullOrWhiteSpace(parameterStr) ? Array.Empty<byte>() : Encoding.ASCII.GetBytes(parameterStr);
        }

        /// <summary>
        /// Checks framing first, then returns early for set commands, then detects buffered replies
        /// and other-command echoes. Finally it extracts and parses the value.
        /// </summary>
        private static DecodedResponse<TValue> DecodeResponse<TValue>(string commandToSend, byte[]? rawResponse,
            int bytesRead, bool verifyCommand,
            bool expectsResponse)
        {
            if (rawResponse == null || bytesRead < 2)
                throw new InvalidOperationException("No response received for the command " + commandToSend + ".");

            if (rawResponse[0] != FirstByteCommand || rawResponse[1] != SecondByteCommand)
                throw new InvalidOperationException(
                    $"Response is not in valid format. Expected start: {{{FirstByteCommand}, {SecondByteCommand}}}. " +
                    $"Actual: {{{rawResponse[0]}, {rawResponse[1]}}}.");

            // Confirms the buffer really holds bytesRead bytes before the last byte is indexed.
            if (rawResponse.Length < bytesRead)
                throw new InvalidOperationException("Response length is lower than the declared bytes read.");

            if (rawResponse[bytesRead - 1] != (byte)EndOfCommand)
                throw new InvalidOperationException(
                    $"Response is not in valid format. Expected end: {{{(byte)EndOfCommand} {EndOfCommand})}}. " +
                    $"Actual: {{{rawResponse[bytesRead - 1]}}}.");

            // For set commands the reply body is not inspected, so a buffered '*' or another
            // command's echo is accepted as success.
            if (!expectsResponse)
                return DecodedResponse<TValue>.CreateValidResponse(commandToSend, default);

            // Removes the two header bytes and the trailing carriage return. For example, a 7-byte
            // reply 00 07 "VE=5" '\r' gives "VE=5".
            var parameterStr = Encoding.ASCII.GetString(rawResponse, 2, bytesRead - 3);

            if (string.IsNullOrEmpty(parameterStr))
                throw new InvalidOperationException("Response could not be decoded. Decoded text is empty.");

            if (string.Compare(parameterStr, BufferedResponseStr) == 0)
                return DecodedResponse<TValue>.CreateBufferedResponse(commandToSend);

            TValue parsedValue;
            if (verifyCommand)
            {
                // Takes the text after "CMD=" and optional spaces, stopping at '{', a carriage
                // return or '%'. For example, "VE=5%" with command "VE" yields "5".
                var match = Regex.Match(parameterStr, "(?<=" + commandToSend + @"=\s*)([^{\r\%]+)");

                if (match == null || !match.Success || match.Groups.Count < 2)
                {
                    // Reads the word before '=' in the reply. If it names a different command, a
                    // mismatch response is returned so SendReceive re-reads. If it names the same
                    // command, or there is no echo, the call throws.
                    var echo = Regex.Match(parameterStr, @"\w+(?=\=)").Value;

                    if (!string.IsNullOrEmpty(echo) && string.Compare(echo, commandToSend) != 0)
                        return new DecodedResponse<TValue>(commandToSend, echo, default, false);

                    // Strips control characters other than CR, LF and tab, so the exception
                    // message stays readable.
                    var cleanText = Regex.Replace(parameterStr, @"[\p{C}-[\r\n\t]]+", string.Empty);
                    throw new InvalidOperationException(
                        $"Could not parse response: \"{cleanText}\" from command \"{commandToSend}\".");
                }

                parameterStr = match.Groups[1].Value?.Trim();
            }

            // A blank value or one the TryParse extension rejects for TValue throws instead of
            // returning a default.
            if (string.IsNullOrWhiteSpace(parameterStr) || !parameterStr.TryParse(out parsedValue))
                throw new InvalidOperationException($"Could not parse \"{parameterStr}\" to type {typeof(TValue)}.");

            return DecodedResponse<TValue>.CreateValidResponse(commandToSend, parsedValue);
        }

        /// <summary>
        /// Holds the values written after a command. They are concatenated with no separator and
        /// then trimmed, so a single value 5 becomes "5".
        /// </summary>
        private class MotorParameters
        {
            /// <summary>
            /// Shared empty instance used whenever a command is sent without parameters. It
            /// produces an empty parameter string.
            /// </summary>
            public static readonly MotorParameters DefaultMotorParameters = new();

            public List<object?> Parameters { get; }

            public MotorParameters(params object?[]? parameters)
            {
                Parameters = parameters?.ToList();

                if (Parameters == null)
                    Parameters = new List<object?>();
            }

            public string GetEquivalentString()
            {
                if (Parameters is null or { Count: 0 })
                    return string.Empty;

                return string.Concat(Parameters).Trim();
            }
        }

        /// <summary>
        /// Keeps alive communication with motor.
        /// </summary>
        private void KeepAliveTasks()
        {
            // Runs until Disconnect or the disconnect event sets the flag. While disconnected it
            // only polls every 50 ms.
            while (!BackgroundTaskTerminated)
            {
                if (!IsConnected)
                {
                    Thread.Sleep(50);
                    continue;
                }
                try
                {
                    // The alarm query is the keep-alive traffic. Its failures are logged and the
                    // loop carries on.
                    GetAlarmCode();
                }
                catch (Exception e)
                {
                    Serilog.Log.Error(e, "An error occurred running keep alive send command");
                }

                // This interval also sets how long Disconnect may wait when joining the thread.
                Thread.Sleep(2500);
            }
        }

        /// <summary>
        /// Values below the minimum become the minimum and values above the maximum become the
        /// maximum. Values in range pass through unchanged.
        /// </summary>
        public double GetValidVelocity(double revPerSecond)
        {
            if (revPerSecond < MinMotorVelocityInRps)
            {
                revPerSecond = MinMotorVelocityInRps;
            }
            else if (revPerSecond > MaxMotorVelocityInRps)
            {
                revPerSecond = MaxMotorVelocityInRps;
            }

            return (revPerSecond);
        }

        private double GetValidAcceleration(double revPerSecondSquared)
        {
            if (revPerSecondSquared < MinAccelInRpss)
            {
                revPerSecondSquared = MinAccelInRpss;
            }
            else if (revPerSecondSquared > MaxAccelInRpss)
            {
                revPerSecondSquared = MaxAccelInRpss;
            }

            return (revPerSecondSquared);
        }

        #endregion

        /// <summary>
        /// Both conversions delegate to the subclass converter, so the steps-per-millimetre ratio
        /// comes from the motor model.
        /// </summary>
        public double ToMillimeters(int steps)
        {
            return DistanceConverter.ToMillimeters(steps);
        }

        public int ToSteps(double millimeters)
        {
            return DistanceConverter.ToSteps(millimeters);
        }

        /// <summary>
        /// Attaches this motor's converter to a position built without one, such as the step-only
        /// position created by MoveToPosition(double).
        /// </summary>
        public void LoadConverterToPosition(ref MotorPosition position)
        {
            position.LoadDistanceParser(this.DistanceConverter);
        }

        /// <summary>
        /// Both events are raised from the client's socket callbacks, after IsConnected and the
        /// keep-alive flag have been updated.
        /// </summary>
        public event MotorConnected? OnMotorConnected;
        public event MotorDisconnected? OnMotorDisconnected;
    }

    /// <summary>
    /// With 20000 steps per revolution and 2 mm per revolution, these values give 10000 steps per
    /// millimetre of travel.
    /// </summary>
    public class TSM23X3BIPDistanceConverter : MotorDistanceConverter
    {
        public override int StepsPerRevolution => 20000;

        public override double MillimetersPerRevolution => 2.0;

        public override object Clone()
        {
            // Holds no state, so a fresh instance is an equal copy.
            return new TSM23X3BIPDistanceConverter();
        }
    }
}
