/*
 * Base class that raises PropertyChanged for a named property, shared by the serializable models.
 */
using System.ComponentModel;

namespace EmailClient
{
    [System.Serializable]
    public abstract class NotifyProperty : INotifyPropertyChanged
    {
        /// <summary>
        /// Kept out of serialization so subscribers are not stored with the model.
        /// </summary>
        [field: System.NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
    }
}
