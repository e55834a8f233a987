using System.Collections.Generic;

namespace BravaTia.Shared.Public
{
    /// <summary>
    /// One license manager type (the Type string is the descriptor servers name in LmType) with its
    /// type-level config items.
    /// </summary>
    public interface ILicenseServerType
    {
        string Type { get; }
        string TypeName { get; }
        bool SupportsAdministration { get; }
        bool SupportDenials { get; }
        IList<string> ConfigNames { get; }
        Dictionary<string, string> ConfigItems { get; }
        void InitDefaultConfigItems();
        void InitConfigItems(Dictionary<string, string> configItems);
    }

    public abstract class LicenseServerType : ILicenseServerType
    {
        protected List<string> _configNames = new List<string>();
        protected Dictionary<string, string> _configValues = new Dictionary<string, string>();

        public abstract string Type { get; }

        public string TypeName => Type;

        public abstract bool SupportsAdministration { get; }

        public virtual bool SupportDenials => false;

        /// <summary>
        /// Fills _configNames and the default values in _configValues.
        /// </summary>
        public abstract void InitDefaultConfigItems();

        public IList<string> ConfigNames => _configNames;

        /// <summary>
        /// The same dictionary for the type's whole life: plug-ins created from this type keep it.
        /// </summary>
        public Dictionary<string, string> ConfigItems => _configValues;

        /// <summary>
        /// Copies the given values into ConfigItems in place, so plug-ins already holding the
        /// dictionary see them; keys not given keep their values.
        /// </summary>
        public void InitConfigItems(Dictionary<string, string> configItems)
        {
            if (configItems == null)
                return;
            foreach (var item in configItems)
                _configValues[item.Key] = item.Value;
        }
    }
}
