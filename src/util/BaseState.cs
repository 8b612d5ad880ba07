/*
 * Base for observable state objects. SetProperty stores a new value and raises PropertyChanged
 * only when the value differs under the type's default equality. CallerMemberName supplies the
 * property name when SetProperty is called from a setter.
 */
using System;
using System.Collections.Generic;

namespace print_helper.util
{
    public abstract class BaseState : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        protected void SetProperty<T>(ref T item, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // Assigning an equal value raises no event, so bound views are not refreshed for no
            // change.
            if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(item, value))
            {
                item = value;
                OnPropertyChanged(propertyName);
            }
        }


    }

}
