/*
 * Drives one motor through speed settings, jogging, stops, absolute and relative moves, software
 * limits, the alarm and a parameter reset. The motor is opened in the constructor against a
 * DriveStandIn on 127.0.0.3. xUnit builds a new instance for each test, so every test starts with
 * a freshly opened motor and a new DriveStandIn. DriveTest.Dispose kills the motor and disposes
 * the drive afterwards. Positions are read as signed steps, where counterclockwise of home is
 * negative.
 */
using AppliedMotionManager.Devices;
using AppliedMotionManager.Models;
using Xunit;

namespace AppliedMotionManager.Tests;

public class MotionTests : DriveTest
{
    private readonly AppliedMotionControllerBase _motor;

    public MotionTests() : base("127.0.0.3")
    {
        _motor = Open();
    }

    private int Position => _motor.GetCurrentPosition().SignedSteps;

    [Fact]
    public void SpeedsAndAccelerationsReadBackClampedToTheMotorsRange()
    {
        _motor.SetMotorSpeed(2.5);
        _motor.SetMotorAccel(100);
        _motor.SetMotorDecel(200);
        _motor.SetJogSpeed(100);
        _motor.SetJogAccel(0.01);
        _motor.SetJogDecel(10000);

        // Values in range read back as set. Out-of-range jog values are expected back clamped:
        // speed 100 becomes 60, accel 0.01 becomes 0.167 and decel 10000 becomes 5461.167.
        Assert.Equal([2.5, 100, 200, 60, 0.167, 5461.167],
            [_motor.GetMotorSpeed(), _motor.GetMotorAccel(), _motor.GetMotorDecel(), _motor.GetJogSpeed(), _motor.GetJogAccel(), _motor.GetJogDecel()]);
    }

    [Fact]
    public void JogsInTheGivenDirectionUntilStopped()
    {
        _motor.SetJogState(true);
        // Checked on the Drive object rather than on the motor, so the command must have reached
        // the drive.
        Assert.True(Drive.JogEnabled);

        _motor.StartJog(MotorDirection.CounterClockwise);
        Assert.True(_motor.IsJogging());
        // A counterclockwise jog is expected to aim at a negative step target.
        Assert.True(_motor.GetStepsTarget().SignedSteps < 0);

        _motor.StopJog();
        Assert.False(_motor.IsJogging());

        _motor.SetJogState(false);
        Assert.False(Drive.JogEnabled);
    }

    [Fact]
    public void StopMoveAndStopAllEndTheMotion()
    {
        // StartJog without an argument; the test only needs some motion to stop, in whatever
        // direction.
        _motor.StartJog();
        _motor.StopMove();
        Assert.False(_motor.IsMoving());

        _motor.StartJog();
        _motor.StopAll();
        Assert.False(_motor.IsMoving());
    }

    [Fact]
    public void MovesToPositionsAndByDistancesAndHome()
    {
        // A double argument is taken as millimeters, and 1.5 mm is expected to read back exactly.
        _motor.MoveToPosition(1.5);
        Assert.Equal(1.5, _motor.GetCurrentPosition().GetSignedMillimeters());

        _motor.MoveToPosition(new MotorPosition(4000, MotorDirection.CounterClockwise));
        Assert.Equal(-4000, Position);

        // MoveDistance is relative, unlike MoveToPosition: 1000 clockwise from -4000 gives -3000.
        _motor.MoveDistance(new MotorPosition(1000, MotorDirection.Clockwise));
        Assert.Equal(-3000, Position);
        Assert.False(_motor.InHome());

        _motor.GoToHome();
        Assert.True(_motor.InHome());

        _motor.MoveDistance(new MotorPosition(500));
        // Makes InHome true 500 steps away from the old home, by taking the current spot as the
        // new home.
        _motor.SetPositionAsHome();
        Assert.True(_motor.InHome());
    }

    [Fact]
    public void SoftwareLimitsStandOnTheirOwnSide()
    {
        // With no software limits set yet, going to a limit is expected to throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => _motor.GoToLimitPosition(MotorDirection.Clockwise));

        // Each limit is given as a magnitude and a side, and is read back with its sign.
        _motor.SetSoftwareLimitInSteps(new MotorPosition(5000, MotorDirection.Clockwise));
        _motor.SetSoftwareLimitInSteps(new MotorPosition(3000, MotorDirection.CounterClockwise));
        Assert.Equal(5000, _motor.GetSoftwareLimit(MotorDirection.Clockwise).SignedSteps);
        Assert.Equal(-3000, _motor.GetSoftwareLimit(MotorDirection.CounterClockwise).SignedSteps);
        // 2999 counterclockwise is inside, but 5000 clockwise, exactly on the limit, is not, so a
        // point on a limit counts as outside.
        Assert.True(_motor.IsPositionWithinLimits(new MotorPosition(2999, MotorDirection.CounterClockwise)));
        Assert.False(_motor.IsPositionWithinLimits(new MotorPosition(5000, MotorDirection.Clockwise)));

        _motor.GoToLimitPosition(MotorDirection.CounterClockwise);
        Assert.Equal(-3000, Position);
        Assert.True(_motor.InLimitPosition());
        // At the counterclockwise limit only that direction is blocked; the motor can still move
        // the other way.
        Assert.False(_motor.CanMoveInDirection(MotorDirection.CounterClockwise));
        Assert.True(_motor.CanMoveInDirection(MotorDirection.Clockwise));

        _motor.GoToLimitPosition(MotorDirection.Clockwise);
        Assert.Equal(5000, Position);
        Assert.True(_motor.InLimitPosition());
        Assert.False(_motor.CanMoveInDirection(MotorDirection.Clockwise));
    }

    [Fact]
    public void AMovePastALimitRaisesTheAlarmUntilReset()
    {
        _motor.SetSoftwareLimitInSteps(new MotorPosition(2000, MotorDirection.CounterClockwise));

        // A 2500-step move against a 2000-step limit is expected to stop at -2000 and raise the
        // alarm. The code combines PositionLimit with CcwLimit, naming both the cause and the
        // side, and the alarm stays up until ResetAlarm.
        _motor.MoveDistance(new MotorPosition(2500, MotorDirection.CounterClockwise));
        Assert.Equal(-2000, Position);
        Assert.True(_motor.IsAlarmed());
        Assert.Equal(AppliedMotionAlarmStatus.PositionLimit | AppliedMotionAlarmStatus.CcwLimit, _motor.GetAlarmCode());

        _motor.ResetAlarm();
        Assert.False(_motor.IsAlarmed());
    }

    [Fact]
    public void ResetRestoresTheSavedParameters()
    {
        _motor.SetMotorSpeed(3);
        _motor.SaveParametersToMemory();
        _motor.SetMotorSpeed(7);

        // Only the speed saved to memory, 3, is expected to survive the reset; the unsaved 7 is
        // lost.
        _motor.ResetMotor();

        Assert.Equal(3, _motor.GetMotorSpeed());
    }
}
