/*
 * Persisted entity pairing a ConfigKey string with a raw byte value, the UTC time it changed and
 * an options string.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
	public partial class ConfigUnreported
	{
		public ConfigUnreported()
		{
		}

		public virtual string ConfigKey { get; set; }
		public virtual byte[] ConfigValue { get; set; }
		public virtual DateTime TimeChangedUTC { get; set; }
		public virtual string Options { get; set; }
	}
}
