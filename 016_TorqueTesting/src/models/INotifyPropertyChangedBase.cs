using System.ComponentModel;

namespace TorqueTesting.models
{
    /// <summary>
    /// Base of the classes that the windows bind to: raises PropertyChanged for a property name.
    /// </summary>
    public class INotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
