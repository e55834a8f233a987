/*
 * Answers an agent's request for the projects to offer in its project-selection window. The
 * constructor opens a database session for the customer, which the project repository and user
 * cache share. Dispose closes that session, so the handler must be disposed after HandleRequest.
 * Depending on config, the list holds every valid project or only those assigned to the sending
 * user. An unknown user or an empty list produces an error reply.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Utils;
using BravaTia.Shared.XML;
using log4net;
using SeltaNo.Shared;

namespace BravaTia.Server.Listeners
{
    internal sealed class GetProjectListPerUserRequestHandler : IRequestHandler<XmlUlmContext>
    {
        #region Constructors

        public GetProjectListPerUserRequestHandler(AgentListenerRequestContext context, int projectUiFadingTimeInSeconds, ILog logger = null)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            Context = context;

            Session = context.SessionProducer.OpenSession(context.CustomerMapper.CustomerName, false);
            ProjectUiFadingTimeInSeconds = projectUiFadingTimeInSeconds;
            // No fallback logger is created, so every log call uses the null-conditional operator.
            Logger = logger;
            ProjectHeaderRepository = new ProjectHeaderRepository(context.Analyzer.CustomerName, Session);
            UserHeaderCache = UserHeaderCache.Create(Session, context.Analyzer.CustomerName);
        }

        #endregion

        #region Private Properties

        private ISession Session { get; }

        private AgentListenerRequestContext Context { get; }

        private int ProjectUiFadingTimeInSeconds { get; }

        private ILog Logger { get; }

        private ProjectHeaderRepository ProjectHeaderRepository { get; }

        private UserHeaderCache UserHeaderCache { get; }

        #endregion

        #region Public Methods

        public XmlUlmContext HandleRequest()
        {
            try
            {
                var config = Context.CustomerMapper.Config;
                IList<ProjectHeader> userProjects;
                // When enabled, all valid projects are listed regardless of user assignment.
                if (config.GetBool("project_show_unassigned", false))
                {
                    userProjects = ProjectHeaderRepository.GetAllValidProjects();
                }
                else
                {
                    // The sender is looked up by user name in the session-backed cache.
                    var user = UserHeaderCache.Get(Context.Analyzer.GetSenderUserName());
                    if (user == null)
                    {
                        Logger?.Debug("Failed to initialize User object");
                        return XMLBuilder.BuildErrorMessageContext("Failed to initialize User object");
                    }

                    userProjects = ProjectHeaderRepository.GetUserProjects(user.ID.Value);
                }

                // Null or empty results produce an error reply instead of an empty window.
                if (userProjects.IsNullOrEmpty())
                {
                    return XMLBuilder.BuildErrorMessageContext("There are no projects to show");
                }

                var result = XMLBuilder.CreateContext();
                // The fading time from the constructor is passed through unchanged.
                XMLBuilder.AppendShowProjectsUIMessage(result, userProjects, ProjectUiFadingTimeInSeconds, null);

                return result;
            }
            catch (Exception exception)
            {
                // Errors are logged only when a logger was supplied.
                Logger?.Error("Could not analyze message", exception);

                return XMLBuilder.BuildErrorMessageContext("Could not analyze message");
            }
        }
        #endregion
        
        public void Dispose()
        {
            // Closes the session opened in the constructor, which the repository and cache depend
            // on.
            Session.Dispose();
        }
    }
}
