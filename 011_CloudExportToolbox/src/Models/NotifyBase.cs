/*
 * Base of the toolbox's bound models: raises PropertyChanged when a property set through SetField
 * changes its value. The models are filled from background loops and bound by the windows.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CloudExport.Toolbox.Models
{
    public abstract class NotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
