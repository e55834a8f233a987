namespace BravaTia.Server.VO
{
    /// <summary>
    /// notifies that an RefreshACLEventArgs  asynchronic event has ended
    /// </summary>
    public class RefreshACLEventArgs
    {
        /// <summary>
        /// Carries the new boolean value reported when the refresh ends.
        /// </summary>
        public RefreshACLEventArgs(bool newValue)
        { 
           NewValue = newValue;
        }

        public bool NewValue { get;  }
    }
}
