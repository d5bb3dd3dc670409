// Stand-in for the host program's event manager: keeps the listeners of each event name, hands
// each raised event to them and logs it with its data.
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using NLog;
using WELNEVEL.Framework.Rawe.Core;

namespace WELNEVEL.Host
{
    [Export(typeof(IEventManager))]
    public class EventManager : IEventManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly Dictionary<string, List<IPluginInfo>> _listeners = new Dictionary<string, List<IPluginInfo>>();

        public void RegisterEvent(IPluginInfo listener, string name)
        {
            lock (_listeners)
            {
                List<IPluginInfo> listeners;
                if (!_listeners.TryGetValue(name, out listeners))
                    _listeners.Add(name, listeners = new List<IPluginInfo>());
                listeners.Add(listener);
            }
        }

        public void RaiseEvent(IPluginInfo sender, PluginEvent e)
        {
            logger.Info("{0} {1}", e.Name, string.Join(", ", e.Data.Select(d => d.Key + "=" + d.Value)));

            List<IPluginInfo> listeners;
            lock (_listeners)
            {
                listeners = _listeners.TryGetValue(e.Name, out listeners) ? listeners.ToList() : new List<IPluginInfo>();
            }
            foreach (SinglePlugin listener in listeners.OfType<SinglePlugin>())
            {
                listener.NotifyEvent(sender, e);
            }
        }
    }
}
