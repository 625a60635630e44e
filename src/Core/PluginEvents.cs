using System;

namespace WELNEVEL.Framework.Rawe.Core
{
    /// <summary>
    /// Event broker that plugins register their handlers with and raise events on.
    /// </summary>
    public interface IPluginEventManager
    {
        void RegisterEvent(IEventHandler handler, String name);

        void ReleaseEvent(IEventHandler handler, String name);

        void ReleaseEventHandler(IEventHandler handler);

        void RaiseEvent(object sender, PluginEvent e);
    }

    public interface IEventHandler
    {
        void NotifyEvent(object sender, PluginEvent e);
    }

    /// <summary>
    /// An event dispatched to the handlers registered for its Name.
    /// </summary>
    public class PluginEvent
    {
        public PluginEvent(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class PluginEventException : Exception
    {
        public PluginEventException(string message) : base(message)
        {
        }

        public PluginEventException(string message, PluginEvent pluginEvent) : base(message)
        {
            PluginEvent = pluginEvent;
        }

        public PluginEvent PluginEvent { get; }
    }
}
