/*
 * Flattens a group entity into a small value object that can be sorted.
 */
using System;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// Value Object that contains basic group information.
    /// </summary>
    public class GroupVO : IComparable
    {
        public int ID { get; set; }

        public string Name { get; set; }
        
        public bool Enabled { get; set; }

        public bool Editable { get; set; }

        public int? DefaultProjectID { get; set; }

        /// <summary>
        /// Enabled is true only when IsValid is the character '1'. Editable is false only for
        /// groups whose creation source is System. DefaultProjectID stays null when the group has
        /// no default project.
        /// </summary>
        public static GroupVO CopyFrom(Group group)
        {
            var groupForVO = new GroupVO();

            groupForVO.ID = (int)group.ID;
            groupForVO.Name = group.GroupName;
            //if group is invalid - the enabled value should be false
            groupForVO.Enabled = group.IsValid == '1';
            var defaultProject = group.DefaultProject;
            groupForVO.DefaultProjectID = defaultProject?.ID;
            groupForVO.Editable = !(group.CreationSource == EntityCreationSource.System);
            return groupForVO;
        }

        /// <summary>
        /// Orders by ID, then by Name using culture-sensitive string comparison; when this Name is
        /// null it sorts after a non-null Name, and two nulls tie.
        /// </summary>
        public int CompareTo(object obj)
        {
            GroupVO rhs = (GroupVO)obj;
            int result = 0;

            result = this.ID.CompareTo(rhs.ID);
            if (result == 0)
            {
                if (this.Name != null)
                {
                    result = this.Name.CompareTo(rhs.Name);
                }
                else
                {
                    result = rhs.Name == null ? 0 : 1;
                }
            }

            return result;

        }
    }
}
