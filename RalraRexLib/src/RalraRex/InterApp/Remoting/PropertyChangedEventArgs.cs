/*
 * Event data naming one changed property, marked serializable so remoting can pass it by value.
 */
using System;

namespace RalraRex.InterApp.Remoting
{
    [Serializable]
    public class PropertyChangedEventArgs : EventArgs
    {
        public string PropertyName { get; set; }

        public PropertyChangedEventArgs(string propertyName)
        {
            this.PropertyName = propertyName;
        }
    }
}
