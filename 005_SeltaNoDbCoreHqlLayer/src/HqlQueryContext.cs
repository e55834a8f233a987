/*
 * Holds the per-build settings the query builder reads: the database type, which defaults to
 * Unknown when none is given, and an alias manager that is also handed to the parameter manager.
 */
using SeltaNo.Shared;

namespace SeltaNo.DbCore.HqlLayer
{
  public sealed class HqlQueryContext
  {
    private HqlQueryContext(DatabaseType? databaseType)
    {
      this.DatabaseType = databaseType ?? DatabaseType.Unknown;
      AliasManager = new HqlAliasManager();
      this.ParametersManager = new ValueAsParameterManager(AliasManager);
    }
    
    internal DatabaseType DatabaseType { get; }
    internal HqlAliasManager AliasManager { get; }
    internal ValueAsParameterManager ParametersManager { get; }

    internal static HqlQueryContext Create(DatabaseType? databaseType = null)
    {
      return new HqlQueryContext(databaseType);
    }
  }
}
