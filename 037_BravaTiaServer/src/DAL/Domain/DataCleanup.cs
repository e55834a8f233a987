/*
 * Tracks one data cleanup run: its type, record counts, time ranges and process details, plus a
 * set of entity creation sources kept in two linked forms. CreationSourcesString and
 * CreationSources each update the other when set, so either the comma-separated text or the enum
 * list can be assigned first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public class DataCleanup
    {
        private string _creationSourcesString;

        private IList<EntityCreationSource> _creationSources;

        public DataCleanup()
        {
           
        }

        public virtual int ID { get; set; }

        public virtual string CleanupType { get; set; }

        public virtual int? TotalRecords { get; set; }

        public virtual int? NumberOfRecordsHandled { get; set; }

        public virtual DateTime? StartTime { get; set; }

        public virtual DateTime? EndTime { get; set; }
        public virtual DateTime? UserStartTime { get; set; }

        public virtual DateTime? UserEndTime { get; set; }
        public virtual DateTime? ProcessCurrentEndTime { get; set; }

        public virtual string ProcessName { get; set; }

        public virtual string ProcessDescription { get; set; }

        public virtual string CreationSourcesString
        {
            get { return _creationSourcesString; }
            set
            {
                _creationSourcesString = value;
                if (!string.IsNullOrWhiteSpace(_creationSourcesString))
                {
                    // Blank items, such as the gap in "x,,y", are skipped, and each remaining item
                    // goes through Enum.Parse, which throws on a value it cannot parse. A null or
                    // blank string leaves the list unchanged.
                    IEnumerable<EntityCreationSource> sources = _creationSourcesString.Split(',').Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => (EntityCreationSource) Enum.Parse(typeof (EntityCreationSource), c));
                    _creationSources = sources.ToList();
                }
            }
        }

        public virtual IList<EntityCreationSource> CreationSources
        {
            get { return _creationSources; }
            set
            {
                _creationSources = value;
                // A null list leaves the string unchanged; otherwise the enum names are joined
                // with commas in a form the string setter parses back.
                if (_creationSources != null)
                {
                    _creationSourcesString = string.Join(",", _creationSources.Select(c => c.ToString()));
                }
            }
        }
    }
}
