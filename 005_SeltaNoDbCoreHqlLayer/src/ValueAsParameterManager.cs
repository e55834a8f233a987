/*
 * Turns value-as-parameter nodes into named HQL parameters and later binds their values to an
 * NHibernate query. GetParameter has to be called for each node while the text is built, because
 * ApplyParameters, called afterwards on the created query, binds only the values registered by
 * then. Parameter names come from the alias manager.
 */
using NHibernate;
using SeltaNo.Shared;
using System;
using System.Collections;
using System.Collections.Generic;

namespace SeltaNo.DbCore.HqlLayer
{
	internal sealed class ValueAsParameterManager
	{
		#region Public Constructors

		public ValueAsParameterManager(HqlAliasManager aliasManager)
		{
			#region Checks

			if (aliasManager == null)
			{
				throw new ArgumentNullException(nameof(aliasManager));
			}

			#endregion Checks

			#region Assignment

			AliasManager = aliasManager;
			Parameters = new Dictionary<HqlValueAsParameter, HqlParameter>();

			#endregion Assignment
		}

		#endregion Public Constructors

		#region Public Methods

		public HqlParameter GetParameter(HqlValueAsParameter value)
		{
			#region Checks

			if (value == null)
			{
				throw new ArgumentNullException(nameof(value));
			}

			#endregion Checks

			#region Result

			// Keyed by node instance with default equality, so reusing one node yields one
			// parameter, while equal values in separate nodes get separate parameters.
			return Parameters.GetOrAdd(value, key => Hql.Parameter(AliasManager.GetAlias(value)));

			#endregion Result
		}

		public void ApplyParameters(IQuery query)
		{
			#region Checks

			if (query == null)
			{
				throw new ArgumentNullException(nameof(query));
			}

			#endregion Checks

			#region Apply Parameters

			foreach (var parameterCouple in Parameters)
			{
				var parameter = parameterCouple.Value;
				var paramName = parameter.Name;

				var paramValue = parameterCouple.Key.Value;
				// Collections such as a list of 1 and 2 are bound as list parameters; strings,
				// though enumerable, are bound as single values, and so is null.
				var values = paramValue as IEnumerable;
				if (values != null && !(paramValue is string))
				{
					query.SetParameterList(paramName, values);
				}
				else
				{
					query.SetParameter(paramName, paramValue);
				}
			}

			#endregion Apply Parameters
		}

		#endregion Public Methods

		#region Private Properties

		private HqlAliasManager AliasManager { get; }

		private IDictionary<HqlValueAsParameter, HqlParameter> Parameters { get; }

		#endregion Private Properties
	}
}
