/*
 * Defines how a project is shown to clients and builds it from a domain Project, converting its
 * UTC start and end dates through SoapBuilder with the caller's RequestHeader.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class ProjectDisplay
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public bool Enabled { get; set; }

        public SlimDateTime StartDate { get; set; }

        public SlimDateTime EndDate { get; set; }

        public ProjectSource CreationSource { get; set; }

        public int AllocatedTime { get; set; }

        public ProjectPriority Priority { get; set; }

        public int PercentDone { get; set; }

        public bool DeletionEnabled { get; set; }

        public string AssociatedGroupName { get; set; }

        /// <summary>
        /// AssociatedGroupName and DeletionEnabled are not set here and stay null and false.
        /// </summary>
        public static ProjectDisplay CopyFrom(Project project, RequestHeader display)
        {
            var newProject = new ProjectDisplay();
            
            // ID is nullable on Project; .Value throws InvalidOperationException when it is null.
            newProject.Id = project.ID.Value;
            newProject.Name = project.ProjectName;
            // IsValid is a char; only '1' gives Enabled true, and any other value such as '0'
            // gives false.
            newProject.Enabled = project.IsValid == '1';

            // Both dates use the same display header, so they are converted the same way.
            newProject.StartDate = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(
                project.StartDate, display);
            newProject.EndDate = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(
                project.EndDate, display);

            newProject.CreationSource = project.CreationSource;
            newProject.AllocatedTime = project.AllocatedTime;
            // A null Priority becomes default(ProjectPriority), the enum's zero value.
            newProject.Priority = project.Priority ?? default(ProjectPriority);
            newProject.PercentDone = project.PercentDone;

            return newProject;
        }

    }
}
