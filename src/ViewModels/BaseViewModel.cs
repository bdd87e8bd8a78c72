using GongSolutions.Wpf.DragDrop;
using System.ComponentModel;

namespace SMLoggerFree.ViewModels
{
    /// <summary>
    /// Base of the view models and bound data objects: change notification as in BasicWidget, and
    /// the default drag and drop handling that SMLoggerViewModel overrides.
    /// </summary>
    public class BaseViewModel : DefaultDropHandler, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        protected void Set<T>(ref T propertyFiled, T newValue,
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (!Equals(propertyFiled, newValue))
            {
                T oldValue = propertyFiled;
                propertyFiled = newValue;
                OnPropertyChanged(propertyName);
                OnPropertyChanged(propertyName, oldValue, newValue);
            }
        }

        protected virtual void OnPropertyChanged(string propertyName, object oldValue, object newValue) { }

        protected void OnPropertyChanged2(string name)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
