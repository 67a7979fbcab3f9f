using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// Base for view models bound to WPF; raises PropertyChanged so bindings refresh after a
    /// property changes.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Returns whether the view model is in design or run-time mode.</summary>
        public bool IsInDesignMode
        {
            get
            {
                return IsInDesignModeStatic;
            }
        }

        /// <summary>
        /// Cached after the first read, so the design-mode check runs once per process and every
        /// view model shares the result.
        /// </summary>
        static bool? s_isInDesignMode;
        /// <summary>Returns whether the view is in design or runtime mode.</summary>
        public static bool IsInDesignModeStatic
        {
            get
            {
                if (!s_isInDesignMode.HasValue)
                {
                    var prop = DesignerProperties.IsInDesignModeProperty;
                    // The default value of IsInDesignModeProperty, read through FrameworkElement
                    // metadata, is true only when a designer hosts the view.
                    s_isInDesignMode = (bool)DependencyPropertyDescriptor.FromProperty(prop, typeof(FrameworkElement)).Metadata.DefaultValue;
                }
                return s_isInDesignMode.Value;
            }
        }

        /// <summary>
        /// Raises this object's PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The property that has a new value.</param>
        [NotifyPropertyChangedInvocator]
        protected void OnPropertyChanged([CallerMemberName]string propertyName = "")
        {
            // Copy the delegate first so a handler removed on another thread between the check and
            // the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raises this object's PropertyChanged event.
        /// </summary>
        /// <typeparam name="T">The property's type.</typeparam>
        /// <param name="propertyExpression">A Lambda expression representing the property
        /// that has a new value.</param>
        [NotifyPropertyChangedInvocator]
        protected void OnPropertyChanged<T>(Expression<System.Func<T>> propertyExpression)
        {
            var propertyName = GetPropertyName(propertyExpression);
            // Reads the event twice, so it lacks the local-copy guard the string overload has.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Accepts only a lambda whose body is a property access such as () =&gt; Name; a field,
        /// method call or conversion throws ArgumentException.
        /// </summary>
        protected string GetPropertyName<T>(Expression<System.Func<T>> propertyExpression)
        {
            if (propertyExpression == null)
            {
                throw new System.ArgumentNullException("propertyExpression");
            }

            // A value-type property boxed to object arrives as a Convert node, not a
            // MemberExpression, and is rejected here.
            var memberExpression = propertyExpression.Body as MemberExpression;
            if (memberExpression == null)
            {
                throw new System.ArgumentException("Invalid argument", "propertyExpression");
            }

            var property = memberExpression.Member as System.Reflection.PropertyInfo;
            if (property == null)
            {
                throw new System.ArgumentException("Argument is not a property", "propertyExpression");
            }

            return property.Name;
        }
    }
}
