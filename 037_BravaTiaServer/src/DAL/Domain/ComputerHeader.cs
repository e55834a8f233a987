using System;

namespace BravaTia.Server.DAL.Domain
{
    public sealed class ComputerHeader
    {
        public int? ID { get; set; }
        public string Hostname { get; set; }
        public string IP { get; set; }

        /// <summary>
        /// Creates ComputerHeader instance,  the reason why it's not a constructor is because the is used in HQL-queries
        /// </summary>
        public static ComputerHeader From(Computer computer)
        {
            if (computer == null)
                throw new ArgumentNullException(nameof(computer));

            return new ComputerHeader { ID = computer.ID, Hostname = computer.Hostname, IP = computer.IP };
        }

        
    }
}
