namespace Lansavex
{
    using System;

    /// <summary>
    /// Marks a public class as obsolete and names the class that replaces it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AObsoleteWithReplacementAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AObsoleteWithReplacementAttribute"/> class.
        /// </summary>
        /// <param name="replacement">The class to use instead.</param>
        public AObsoleteWithReplacementAttribute(Type replacement)
        {
            // The type is stored as given and null is not rejected here, so code reading
            // Replacement must allow for a null value.
            this.Replacement = replacement;
        }

        /// <summary>
        /// Gets the class to use instead.
        /// </summary>
        public Type Replacement { get; }
    }
}
