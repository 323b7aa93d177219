// Stand-in for the IDEA framework (its maker's, not available here): the common models the driver uses.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IDEA.CommonModels
{
    public enum HardwareDeviceType
    {
        AppliedMotionsMotor
    }
}

namespace IDEA.CommonModels.Interfaces
{
    public interface IDevice
    {
        string Name { get; }
        bool IsConnected { get; }
        HardwareDeviceType DeviceType { get; }
    }

    public interface ITEModelDataProvider
    {
    }
}

namespace IDEA.CommonModels.Connection
{
    public class TcpConnectionDescriptor
    {
        public string IPAddress { get; set; } = string.Empty;
        public int Port { get; set; }
    }
}

namespace IDEA.MVVM
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
