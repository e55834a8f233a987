using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;

namespace Server.Installer.Bootstrapper.Core.Fundamentals
{
    /// <summary>
    /// Common base class for all business entity objects (models).
    /// </summary>
    public abstract class PropertyNotifyBase : INotifyPropertyChanged
    {
        private Dictionary<string, List<PropertyInfo>> _relatedProperties;

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyNotifyBase"/> class.
        /// </summary>
        protected PropertyNotifyBase()
        {
            // Runs in the base constructor and uses GetType(), so the related-property map covers
            // the derived type's properties, both public and inherited.
            FillRelatedProperties();
        }

        /// <summary>
        /// Property change notification event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Looks up the public property with the specified name on this object.
        /// Calls to this method are compiled only in a Debug build.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
        {
            // Does nothing with the result; an unknown name just gives null and never fails.
            _ = TypeDescriptor.GetProperties(this)[propertyName];
        }

        /// <summary>
        /// Raises the event for the property itself first, then for every property marked with
        /// RelatedProperty naming it.
        /// </summary>
        protected internal virtual void OnPropertyChanged(string propertyName)
        {
            RaisePropertyChanged(propertyName);
            RaiseRelatedPropertiesChanged(propertyName);
        }


        /// <summary>
        /// Raises PropertyChanged event for specified property.
        /// </summary>
        /// <param name="propertyName">name of the property to trigger property change notification for.</param>
        private void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raises PropertyChanged event for all properties dependent on the specified one.
        /// </summary>
        /// <param name="propertyName">name of the property to trigger property change notification for.</param>
        private void RaiseRelatedPropertiesChanged(string propertyName)
        {
            if (_relatedProperties.ContainsKey(propertyName))
            {
                foreach (var pi in _relatedProperties[propertyName])
                {
                    RaisePropertyChanged(pi.Name);
                }
            }
        }

        /// <summary>
        /// Collects dependent properties in a related properties collection.
        /// </summary>
        private void FillRelatedProperties()
        {
            _relatedProperties = new Dictionary<string, List<PropertyInfo>>();

            foreach (var pi in GetType().GetProperties())
            {
                // Only the first RelatedProperty attribute on each property is used.
                var attrs = pi.GetCustomAttributes(typeof(RelatedPropertyAttribute), true);

                if (attrs.Length > 0)
                {
                    var attr = (RelatedPropertyAttribute)attrs[0];
                    List<PropertyInfo> piList;

                    if (!_relatedProperties.ContainsKey(attr.PropertyName))
                    {
                        piList = new List<PropertyInfo>();
                        _relatedProperties[attr.PropertyName] = piList;
                    }
                    else
                    {
                        piList = _relatedProperties[attr.PropertyName];
                    }

                    piList.Add(pi);
                }
            }
        }
    }
}
