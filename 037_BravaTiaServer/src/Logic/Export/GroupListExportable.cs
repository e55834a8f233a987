/*
 * Wraps a group list unchanged and hands it back from the explicit Export method.
 */
using System.Collections.Generic;
using BravaTia.Server.VO;

namespace BravaTia.Server.Logic.Export
{
    public class GroupListExportable : IExportable<GroupVO>
    {
        public List<GroupVO> Groups { get; set; }

        public GroupListExportable(List<GroupVO> groups)
        {
            // Stores the caller's list reference, so later changes to that list show up in Export.
            Groups = groups;
        }

        List<GroupVO> IExportable<GroupVO>.Export()
        {
            return Groups;
        }
    }
}
