/*
 * Licence view model in which each property setter goes through Set, which stores the value and
 * raises PropertyChanged with that property's name. String fields start empty rather than null.
 * The event is raised even when the new value equals the old one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PrimeCare.models
{
    /// <summary>
    /// Licence shown by MainWindow (its DataContext); set from a background task, so it notifies its changes
    /// </summary>
    public class License : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string company = "";
        private string name = "";
        private string packages = "";
        private bool isValid;
        private string validTo = "";
        private string module = "";
        private bool expired;

        public string Company { get => company; set => Set(ref company, value); }
        public string Name { get => name; set => Set(ref name, value); }
        public string Packages { get => packages; set => Set(ref packages, value); }
        public bool IsValid { get => isValid; set => Set(ref isValid, value); }
        public string ValidTo { get => validTo; set => Set(ref validTo, value); }
        public string Module { get => module; set => Set(ref module, value); }
        public bool Expired { get => expired; set => Set(ref expired, value); }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so the ValidTo setter raises the
        /// event for "ValidTo".
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
