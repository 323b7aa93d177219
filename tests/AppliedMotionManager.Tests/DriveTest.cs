using AppliedMotionManager.Descriptor;
using AppliedMotionManager.Devices;
using AppliedMotionManager.Enums;
using AppliedMotionManager.Services;
using IDEA.CommonModels.Connection;
using TSM23X3BIPDrive;

namespace AppliedMotionManager.Tests;

/// <summary>
///     Starts a drive stand-in on the class's own loopback address for each test, and opens motors on it
///     through AppliedMotionService as a host does.
/// </summary>
public abstract class DriveTest(string address) : IDisposable
{
    protected readonly string Address = address;
    /// <summary>
    /// Each test class passes its own loopback address, so classes that xUnit runs in parallel
    /// never share a listening drive.
    /// </summary>
    protected readonly DriveStandIn Drive = new(address);
    protected readonly AppliedMotionService Service = new();
    private AppliedMotionControllerBase? _motor;

    protected AppliedMotionControllerBase Open(string? address = null, bool enabled = true)
    {
        var connection = new TcpConnectionDescriptor { IPAddress = address ?? Address, Port = AppliedMotionControllerBase.DesignedPort };
        return _motor = Service.Open(new AppliedMotionMotorDescriptor(connection)
        {
            MotorType = AppliedMotionMotorType.TSM23X3BIP,
            Enabled = enabled
        })!;
    }

    public void Dispose()
    {
        // Only a connected motor is killed, because a disabled or failed open leaves nothing to
        // stop. The drive is disposed last so the kill still reaches it.
        if (_motor?.IsConnected == true)
            Service.Kill(_motor);
        Drive.Dispose();
    }
}
