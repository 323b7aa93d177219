/*
 * Checks the motor models without a drive or a socket: a descriptor saved to its data dictionary
 * and loaded into a new descriptor, positions kept as a step count plus a direction, and the
 * conversion between steps and millimeters. All expected numbers agree on 10000 steps per
 * millimeter for the TSM23X3BIP. The tolerance and conversion tests both depend on that scale.
 */
using AppliedMotionManager.Descriptor;
using AppliedMotionManager.Devices;
using AppliedMotionManager.Enums;
using AppliedMotionManager.Models;
using IDEA.CommonModels.Connection;
using Xunit;

namespace AppliedMotionManager.Tests;

public class ModelTests
{
    [Fact]
    public void DescriptorKeepsItsMotorTypeAndConnectionWhenSavedAndLoaded()
    {
        var descriptor = new AppliedMotionMotorDescriptor(new TcpConnectionDescriptor { IPAddress = "127.0.0.4", Port = 7776 })
        {
            MotorType = AppliedMotionMotorType.TSM23X3BIP, Name = "Conveyor", Enabled = true
        };
        // Fills the Data dictionary from the editable properties. The descriptor built from it
        // next is expected to get every value back from this saved form, motor type included.
        descriptor.UpdateSerializableData();

        var loaded = new AppliedMotionMotorDescriptor(descriptor);

        Assert.Equal(AppliedMotionMotorType.TSM23X3BIP, loaded.MotorType);
        Assert.Equal(("127.0.0.4", 7776), (loaded.Connection!.IPAddress, loaded.Connection.Port));
        Assert.Equal(("Conveyor", true), (loaded.Name, loaded.Enabled));
    }

    [Fact]
    public void MovingPastHomeFlipsTheDirection()
    {
        var position = new MotorPosition(300, MotorDirection.Clockwise);

        // Worked example: 300 clockwise moved 500 counterclockwise passes home and ends 200 steps
        // on the other side. The direction flips, UnsignedSteps stays the magnitude and
        // SignedSteps carries the sign.
        position.MovePosition(500, MotorDirection.CounterClockwise);
        Assert.Equal((MotorDirection.CounterClockwise, 200, -200), (position.Direction, position.UnsignedSteps, position.SignedSteps));

        // Moving 200 back clockwise lands exactly on home, and the direction is then expected to
        // be that of the last move.
        position.MovePosition(200, MotorDirection.Clockwise);
        Assert.True(position.InHome());
        Assert.Equal(MotorDirection.Clockwise, position.Direction);
    }

    [Fact]
    public void ComparesPositionsWithAToleranceInMillimeters()
    {
        var converter = new TSM23X3BIPDistanceConverter();
        var at1mm = new MotorPosition(10000, converter);
        var at2mm = new MotorPosition(20000, converter);

        // The two positions are 1 mm apart, so a tolerance of 1 counts as equal, which makes the
        // bound inclusive. With 0.5 they differ.
        Assert.True(at1mm.EqualsWithTolerance(at2mm, 1));
        Assert.False(at1mm.EqualsWithTolerance(at2mm, 0.5));
        // Less-than and greater-than need the gap to exceed the tolerance: 1 mm apart passes with
        // 0.5 but fails with 1, the mirror of the equality checks.
        Assert.True(at1mm.LessThanWithTolerance(at2mm, 0.5));
        Assert.False(at1mm.LessThanWithTolerance(at2mm, 1));
        Assert.True(at2mm.GreaterThanWithTolerance(at1mm, 0.5));
        Assert.False(at2mm.GreaterThanWithTolerance(at1mm, 1));
    }

    [Fact]
    public void MillimetersWithoutAConverterThrow()
    {
        // A position built from steps alone has no distance converter, so every millimeter read,
        // write or comparison on it is expected to throw InvalidOperationException.
        var position = new MotorPosition(10000);

        Assert.Throws<InvalidOperationException>(() => position.GetSignedMillimeters());
        Assert.Throws<InvalidOperationException>(() => position.SetPositionInmm(1));
        // Throws even though the other position has a converter, so the position the method is
        // called on needs its own.
        Assert.Throws<InvalidOperationException>(() =>
            position.EqualsWithTolerance(new MotorPosition(10000, new TSM23X3BIPDistanceConverter()), 1));
    }

    [Fact]
    public void TSM23X3BIPTurns20000StepsIntoTwoMillimeters()
    {
        var motor = new AppliedMotionTSM23X3BIP();

        Assert.Equal(20000, motor.ToSteps(2));
        Assert.Equal(-0.5, motor.ToMillimeters(-5000));

        // 1.5 mm counterclockwise gives 15000 steps with a negative sign, while the unsigned
        // millimeters drop the direction again.
        var position = MotorPosition.CreateDistanceParser(1.5, MotorDirection.CounterClockwise, motor.DistanceConverter);
        Assert.Equal(-15000, position.SignedSteps);
        Assert.Equal(1.5, position.GetUnsignedMillimeters());
    }
}
