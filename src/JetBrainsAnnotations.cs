using System;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// Indicates that the marked element should be localized or not.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        /// <summary>
        /// Creates a instance.
        /// </summary>
        public LocalizationRequiredAttribute() : this(true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalizationRequiredAttribute"/> class.
        /// </summary>
        /// <param name="required">if set to <c>true</c> [required].</param>
        public LocalizationRequiredAttribute(bool required)
        {
            Required = required;
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="LocalizationRequiredAttribute"/> is required.
        /// </summary>
        /// <value>
        ///   <c>true</c> if required; otherwise, <c>false</c>.
        /// </value>
        [UsedImplicitly] public bool Required { get; private set; }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            // Two instances are equal whenever Required matches, but GetHashCode uses the base
            // hash, so equal instances need not share a hash code.
            var attribute = obj as LocalizationRequiredAttribute;
            return attribute != null
                && attribute.Required == Required;
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Indicates that the marked method builds a string by a format pattern and optional arguments, like <see cref="System.String.Format(string, object[])"/>.
    /// The parameter named by the attribute holds the format string.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class StringFormatMethodAttribute : Attribute
    {
        /// <summary>
        /// The attribute names the format parameter so tools can check the format string against
        /// the arguments passed after it.
        /// </summary>
        public StringFormatMethodAttribute(string formatParameterName)
        {
            FormatParameterName = formatParameterName;
        }

        [UsedImplicitly]
        public string FormatParameterName { get; private set; }
    }

    /// <summary>
    /// Indicates that the marked parameter holds the name of one of the parameters of the calling method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
    public sealed class InvokerParameterNameAttribute : Attribute
    {
        public InvokerParameterNameAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
        public NotifyPropertyChangedInvocatorAttribute()
        {
        }

        public NotifyPropertyChangedInvocatorAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }
        [UsedImplicitly]

        public string ParameterName { get; private set; }
    }

    /// <summary>
    /// Indicates that the value of the marked element could be <see langword="null"/> sometimes, so the check for null is necessary before its usage.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter |
            AttributeTargets.Delegate,
        AllowMultiple = false, Inherited = true)]
    public sealed class CanBeNullAttribute : Attribute
    {
        public CanBeNullAttribute()
        {
        }
    }

    /// <summary>
    /// Indicates that the value of the marked element can never be <see langword="null"/>.
    /// </summary>
    /// <example><code>
    /// [NotNull] public object Foo()
    /// {
    ///   return null; // Warning: Possible 'null' assignment
    /// }
    /// </code></example>
    [AttributeUsage(
        AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter |
            AttributeTargets.Delegate,
        AllowMultiple = false, Inherited = true)]
    public sealed class NotNullAttribute : Attribute
    {
        public NotNullAttribute()
        {
        }
    }
}
