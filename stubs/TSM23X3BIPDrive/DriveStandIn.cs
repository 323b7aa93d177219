// Stand-in for a TSM23X3BIP step-servo drive: a TCP server on port 7776 that answers the eSCL frames the
// driver sends and keeps the drive's state. No timing and no physics: a move lands at once.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AppliedMotionManager.Devices;
using AppliedMotionManager.Models;

namespace TSM23X3BIPDrive;

/// <summary>
/// Listens on the driver's designed TCP port, serving each connection on a background thread: bytes
/// up to a carriage return form a request, leading NUL and BEL are dropped, and replies are framed
/// as NUL, BEL, answer, CR. A register name alone reads it and with a number sets it; other
/// commands flip state flags, jump the position at once to DI or SP plus DI, clamped by non-zero
/// LP/LM, or save and restore registers, all under one lock.
/// </summary>
public sealed class DriveStandIn : IDisposable
{
    private const string FirmwareRevision = "107";
    private static readonly string[] SavedKeys = ["PR", "VE", "AC", "DE", "JS", "JA", "JL", "LP", "LM"];

    private readonly TcpListener _listener;
    private readonly Lock _sync = new();
    private readonly Dictionary<string, double> _values =
        SavedKeys.Concat(["DI", "SP", "EP"]).ToDictionary(key => key, _ => 0d);
    private Dictionary<string, double> _saved = [];

    private bool MotorEnabled { get; set; }
    public bool JogEnabled { get; private set; }
    public bool Jogging { get; private set; }
    private AppliedMotionAlarmStatus Alarm { get; set; }

    public DriveStandIn(string address)
    {
        _listener = new TcpListener(IPAddress.Parse(address), AppliedMotionControllerBase.DesignedPort);
        _listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        _listener.Stop();
    }

    private AppliedMotionStatus Status =>
        (MotorEnabled ? AppliedMotionStatus.MotorEnabled : 0) |
        (Jogging ? AppliedMotionStatus.Jogging | AppliedMotionStatus.Moving : 0) |
        (Alarm != AppliedMotionAlarmStatus.None ? AppliedMotionStatus.Alarmed : 0);

    // Ends when the listener stops.
    private void Accept()
    {
        try
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
        }
    }

    // Ends when the driver closes the connection.
    private void Serve(TcpClient client)
    {
        using var stream = client.GetStream();
        var request = new List<byte>();
        var buffer = new byte[256];
        int count;

        try
        {
            while ((count = stream.Read(buffer)) > 0)
                foreach (var b in buffer[..count])
                {
                    if (b != '\r')
                    {
                        request.Add(b);
                        continue;
                    }

                    var answer = Answer(Encoding.ASCII.GetString(request.ToArray()).TrimStart('\0', '\a'));
                    request.Clear();
                    stream.Write(Encoding.ASCII.GetBytes($"\0\a{answer}\r"));
                }
        }
        catch (IOException)
        {
        }
    }

    private string Answer(string request)
    {
        var command = request[..Math.Min(2, request.Length)];
        var parameter = request[command.Length..];

        using var _ = _sync.EnterScope();
        if (_values.ContainsKey(command))
        {
            if (parameter.Length == 0)
                return $"{command}={_values[command].ToString(CultureInfo.InvariantCulture)}";

            if (!double.TryParse(parameter, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return "?";

            _values[command] = value;
            return "%";
        }

        switch (command + parameter)
        {
            case "RV": return "RV=" + FirmwareRevision;
            case "SC": return $"SC={(int)Status:X4}";
            case "AL": return $"AL={(int)Alarm:X4}";
            case "ME": MotorEnabled = true; break;
            case "MD": MotorEnabled = false; break;
            case "JE": JogEnabled = true; break;
            case "JD": JogEnabled = false; break;
            case "CJ": Jogging = true; break;
            case "SJ" or "SM" or "SK": Jogging = false; break;
            case "FP": MoveTo(_values["DI"]); break;
            case "FL": MoveTo(_values["SP"] + _values["DI"]); break;
            case "AR": Alarm = AppliedMotionAlarmStatus.None; break;
            case "SA": _saved = SavedKeys.ToDictionary(key => key, key => _values[key]); break;
            case "RE":
                foreach (var (key, value) in _saved)
                    _values[key] = value;
                break;
            default: return "?";
        }

        return "%";
    }

    /// <summary>
    ///     Moves to the target, or stops at a set software limit (LP clockwise, LM counter-clockwise) and raises the alarm.
    /// </summary>
    private void MoveTo(double target)
    {
        double cwLimit = _values["LP"], ccwLimit = _values["LM"];

        if (cwLimit != 0 && target > cwLimit)
            (target, Alarm) = (cwLimit, AppliedMotionAlarmStatus.PositionLimit | AppliedMotionAlarmStatus.CwLimit);
        else if (ccwLimit != 0 && target < ccwLimit)
            (target, Alarm) = (ccwLimit, AppliedMotionAlarmStatus.PositionLimit | AppliedMotionAlarmStatus.CcwLimit);

        _values["SP"] = _values["EP"] = target;
    }
}
