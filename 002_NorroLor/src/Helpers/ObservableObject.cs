namespace NorroLor.Helpers
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Base class for observable objects that support property change notifications.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        /// <inheritdoc/>
        public event PropertyChangedEventHandler? PropertyChanged;

        
        /// <summary>
        /// Raises PropertyChanged event for the specified property.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // A null name is passed as is. WPF treats null or empty as "all properties changed".
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets field value and raises PropertyChanged if value changed.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Uses the default equality for T. Reference types without Equals overrides compare by
            // identity, so an equal but new instance still raises the event.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
                
            // The field is assigned before the event fires, so handlers read the new value.
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Sets field value and raises PropertyChanged with callback action.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, System.Action onChanged, [CallerMemberName] string? propertyName = null)
        {
            // The callback only runs when the value actually changed, and it runs after
            // PropertyChanged for the property itself.
            if (!SetProperty(ref field, value, propertyName))
                return false;
                
            onChanged();
            return true;
        }

        /// <summary>
        /// Sets field value and raises multiple dependent properties.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, string[] dependentProperties, [CallerMemberName] string? propertyName = null)
        {
            if (!SetProperty(ref field, value, propertyName))
                return false;

            // Dependent notifications fire after the main property and in array order. If the
            // value is unchanged, none of them fire.
            foreach (var prop in dependentProperties)
            {
                OnPropertyChanged(prop);
            }
            return true;
        }

        /// <summary>
        /// Raises PropertyChanged for all properties.
        /// </summary>
        protected void RaiseAllPropertiesChanged()
        {
            // An empty name tells bindings to refresh every property on this object.
            OnPropertyChanged(string.Empty);
        }
    }
}
