/*
 * Mapping proxy kinds, numbered implicitly from AllRelevant at 0.
 */
namespace BravaTia.Server.Enums
{
    public enum MappingProxyType
    {
        AllRelevant,
        ParentGroups,
        Users,
        Projects,
        Computers,
        OptionFiles,
        MonitoredProcesses
    }
}
