/*
 * Holds the saved settings for an Applied Motion motor reached over TCP, adding its motor type to
 * the base TCP device descriptor. The type is kept in the serializable data under its property
 * name. The constructor that takes serialized data loads the type through UpdateEditableData, and
 * UpdateSerializableData writes it back.
 */
using AppliedMotionManager.Enums;
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware;
using IDEA.Hardware.Descriptors;
using IDEA.Hardware.Services;
using IDEA.MVVM;
using System.Runtime.Versioning;

namespace AppliedMotionManager.Descriptor
{
    public class AppliedMotionMotorDescriptor : TcpDeviceDescriptor
    {
        /// <summary>
        /// Key for the motor type in the serializable data store; renaming the MotorType property
        /// changes this key.
        /// </summary>
        private static readonly string _motorTypeKey = nameof(MotorType);
        private AppliedMotionMotorType _motorType;

        public AppliedMotionMotorType MotorType
        {
            get => _motorType;
            set => SetProperty(ref _motorType, value);
        }

        public AppliedMotionMotorDescriptor(TcpConnectionDescriptor devConn) :
            base(devConn, HardwareDeviceType.AppliedMotionsMotor)
        {
        }

        public AppliedMotionMotorDescriptor(IHardwareSerializableDescriptor devDesc) :
            base(devDesc)
        {
            UpdateEditableData();
        }

        public override void UpdateEditableData()
        {
            base.UpdateEditableData();
            this.MotorType = GetDataValue<AppliedMotionMotorType>(_motorTypeKey);
        }

        public override void UpdateSerializableData()
        {
            base.UpdateSerializableData();
            SetDataValue(_motorTypeKey, MotorType);
        }
    }
}
