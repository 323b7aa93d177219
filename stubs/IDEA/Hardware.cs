// Stand-in for the IDEA framework (its maker's, not available here): devices, their saved descriptors
// and the device service through which a host opens and kills a device.
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.MVVM;

namespace IDEA.Hardware
{
    /// <summary>
    ///     Saved form of a device's settings.
    /// </summary>
    public interface IHardwareSerializableDescriptor
    {
        HardwareDeviceType DeviceType { get; }
        string? Name { get; }
        bool Enabled { get; }
        Dictionary<string, object?> Data { get; }
    }
}

namespace IDEA.Hardware.Descriptors
{
    public class TcpDeviceDescriptor : ObservableObject, IHardwareSerializableDescriptor
    {
        public TcpDeviceDescriptor(TcpConnectionDescriptor connection, HardwareDeviceType deviceType)
        {
            Connection = connection;
            DeviceType = deviceType;
        }

        public TcpDeviceDescriptor(IHardwareSerializableDescriptor saved)
        {
            DeviceType = saved.DeviceType;
            Data = new Dictionary<string, object?>(saved.Data);
        }

        public HardwareDeviceType DeviceType { get; }
        public string? Name { get; set; }
        public bool Enabled { get; set; }
        public TcpConnectionDescriptor? Connection { get; set; }
        public Dictionary<string, object?> Data { get; } = new();

        public virtual void UpdateSerializableData()
        {
            SetDataValue(nameof(Name), Name);
            SetDataValue(nameof(Enabled), Enabled);
            SetDataValue(nameof(TcpConnectionDescriptor.IPAddress), Connection?.IPAddress);
            SetDataValue(nameof(TcpConnectionDescriptor.Port), Connection?.Port);
        }

        public virtual void UpdateEditableData()
        {
            Name = GetDataValue<string>(nameof(Name));
            Enabled = GetDataValue<bool>(nameof(Enabled));
            Connection = new TcpConnectionDescriptor
            {
                IPAddress = GetDataValue<string>(nameof(TcpConnectionDescriptor.IPAddress)) ?? string.Empty,
                Port = GetDataValue<int>(nameof(TcpConnectionDescriptor.Port))
            };
        }

        public T GetDataValue<T>(string key)
        {
            return Data.TryGetValue(key, out var value) && value is T typed ? typed : default!;
        }

        public void SetDataValue(string key, object? value)
        {
            Data[key] = value;
        }
    }
}

namespace IDEA.Hardware.Devices
{
    public abstract class Device : IDevice
    {
        public string Name { get; set; } = string.Empty;
        public bool IsConnected { get; protected set; }
        public abstract HardwareDeviceType DeviceType { get; }
    }
}

namespace IDEA.Hardware.Services
{
    public abstract class DeviceService<TDevice, TDescriptor>
    {
        public abstract event EventHandler? OnDeviceOpenError;
        public abstract event EventHandler OnDeviceCloseError;
        public abstract event EventHandler? OnDeviceConnected;
        public abstract event EventHandler? OnDeviceDisconnected;
        public abstract HardwareDeviceType DeviceType { get; }

        /// <summary>
        ///     Index of the device being opened.
        /// </summary>
        protected int LastIndex { get; private set; } = -1;

        public TDevice? Open(TDescriptor descriptor)
        {
            LastIndex++;
            return OpenDevice(descriptor);
        }

        public void Kill(TDevice device)
        {
            KillDevice(device);
        }

        protected abstract TDevice? OpenDevice(TDescriptor devDesc);
        protected abstract void KillDevice(TDevice device);
    }

    public class DeviceOpenedEventArgs(Devices.Device device) : EventArgs
    {
        public Devices.Device Device { get; } = device;
    }

    public class DeviceErrorEventArgs(string message, Exception exception) : EventArgs
    {
        public string Message { get; } = message;
        public Exception Exception { get; } = exception;
    }
}
