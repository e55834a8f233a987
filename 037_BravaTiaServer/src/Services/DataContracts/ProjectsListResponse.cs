/*
 * Returns a list of ProjectDisplay items and a separate Total count.
 */
using System.Collections.Generic;
using BravaTia.Shared.VO;


namespace BravaTia.Server.Services.DataContracts
{
    public class ProjectsListResponse : BaseResponse
    {
        #region Properties

        public IList<ProjectDisplay> Projects { get; set; }

        public int Total { get; set; }

        #endregion
    }
}
