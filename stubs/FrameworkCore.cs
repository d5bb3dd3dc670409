// Stand-in for the host program's plug-in framework (WELNEVEL.Framework.Rawe.Core), written from
// the plug-in's calls: the plug-in base, the event manager's contract, menu controls and settings.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;

namespace WELNEVEL.Framework.Rawe.Core
{
    /// <summary>
    /// What the host knows of every plug-in.
    /// </summary>
    public interface IPluginInfo
    {
        string Title { get; }
    }

    /// <summary>
    /// A window that a plug-in hands to the host's control manager.
    /// </summary>
    public interface IPluginWindow
    {
        string Title { get; }

        bool IsWindowVisible { get; set; }
    }

    /// <summary>
    /// Carries events between the host and the plug-ins. The host implements it.
    /// </summary>
    public interface IEventManager
    {
        void RegisterEvent(IPluginInfo listener, string name);

        void RaiseEvent(IPluginInfo sender, PluginEvent e);
    }

    /// <summary>
    /// A named event with its data.
    /// </summary>
    public class PluginEvent
    {
        public PluginEvent(string name)
        {
            Name = name;
            Data = new Dictionary<string, object>();
        }

        public string Name { get; private set; }

        public Dictionary<string, object> Data { get; private set; }
    }

    public class PluginEventException : Exception
    {
        public PluginEventException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Base of a plug-in that the host composes once. The event manager comes in as an import.
    /// </summary>
    public abstract class SinglePlugin : IPluginInfo, IPartImportsSatisfiedNotification, IDisposable
    {
        [Import]
        protected IEventManager _eventManager;

        public abstract string Title { get; }

        public abstract void OnImportsSatisfied();

        public abstract void NotifyEvent(IPluginInfo sender, PluginEvent e);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public enum MenuControlType
    {
        Standard,
        Ribbon,
        Footer
    }

    /// <summary>
    /// Where the host places a menu control.
    /// </summary>
    public class MenuControlRegistration
    {
        public string Path { get; set; }

        public int Index { get; set; }

        public MenuControlType MenuType { get; set; }
    }

    /// <summary>
    /// A control that a plug-in adds to the host's menus. Every subclass is exported, so the host
    /// creates each one with its imports; each registers itself when created.
    /// </summary>
    [InheritedExport]
    public abstract class MenuControl
    {
        private static readonly Dictionary<Type, MenuControl> _menuControls = new Dictionary<Type, MenuControl>();

        private FrameworkElement _control;

        protected MenuControl()
        {
            lock (_menuControls)
            {
                _menuControls[GetType()] = this;
            }
        }

        public MenuControlRegistration Registration
        {
            get { return GetRegistration(); }
        }

        /// <summary>
        /// Built once, on first read.
        /// </summary>
        public FrameworkElement Control
        {
            get { return _control ?? (_control = GetRegistrationControl()); }
        }

        public static MenuControl GetMenuControl(Type type)
        {
            lock (_menuControls)
            {
                MenuControl menuControl;
                return _menuControls.TryGetValue(type, out menuControl) ? menuControl : null;
            }
        }

        protected abstract MenuControlRegistration GetRegistration();

        protected abstract FrameworkElement GetRegistrationControl();
    }

    /// <summary>
    /// A plug-in's settings, shown by the host.
    /// </summary>
    public abstract class APluginProperties<T>
    {
        public event EventHandler Updated;

        public abstract IPluginInfo GetPluginInfo();

        public abstract UserControl GetControl();

        /// <summary>
        /// The host calls this after the user has changed the settings.
        /// </summary>
        public void NotifyUpdated()
        {
            Updated?.Invoke(this, EventArgs.Empty);
        }
    }
}
