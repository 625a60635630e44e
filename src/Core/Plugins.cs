/*
 * Declares the plugin contracts used with MEF. InheritedExport makes every implementer of IPlugin
 * or IPluginWindow an export of that interface without an attribute of its own. SinglePlugin
 * supplies a default Id, an imported event broker and the dispose-pattern hooks. Raise sets a
 * backing field and fires PropertyChanged by finding the event's delegate field through
 * reflection.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace WELNEVEL.Framework.Rawe.Core
{
    [InheritedExport(typeof(IPlugin))]
    public interface IPlugin
    {
        string Id { get; }
    }

    /// <summary>
    /// Base of a plugin with one shared instance. The host's MEF container imports the event manager.
    /// </summary>
    public abstract class SinglePlugin : IPlugin, IPartImportsSatisfiedNotification, IDisposable
    {
        /// <summary>
        /// The container sets this after construction, so it is null inside a constructor; use it
        /// from OnImportsSatisfied on.
        /// </summary>
        [Import]
        protected IPluginEventManager _eventManager;

        /// <summary>
        /// A class N.Clock gets the Id "N.Clock" unless it overrides this.
        /// </summary>
        public virtual string Id => GetType().FullName;

        public abstract string Title { get; }

        public virtual void OnImportsSatisfied()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            // Subclasses release their resources by overriding Dispose(bool) instead of this
            // method.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    [InheritedExport(typeof(IPluginWindow))]
    public interface IPluginWindow
    {
        string Title { get; }

        string Description { get; }

        BitmapSource Icon { get; }

        bool IsWindowVisible { get; set; }

        bool CanUserClose { get; }

        bool CanFloat { get; }
    }

    public static class NotifyPropertyChangedExtensions
    {
        /// <summary>
        /// Sets the field and, when the value changed, raises the sender's PropertyChanged with the
        /// name of the property that the expression reads.
        /// </summary>
        public static void Raise<T>(this INotifyPropertyChanged sender, Expression<Func<T>> property, ref T field, T value)
        {
            // Equals(object, object) treats two nulls as equal, so writing null over null raises
            // nothing.
            if (Equals(field, value)) return;
            field = value;

            // The search walks from the runtime type up through its base types because a base
            // class's event field is private to that class, and GetField on a derived type does
            // not return it.
            for (Type type = sender.GetType(); type != null; type = type.BaseType)
            {
                // If no type in the chain has this field, the value is still set and no event is
                // raised.
                FieldInfo handlerField = type.GetField("PropertyChanged", BindingFlags.Instance | BindingFlags.NonPublic);
                if (handlerField != null)
                {
                    // The body must be a member access such as () => Name; any other shape throws
                    // InvalidCastException.
                    string name = ((MemberExpression)property.Body).Member.Name;
                    (handlerField.GetValue(sender) as PropertyChangedEventHandler)?.Invoke(sender, new PropertyChangedEventArgs(name));
                    // Only the first matching field, the one on the most derived type, is used.
                    return;
                }
            }
        }
    }
}
