using System;

namespace Server.Installer.Bootstrapper.Core.Fundamentals
{
    /// <summary>
    /// This attribute is designed to find related properties of dependency property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RelatedPropertyAttribute : Attribute
    {
        /// <summary>
        /// Gets the name of the dependency property.
        /// </summary>
        public string PropertyName { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelatedPropertyAttribute"/> class.
        /// </summary>
        /// <param name="propertyName">Name of the dependency property.</param>
        public RelatedPropertyAttribute(string propertyName)
        {
            // The name is matched by exact string, so renaming the source property without
            // changing this value silently stops the related notifications.
            PropertyName = propertyName;
        }
    }
}
