using BravaTia.Server.Enums;
namespace BravaTia.Server.VO
{

    /// <summary>
    ///  The State Of comands that will effect Port Options
    /// </summary>
    public class PortCommandConfig
    {
         /// <summary>
         /// The broker command that this setting turns on or off.
         /// </summary>
         public BrokerCommands Command { get; set; }

        /// <summary>
        /// Define if is Enable  or not current settings
        /// </summary>
        public bool IsEnabled { get; set; }

    }
}
