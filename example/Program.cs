// The host's part: opens a TSM23X3BIP motor through AppliedMotionService, moves it and kills it.
// dotnet run --project example -- <drive address> <millimeters>
using System.Globalization;
using AppliedMotionManager.Descriptor;
using AppliedMotionManager.Devices;
using AppliedMotionManager.Enums;
using AppliedMotionManager.Services;
using IDEA.CommonModels.Connection;
using IDEA.Hardware.Services;

// Opens a drive at the first argument's address, prints firmware and position, moves to the second
// argument in millimeters, prints the position again and kills the motor.
var descriptor = new AppliedMotionMotorDescriptor(
    new TcpConnectionDescriptor { IPAddress = args[0], Port = AppliedMotionControllerBase.DesignedPort })
{
    MotorType = AppliedMotionMotorType.TSM23X3BIP,
    Enabled = true
};

var service = new AppliedMotionService();
service.OnDeviceOpenError += (_, e) =>
{
    var error = (DeviceErrorEventArgs)e;
    Console.WriteLine($"{error.Message} {error.Exception.Message}");
};

var motor = service.Open(descriptor)!;
// An unconnected motor exits with code 1; open errors reach the handler above.
if (!motor.IsConnected)
    return 1;

Console.WriteLine($"Firmware version: {motor.GetFirmwareVersion()}");
Console.WriteLine($"Position: {motor.GetCurrentPosition().GetSignedMillimeters()} mm");
// Invariant culture: "12.5" parses the same on any locale.
motor.MoveToPosition(double.Parse(args[1], CultureInfo.InvariantCulture));
Console.WriteLine($"Position: {motor.GetCurrentPosition().GetSignedMillimeters()} mm");
service.Kill(motor);
return 0;
