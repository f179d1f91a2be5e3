// Stand-in for the desktop host's plug-in contract: the members that a plug-in overrides.
using System.Windows.Forms;

namespace Org.Melrotor.MelrotorSign.PluginBase
{
    public abstract class PluginConnect
    {
        public abstract string getPluginName();
        public abstract string getTitle();
        public abstract ButtonInfo getButton();
        public abstract void initializePlugin(Control referece);
        public abstract Control getMenu();
        public abstract object getProperty(string propertyName);

        public class ButtonInfo
        {
        }
    }
}

namespace Org.Melrotor.MelrotorSign.PluginBase.Delegates
{
    public delegate TResult Func<TResult>();
}
