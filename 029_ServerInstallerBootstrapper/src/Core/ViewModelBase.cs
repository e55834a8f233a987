using Server.Installer.Bootstrapper.Core.Fundamentals;

namespace Server.Installer.Bootstrapper.Core
{
    /// <summary>
    /// Common base class for all other view model classes.
    /// </summary>
    public class ViewModelBase : Core.Fundamentals.PropertyNotifyBase
    {
        /// <summary>
        /// Gets root view model.
        /// </summary>
        public RootViewModelBase Root { get; private set; }

        /// <summary>
        /// Gets the current installation state.
        /// </summary>
        public InstallState InstallState
        {
            get { return Model.InstallStateProperty.Value; }
        }

        /// <summary>
        /// Gets model.
        /// </summary>
        public Model Model
        {
            // Requires a non-null root with its Model already set, since the constructor reads
            // through it.
            get { return Root.Model; }
        }

        /// <summary>
        /// Gets product name.
        /// </summary>
        public string ProductName
        {
            get { return Model.ProductName; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewModelBase"/> class.
        /// </summary>
        /// <param name="root">Model root object</param>
        public ViewModelBase(RootViewModelBase root)
        {
            Root = root;
            // Root must have Model assigned before any view model is created, or this throws.
            Model.InstallStateProperty.AddOwner(this);
        }
    }
}
