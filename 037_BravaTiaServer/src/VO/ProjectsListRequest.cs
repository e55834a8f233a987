using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The projects list filter (UI GET_PROJECTS_LIST and admin API GetProjectsList). Only the
    /// SlimDateTime bounds travel over the wire; the UTC bounds are filled in on the server, and
    /// DateTime.MinValue leaves a side open.
    /// </summary>
    [DataContract]
    public class ProjectsListRequest : BaseRequest
    {
        [DataMember]
        public List<int> ProjectIDs { get; set; }

        [DataMember]
        public bool ShowDisabled { get; set; }

        [DataMember]
        public ProjectPriority? Priority { get; set; }

        [DataMember]
        public string ProjectName { get; set; }

        [DataMember]
        public ProjectSource? CreationSource { get; set; }

        [DataMember]
        public SlimDateTime StartTime { get; set; }

        [DataMember]
        public SlimDateTime EndTime { get; set; }

        [IgnoreDataMember]
        public DateTime StartTimeUTC { get; set; }

        [IgnoreDataMember]
        public DateTime EndTimeUTC { get; set; }
    }
}
