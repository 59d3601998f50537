/*
 * A MarshalByRefObject base class that raises property-change notifications through a
 * SelfCleansingEventHandler, so objects shared across processes can report changes to their
 * listeners.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using RalraRex.InterApp;
using RalraRex.InterApp.Remoting.Eventing;

namespace RalraRex.InterApp.Remoting
{
    [Serializable]
    public class RemotedObject : MarshalByRefObject
    {
        public SelfCleansingEventHandler<PropertyChangedEventArgs> PropertyChanged = new SelfCleansingEventHandler<PropertyChangedEventArgs>();

        public RemotedObject()
        { }

        protected virtual void OnNotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {               
                PropertyChanged.fireEvent(this, new PropertyChangedEventArgs(propertyName));      
            }
        }

        public void signalUpdateAllPoperties()
        {
            // Raises one notification named "__all" instead of one per property, so a listener
            // that compares names sees "__all" here rather than a real property name.
            OnNotifyPropertyChanged("__all");
        }
    }
}
