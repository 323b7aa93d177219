/*
 * Checks how AppliedMotionService opens a motor, reports a failed open and kills a motor, against
 * a DriveStandIn on 127.0.0.2. It then covers connection-level calls on an open motor: firmware
 * version, protocol and enable state. Counters hooked on the service and motor events check that
 * each event is raised exactly once.
 */
using AppliedMotionManager.Models;
using Xunit;

namespace AppliedMotionManager.Tests;

public class ServiceTests() : DriveTest("127.0.0.2")
{
    [Fact]
    public void OpenConnectsAndSetsTheInitialState()
    {
        var connected = 0;
        Service.OnDeviceConnected += (_, _) => connected++;

        var motor = Open();

        Assert.True(motor.IsConnected);
        Assert.Equal(1, connected);
        // After Open the motor is expected to use SCL with acknowledgements, to have jogging off
        // on the drive and to be enabled. Its speeds are expected at 1 and all accelerations and
        // decelerations at 50.
        Assert.Equal(AppliedMotionMotorProtocol.StandardSCL | AppliedMotionMotorProtocol.Acknowledge, motor.GetCurrentProtocol());
        Assert.False(Drive.JogEnabled);
        Assert.True(motor.IsMotorEnabled());
        Assert.Equal([1d, 50, 50, 1, 50, 50],
            [motor.GetMotorSpeed(), motor.GetMotorAccel(), motor.GetMotorDecel(), motor.GetJogSpeed(), motor.GetJogAccel(), motor.GetJogDecel()]);
    }

    /// <summary>
    /// A blank address and a loopback address where nothing listens both give one open error. Open
    /// still returns a motor, which stays unconnected.
    /// </summary>
    [Theory]
    [InlineData(" ")]
    [InlineData("127.0.0.9")]
    public void OpenReportsAnErrorWhereNoDriveAnswers(string address)
    {
        var errors = 0;
        Service.OnDeviceOpenError += (_, _) => errors++;

        var motor = Open(address);

        Assert.Equal(1, errors);
        Assert.False(motor.IsConnected);
    }

    [Fact]
    public void OpenOfADisabledDescriptorInitializesWithoutConnecting()
    {
        // A disabled descriptor still hands its address to the motor, but no connection is made.
        var motor = Open(enabled: false);

        Assert.Equal(Address, motor.IP);
        Assert.False(motor.IsConnected);
    }

    [Fact]
    public void KillStopsAndDisconnectsTheMotor()
    {
        var motor = Open();
        motor.StartJog();
        var disconnected = 0;
        motor.OnMotorDisconnected += (_, _) => disconnected++;

        // Kill is expected to stop the running jog on the drive and raise OnMotorDisconnected
        // once. Afterwards drive calls throw "Motor is not connected.", while IsResponding just
        // returns false.
        Service.Kill(motor);

        Assert.False(Drive.Jogging);
        Assert.Equal(1, disconnected);
        Assert.False(motor.IsConnected);
        Assert.Equal("Motor is not connected.", Assert.Throws<InvalidOperationException>(() => motor.GetStatusCode()).Message);
        Assert.False(motor.IsResponding());
    }

    [Fact]
    public void ReadsTheFirmwareVersionOfARespondingDrive()
    {
        var motor = Open();

        Assert.Equal("1.07", motor.GetFirmwareVersion());
        Assert.True(motor.IsResponding());
    }

    [Fact]
    public void SetsAnotherProtocolAndTheDefaultAgain()
    {
        var motor = Open();

        // Any protocol other than the default makes HasDefaultProtocol false until
        // SetDefaultProtocol restores it.
        motor.SetCurrentProtocol(AppliedMotionMotorProtocol.StandardSCL | AppliedMotionMotorProtocol.Checksum);
        Assert.False(motor.HasDefaultProtocol());
        Assert.Equal(AppliedMotionMotorProtocol.StandardSCL | AppliedMotionMotorProtocol.Checksum, motor.GetCurrentProtocol());

        motor.SetDefaultProtocol();
        Assert.True(motor.HasDefaultProtocol());
    }

    [Fact]
    public void DisablesAndEnablesTheMotor()
    {
        var motor = Open();

        motor.SetMotorState(false);
        Assert.False(motor.IsMotorEnabled());

        motor.SetMotorState(true);
        Assert.True(motor.IsMotorEnabled());
    }
}
