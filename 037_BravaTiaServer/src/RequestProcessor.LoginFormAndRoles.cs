/*
 * Turns requests parsed by an analyzer into response messages for the login form, for product
 * feature and feature/package updates, and for role-based access control. Most handlers read their
 * inputs from the analyzer, build a repository for analyzer.CustomerName, check that every
 * referenced role, user, group or resource exists, and only then call the write method, so one bad
 * ID stops the whole write. Write handlers that take a session are gated by CheckPermissionAllowed
 * with a named permission plus the session and useACL. After a successful change they clear
 * ResourceManager._userPermissionCache. Licensing state from BravaTiaLicensingManager.Instance
 * decides which roles and resources are listed. Most failures are caught, logged through _logger
 * and returned as an error message rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.XPath;
using log4net;
using NHibernate;
using NHibernate.Loader.Criteria;
using NHibernate.Transform;
using BravaTia.LicenseManager;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.ACL.Repositories;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Logic.Permissions;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Server.VO.ACL;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using FirebirdSql.Data.FirebirdClient;
using SeltaNo.Shared.IdentityExt;

namespace BravaTia.Server
{
    /// <summary>
    /// Handle XML proc of given xml msg to get xml response from request
    /// </summary>
    public static partial class RequestProcessor
    {
        /// <summary>
        /// Returns the login form settings message, or an error message if anything throws. With
        /// ACL on, an existing login session found by the old session ID from the request is reused
        /// and its trimmed ID, user name and user ID are returned as a LoginSessionResponse. With
        /// no such session, the reply is an AuthenticationRequired form. With ACL off, it returns a
        /// LoginSessionResponse with session ID "0", no user, authentication not required and
        /// trusted authentication off.
        /// </summary>
        public static object ProcessGetLoginFormSettings(IAnalyzer analyzer, bool useACL, string clientIp)
        {
            object response;
            try
            {
                // The default time zone settings are read before the branch so that every
                // successful path sends them to the client.
                var configService = GetConfigService(analyzer);
                var defaultTimezoneSetting = configService.GetDefaultTimeZoneSettings();

                if (useACL)
                {
                    string oldLoginSessionId = analyzer.GetOldLoginSessionIDFormSettings();
                    // A null result here is the normal "no live session" case and sends the caller
                    // to the login screen instead of failing.
                    LoginSession loginSession = GetLoginSessions(analyzer).GetById(oldLoginSessionId);

                    if (loginSession != null)
                    {
                        // In this argument list, false is the authentication-required flag: a
                        // reused session does not need a new login. The last argument tells the
                        // client whether trusted authentication may be offered.
                        response = ResponseBuilder.BuildLoginFormSettings(analyzer, MessageTypes.LoginSessionResponse,
                            loginSession.SessionID.Trim(),
                            loginSession.SessionUser.UserName,
                            loginSession.SessionUser.ID, false, defaultTimezoneSetting,
                            AllowTrustedAuthentication(analyzer));
                    }
                    else
                    {
                        response = ShowLoginScreen(analyzer, configService, defaultTimezoneSetting, AllowTrustedAuthentication(analyzer));
                    }
                }
                else
                {
                    // Without ACL there is no real session, so a fixed ID of "0" and null user
                    // fields are sent, and both authentication flags are false.
                    response = ResponseBuilder.BuildLoginFormSettings(analyzer, MessageTypes.LoginSessionResponse, "0", null, null,
                        false, defaultTimezoneSetting, false);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get login from session", ex);
                // The client gets a GeneralError code with a fixed text; the exception itself only
                // goes to the log.
                response = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.GeneralError, "Failed to get login from session", null);
            }

            return response;
        }

        /// <summary>
        /// True only when the request carries an identity and the configuration enables trusted
        /// authentication. Because of the &amp;&amp; short-circuit, the config service is not
        /// consulted when the identity is null.
        /// </summary>
        private static bool AllowTrustedAuthentication(IAnalyzer analyzer)
        {
            return analyzer.Authentication.Identity != null &&
                   GetConfigService(analyzer).EnabledTrustedAuthentication();
        }


        /// <summary>
        /// Looks up the user for trusted authentication by the domain user name of the request's
        /// identity and returns whatever the user header cache holds for that name. Returns null at
        /// once when the request has no identity.
        /// </summary>
        private static UserHeader FindTrustedUser(IAnalyzer analyzer, ILog logger)
        {
            logger.Debug("Using trusted authentication");

            if (analyzer.Authentication.Identity == null)
            {
                logger.Debug("User identity is null. Can't retrieve authenticated user from DB");
                return null;
            }

            // The lookup goes through the user header cache rather than a repository query, even
            // though the log line below speaks of the users table.
            var userHeaderCache = GetUserHeaderCache(analyzer);
            var domainUserName = analyzer.Authentication.Identity.UserName();

            logger.DebugFormatEx($"User identity found .Looking for user: {domainUserName} in users table", null);

            var userFromHeader = userHeaderCache.Get(domainUserName);

            return userFromHeader;
        }
        

        /// <summary>
        /// Builds the AuthenticationRequired form settings. The authentication-required flag is
        /// true only when three things all hold: roles are licensed, license usage monitoring is
        /// licensed, and the guest account is enabled in configuration. If any one is false, the
        /// flag is false. For example, with roles licensed but usage monitoring unlicensed, the
        /// flag is false whatever the guest setting.
        /// </summary>
        private static object ShowLoginScreen(IAnalyzer analyzer, BravaTia.Server.Logic.ConfigService configService,
            DefaultTimeZoneSettings defaultTimezoneSetting, bool allowTrustedAuthentication)
        {
            bool authenticationRequired = BravaTia.Server.Logic.Licensing.BravaTiaLicensingManager.Instance(analyzer.CustomerName)
                .IsRolesLicensed &&
                                          BravaTia.Server.Logic.Licensing.BravaTiaLicensingManager.Instance(analyzer.CustomerName)
                                              .IsLicenseUsageMonitoringLicensed &&
                                          configService.GetEnableGuestAccount();

            // Session ID, user name and user ID are all null because no session exists yet on this
            // path.
            return ResponseBuilder.BuildLoginFormSettings(analyzer, MessageTypes.AuthenticationRequired, null, null, null,
                authenticationRequired, defaultTimezoneSetting, allowTrustedAuthentication);
        }

        /// <summary>
        /// Downloads a product-feature file from the URL given in the request and stores the
        /// features parsed from it. The response starts as a success message and is replaced by an
        /// error message if the download yields no stream, the file yields no features, the
        /// repository reports failure, or anything throws.
        /// </summary>
        public static string ProcessUpdateProductsFeatures(XmlAnalyzer analyzer)
        {
            string xmlResponse = XMLBuilder.BuildSuccessMessage();

            try
            {
                string urlPath = analyzer.GetUrlToUpdateFeatures();
                ProductFeatureFile getFileFromUrl = new ProductFeatureFile(urlPath);
                // The download runs on its own thread so this handler can bound the wait with Join
                // below.
                Thread thread = new Thread(new ThreadStart(getFileFromUrl.WorkGetProduct));
                thread.Start();

                // Join waits at most 60,000 ms, one minute. GetStream is called after that whether
                // or not the worker has finished, and a null stream is reported below as an error
                // for that URL.
                thread.Join(60000);
                Stream updateFile = getFileFromUrl.GetStream();

                if (updateFile != null)
                {
                    // The parsed list must be non-null and non-empty to go on; an empty file is
                    // treated the same as a file with no features.
                    List<ProductFeature> productsFeaturesList = analyzer.GetProductFeaturesToUpdate(updateFile);

                    if (productsFeaturesList != null && productsFeaturesList.Count > 0)
                    {
                        // The second constructor argument is null here, as in the other feature
                        // update handler.
                        ProductFeatureRepository repProductFeature =
                            new ProductFeatureRepository(analyzer.CustomerName, null);

                        // The repository's bool result is the only failure signal for the write. A
                        // false result changes the reply but is not logged here.
                        bool updateOk = repProductFeature.UpdateProductFeatures(productsFeaturesList);

                        if (!updateOk)
                        {
                            xmlResponse = XMLBuilder.BuildErrorMessage("Failed to update products features");
                        }
                    }
                    else
                    {
                        _logger.Error("No products feature to update were found");
                        xmlResponse = XMLBuilder.BuildErrorMessage("No products feature to update were found");
                    }
                }
                else
                {
                    // The URL is included both in the log and in the error text returned to the
                    // caller.
                    String errMsg = String.Format("Error getting info from url : {0}", urlPath);
                    _logger.Error(errMsg);
                    xmlResponse = XMLBuilder.BuildErrorMessage(errMsg);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to update products features", ex);
                xmlResponse = XMLBuilder.BuildErrorMessage("Failed to update products features");
            }

            return xmlResponse;
        }

        /// <summary>
        /// Same update flow as ProcessUpdateProductsFeatures, but no file is downloaded. It passes
        /// null as the stream, so the list is whatever the analyzer yields for a null source. An
        /// empty or null list is reported as an error.
        /// </summary>
        public static string ProcessUpdateProductsFeatures2( XmlAnalyzer analyzer )
        {
            string xmlResponse = XMLBuilder.BuildSuccessMessage();

            try
            {
                List<ProductFeature> productsFeaturesList = analyzer.GetProductFeaturesToUpdate(null);

                if ( productsFeaturesList != null && productsFeaturesList.Count > 0 )
                {
                    ProductFeatureRepository repProductFeature =
                        new ProductFeatureRepository( analyzer.CustomerName, null );
                    
                    bool updateOk = repProductFeature.UpdateProductFeatures( productsFeaturesList );

                    if ( !updateOk )
                    {
                        xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to update products features" );
                    }
                }
                else
                {
                    _logger.Error( "No products feature to update were found" );
                    xmlResponse = XMLBuilder.BuildErrorMessage( "No products feature to update were found" );
                }
            }
            catch ( Exception ex )
            {
                _logger.Error( "Failed to update products features", ex );
                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to update products features" );
            }

            return xmlResponse;
        }

        /// <summary>
        /// Updates the features/packages table. The reply starts as an error and becomes success
        /// only after the repository update is called. This handler has no try/catch, so exceptions
        /// from the download, the parsing or the repository reach the caller.
        /// </summary>
        public static string ProcessUpdateFeaturesPackages( XmlAnalyzer analyzer )
        {
            string xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to update Features/Packages table" );

            Stream updateFile = null;
            // An empty or null URL skips the download, and updateFile stays null for the analyzer
            // call below.
            string urlPath = analyzer.GetUrlToUpdateFeatures();

            if ( !string.IsNullOrEmpty( urlPath ) )
            {
                ProductFeatureFile getFileFromUrl = new ProductFeatureFile( urlPath );
                Thread thread = new Thread( new ThreadStart( getFileFromUrl.WorkGetProduct ) );
                thread.Start();

                // Same one-minute bounded wait as in ProcessUpdateProductsFeatures; the stream is
                // read whether or not the worker has finished.
                thread.Join( 60000 );
                updateFile = getFileFromUrl.GetStream();
            }

            List<FeaturesPackagesRequest> request = analyzer.GetUpdateFeaturesPackagesRequest( updateFile );
            // Only a null request counts as "nothing to update"; an empty list goes on to the
            // repository.
            if ( request == null )
            {
                _logger.Error( "No features/packages to update were found" );
                xmlResponse = XMLBuilder.BuildErrorMessage( "No features/packages to update were found" );
            }
            else
            {
                FeatureDescriptionRepository repository = new FeatureDescriptionRepository(  analyzer.CustomerName);
                // The repository call returns nothing that is checked here, so reaching the next
                // line means the success message is sent.
                repository.UpdateFeaturesPackages( request );
                xmlResponse = XMLBuilder.BuildSuccessMessage();
            }

            return xmlResponse;
        }

        #region ACL

        /// <summary>
        /// Lists the roles the current licensing allows and transforms the list into a
        /// GetAllRolesResponse message. A null result from GetAll gives an empty list rather than
        /// an error.
        /// </summary>
        public static string ProcessGetAllRoles( XmlAnalyzer analyzer )
        {
            string xmlResponse = "";
            try
            {
                RoleRepository rep = new RoleRepository( analyzer.CustomerName );
                var configService = GetConfigService( analyzer );
                // Guest-role visibility needs both the usage-monitoring license and the guest
                // account enabled in configuration.
                bool isGuestRoleMonitoringLicensed = BravaTiaLicensingManager.Instance( analyzer.CustomerName ).IsLicenseUsageMonitoringLicensed && configService.GetEnableGuestAccount();
                IList<Role> roles = rep.GetAll();
                List<Role> res = new List<Role>();
                if ( roles != null )
                {
                    foreach ( Role role in roles as IList<Role> )
                    {
                        // A role is kept only if it passes all three tests. First, usage
                        // monitoring is licensed or the role is not in DisabledRoles. Second,
                        // guest_role needs the guest flag computed above. Third, when roles are
                        // unlicensed, only admin_role, bravatia_users_role and agent_query_role
                        // pass. For example, with roles unlicensed but monitoring licensed and the
                        // guest account on, guest_role passes the first two tests and fails the
                        // third, so it is dropped.
                        if ( (BravaTiaLicensingManager.Instance( analyzer.CustomerName ).IsLicenseUsageMonitoringLicensed || !OptionsFileProductdPermissions.DisabledRoles.Contains( role.Name )) &&
                            (isGuestRoleMonitoringLicensed || role.Name != "guest_role" ) &&
                            (BravaTiaLicensingManager.Instance( analyzer.CustomerName ).IsRolesLicensed || role.Name == "admin_role" || role.Name == "bravatia_users_role" || role.Name == "agent_query_role" ))
                        {
                            res.Add( role );
                        }
                    }
                }

                // The role list is first built as XML and then run through Transform for the
                // response message type. Both steps sit inside the try, so a failure in either
                // gives the generic error.
                xmlResponse = XMLBuilder.BuildRoleListMessage( res, analyzer.CustomerName );
                xmlResponse = Transform( xmlResponse, MessageTypes.GetAllRolesResponse, analyzer, null );
            }
            catch ( Exception ex )
            {
                _logger.Error( "Failed to get roles list", ex );
                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to get roles list" );
            }
            return xmlResponse;
        }

        /// <summary>
        /// Process delete users from role
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer: xml analyzer</param>
        /// <param name="session">DAL.ACL.Domain.LoginSession: login session</param>
        /// <param name="useACL">bool: useACL</param>
        /// <returns>string of response xml</returns>
        public static string ProcessDeleteUsersFromRole( XmlAnalyzer analyzer, LoginSession session, bool useACL )
        {
            string xmlResponse = XMLBuilder.BuildSuccessMessage();

            try
            {
                if ( CheckPermissionAllowed( "remove_role_user", session, useACL ) )
                {
                    int roleID = analyzer.GetDeleteUsersFromRoleID();
                    List<int> users = analyzer.GetDeleteUsersFromRoleUsersIDs();
                    RoleRepository rep = new RoleRepository( analyzer.CustomerName );

                    // Only an empty list is rejected here; a non-empty list goes on to the
                    // existence checks.
                    if ( ( users != null ) && ( users.Count == 0 ) )
                    {
                        _logger.Error( "Failed to delete users from role because users list is empty" );
                        xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete users from role" );
                    }
                    else
                    {
                        // The role is checked before any user, so an unknown role is reported even
                        // when the user IDs are also bad.
                        if ( rep.GetById( roleID ) != null )
                        {
                            bool ok = true;

                            UserRepository userRep = new UserRepository( analyzer.CustomerName );
                            foreach ( int id in users )
                            {
                                // The first missing user stops the loop, and nothing is deleted.
                                // For example, with users [4, 9, 12] where 9 does not exist, user
                                // 12 is never checked and the role keeps all three links.
                                if ( userRep.GetById( id, false, false ) == null )
                                {
                                    ok = false;
                                    xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete users from role" );
                                    _logger.Error( "Failed to delete users from role because user with id " + id + " not exist" );
                                    break;
                                }
                            }

                            if ( ok )
                            {
                                if ( !rep.DeleteUsersFromRole( roleID, users ) )
                                {
                                    xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete users from role" );
                                }
                                else
                                {
                                    // The cache is cleared only when the repository reports
                                    // success; a failed delete leaves it as it was.
                                    ResourceManager._userPermissionCache.Clear();
                                }
                            }
                        }
                        else
                        {
                            xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete users from role" );
                            _logger.Error( "Failed to delete users from role because role with id " + roleID + " not exist" );
                        }
                    }
                }
                else
                {
                    // Reading session.SessionUser here assumes a session is present when the
                    // permission check fails. If it throws, the catch below returns the generic
                    // delete error instead of the permission message.
                    _logger.Error( string.Format( "User {0} does not have permissions to remove users from roles", session.SessionUser.UserName ) );
                    xmlResponse = XMLBuilder.BuildErrorMessage( "You do not have permissions to remove users from roles" );
                }
            }
            catch ( Exception ex )
            {
                _logger.Error( "Failed to delete users from role", ex );
                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete users from role" );
            }

            return xmlResponse;
        }

        /// <summary>
        /// Process get permission type
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer: xml analyzer</param>
        /// <returns>string of response xml</returns>
        public static string ProcessGetPermissionType( XmlAnalyzer analyzer )
        {
            string xmlResponse = "";
            try
            {
                xmlResponse = XMLBuilder.BuildGetPermissionTypeMessage();
            }
            catch ( Exception ex )
            {
                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to get permission type" );
                _logger.Error( "Failed to get permission type", ex );
            }
            return xmlResponse;
        }

        /// <summary>
        /// Process get role resources
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer: xml analyzer</param>
        /// <returns>string of response xml</returns>
        public static string ProcessGetRoleResources( XmlAnalyzer analyzer )
        {
            string xmlResponse = "";
            try
            {
                int roleId = analyzer.GetRoleResourcesRoleID();
                RoleRepository rep = new RoleRepository( analyzer.CustomerName );

                if ( rep.GetById( roleId ) != null )
                {
                    // Each row is an object array whose element at index 1 is the resource name
                    // used for filtering.
                    IList res = rep.GetRoleResources( roleId );
                    // The filter runs only for a non-empty list and only when usage monitoring is
                    // unlicensed; otherwise the repository list is returned as it is.
                    if ( res != null && res.Count > 0 && !BravaTiaLicensingManager.Instance( analyzer.CustomerName ).IsLicenseUsageMonitoringLicensed )
                    {
                        IList filteredList = new List<Object[]>();
                        foreach ( object[] arr in res )
                        {
                            // The name is trimmed before the lookup, so a name with trailing
                            // spaces still matches its DisabledResources entry.
                            if ( !OptionsFileProductdPermissions.DisabledResources.Contains( arr[1].ToString().Trim() ) )
                            {
                                filteredList.Add( arr );
                            }
                        }
                        // The filtered list replaces the original, so the message builder never
                        // sees the removed rows.
                        res = filteredList;
                    }

                    xmlResponse = XMLBuilder.BuildGetRoleResourcesMessage( res );
                }
                else
                {
                    xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to get role resources" );
                    _logger.Error( "Failed to get role resources because role with id " + roleId + " does not exist" );
                }
            }
            catch ( Exception ex )
            {
                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to get role resources" );
                _logger.Error( "Failed to get role resources", ex );
            }
            return xmlResponse;
        }

        /// <summary>
        /// Process get role details
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer:  xml analyzer</param>
        /// <returns>string of response xml</returns>
        public static string ProcessGetRoleDetails( XmlAnalyzer analyzer )
        {
            string xmlResponse = "";
            try
            {
                int roleID = analyzer.GetRoleDetailsRoleID();
                RoleRepository rep = new RoleRepository( analyzer.CustomerName );

                Role role = rep.GetById( roleID );
                if ( role != null )
                {
                    xmlResponse = XMLBuilder.BuildGetRoleDetailsMessage( role );
                }
                else
                {
                    xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to get role details" );
                    _logger.Error( "Failed to get role details because role with id " + roleID + " does not exist" );
                }
            }
            catch ( Exception ex )
            {
                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to get role details" );
                _logger.Error( "Failed to get role details", ex );
            }
            return xmlResponse;
        }

        /// <summary>
        /// Process delete role
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer: xml analyzer</param>
        /// <param name="session">DAL.ACL.Domain.LoginSession: login session</param>
        /// <param name="useACL">bool: useACL</param>
        /// <returns>string of response xml</returns>
        public static string ProcessDeleteRole( XmlAnalyzer analyzer, LoginSession session, bool useACL )
        {
            string xmlResponse = XMLBuilder.BuildSuccessMessage();
            try
            {
                if ( CheckPermissionAllowed( "delete_role", session, useACL ) )
                {
                    int roleID = analyzer.GetDeleteRoleID();
                    RoleRepository rep = new RoleRepository( analyzer.CustomerName );

                    if ( rep.GetById( roleID ) != null )
                    {
                        if ( !rep.DeleteRole( roleID ) )
                        {
                            xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete role" );
                        }
                        else
                        {
                            // The cache is cleared only on success, so a failed delete leaves it
                            // as it was.
                            ResourceManager._userPermissionCache.Clear();
                        }
                    }
                    else
                    {
                        _logger.Error( "Failed to delete role because role with id " + roleID + " does not exist" );
                        xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete role" );
                    }
                }
                else
                {
                    _logger.Error( string.Format( "User {0} does not have permissions to delete roles", session.SessionUser.UserName ) );
                    xmlResponse = XMLBuilder.BuildErrorMessage( "You do not have permissions to delete roles" );
                }
            }
            catch ( Exception ex )
            {
                _logger.Error( "Failed to delete role", ex );
                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete role" );
            }

            return xmlResponse;
        }

        /// <summary>
        /// Process get resources for page
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer: xml analyzer</param>
        /// <returns>string of response xml</returns>
        public static string ProcessGetResourcesForPage( XmlAnalyzer analyzer )
        {
            string xmlResponse = "";
            try
            {
                ResourcesForPage resourceForPage = analyzer.GetResourceForPage();
                ResourceRepository rep = new ResourceRepository( analyzer.CustomerName );

                // The total comes from a separate count query, so it can be larger than the page
                // returned on the next line.
                long totalResources = rep.GetTotalResourcesForPage( resourceForPage );
                IList<Resource> res = rep.GetResourcesForPage( resourceForPage );

                if ( res != null && res.Count > 0 && !BravaTiaLicensingManager.Instance( analyzer.CustomerName ).IsLicenseUsageMonitoringLicensed )
                {
                    // The total is reduced by the number of disabled resources found in the
                    // returned page. For example, a total of 50 with 3 disabled names in the page
                    // becomes 47.
                    totalResources -= res.Where( r => OptionsFileProductdPermissions.DisabledResources.Contains( r.Name ) ).ToList().Count;
                    // After dropping disabled names, the same list is cut with Skip(StartRecord)
                    // and Take(NumberOfRecord) from the request.
                    res = res.Where( r => !OptionsFileProductdPermissions.DisabledResources.Contains( r.Name ) ).Skip( resourceForPage.StartRecord ).Take( resourceForPage.NumberOfRecord ).ToList();
                }

                xmlResponse = XMLBuilder.BuildResourcesForPageMessage( res, totalResources );
            }
            catch ( Exception ex )
            {
                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to get resources for page" );
                _logger.Error( "Failed to get resources for page", ex );
            }
            return xmlResponse;
        }

        /// <summary>
        /// Process delete role parents
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer: xml analyzer</param>
        /// <param name="session">DAL.ACL.Domain.LoginSession: login session</param>
        /// <param name="useACL">bool: useACL</param>
        /// <returns>string of response xml</returns>
        public static string ProcessDeleteRoleParents( XmlAnalyzer analyzer, LoginSession session, bool useACL )
        {
            string xmlResponse = XMLBuilder.BuildSuccessMessage();
            try
            {
                if ( CheckPermissionAllowed( "add_parent_role", session, useACL ) )
                {
                    int roleID = analyzer.GetDeleteRoleParentsRoleID();
                    List<int> roleParentIDs = analyzer.GetDeleteRoleParentsIDs();
                    RoleRepository rep = new RoleRepository( analyzer.CustomerName );

                    if ( rep.GetById( roleID ) != null )
                    {
                        bool ok = true;
                        // Each parent ID is looked up as a role. The first unknown one stops the
                        // loop, and no links are removed.
                        foreach ( int id in roleParentIDs )
                        {
                            if ( rep.GetById( id ) == null )
                            {
                                _logger.Error( "Failed to delete role parents because role parent with id " + id + " not exist" );
                                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete role parents" );

                                ok = false;
                                break;
                            }
                        }

                        if ( ok )
                        {
                            if ( !rep.DeleteRoleParents( roleID, roleParentIDs ) )
                            {
                                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete role parents" );
                            }
                            else
                            {
                                // The cache is cleared only when the repository reports the delete
                                // succeeded.
                                ResourceManager._userPermissionCache.Clear();
                            }
                        }
                    }
                    else
                    {
                        _logger.Error( "Failed to delete role parents because role with id " + roleID + " not exist" );
                        xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete role parents" );
                    }
                }
                else
                {
                    _logger.Error( string.Format( "User {0} does not have permissions to delete roles to parents", session.SessionUser.UserName ) );
                    xmlResponse = XMLBuilder.BuildErrorMessage( "You do not have permissions to delete Roles from Parents" );
                }
            }
            catch ( Exception ex )
            {
                _logger.Error( "Failed to delete role parents", ex );
                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete role parents" );
            }

            return xmlResponse;
        }

        /// <summary>
        /// Process update role resources
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer: xml analyzer</param>
        /// <param name="session">DAL.ACL.Domain.LoginSession: login session</param>
        /// <param name="useACL">bool: useACL</param>
        /// <returns>string of response xml</returns>
        public static string ProcessUpdateRoleResources( XmlAnalyzer analyzer, LoginSession session, bool useACL )
        {
            string xmlResponse = XMLBuilder.BuildSuccessMessage();
            try
            {
                int roleID = analyzer.GetUpdateRoleResourcesRoleID();


                List<string> errors = new List<string>();

                List<int> resourcesToDelete = null;
                // Without "delete_role_resource", resourcesToDelete stays null, and it is passed
                // as null to the repository below.
                if ( CheckPermissionAllowed( "delete_role_resource", session, useACL ) )
                {
                    resourcesToDelete = analyzer.GetUpdateRoleResourcesDeleteList();
                }
                else
                {
                    _logger.Error( string.Format( "User {0} does not have permissions to remove resources from roles", session.SessionUser.UserName ) );
                    errors.Add( "You do not have permissions to remove resources from roles" );
                }

                // The update list is read with no permission check, and it is iterated below with
                // no null guard.
                List<ResourceForUpdate> resourcesToUpdate = analyzer.GetUpdateRoleResourcesUpdateOrNewList( "update" );

                List<ResourceForUpdate> resourcesToAdd = null;
                // Without "add_role_resource", resourcesToAdd stays null, and the add validation
                // loop is skipped.
                if ( CheckPermissionAllowed( "add_role_resource", session, useACL ) )
                {
                    resourcesToAdd = analyzer.GetUpdateRoleResourcesUpdateOrNewList( "new" );
                }
                else
                {
                    _logger.Error( string.Format( "User {0} does not have permissions to remove resources from roles", session.SessionUser.UserName ) );
                    errors.Add( "You do not have permissions to add resources to roles" );
                }

                if ( errors.Count > 0 )
                {
                    // The error reply is set here, but execution continues. Later steps only
                    // overwrite it with other errors and never reset it to success.
                    xmlResponse = XMLBuilder.BuildErrorMessage( errors );
                }

                RoleRepository rep = new RoleRepository( analyzer.CustomerName );
                // Nothing inside this block changes the reply when the role is missing; it stays
                // as set above.
                if ( rep.GetById( roleID ) != null )
                {
                    ResourceRepository resourcesRepo = new ResourceRepository( analyzer.CustomerName );

                    bool ok = true;
                    // The three lists are checked in order: updates, then additions, then
                    // deletions. The first unknown resource ID stops all checking and prevents any
                    // write.
                    foreach ( ResourceForUpdate resourceForUpdate in resourcesToUpdate )
                    {
                        if ( resourcesRepo.GetById( resourceForUpdate.ResourceID ) == null )
                        {
                            ok = false;
                            xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to update role resources" );
                            _logger.Error( "Failed to update role resources because resource with id " + resourceForUpdate.ResourceID + " not exist" );
                            break;
                        }
                    }

                    if ( ok && resourcesToAdd != null )
                    {
                        foreach ( ResourceForUpdate resourceForUpdate in resourcesToAdd )
                        {
                            if ( resourcesRepo.GetById( resourceForUpdate.ResourceID ) == null )
                            {
                                ok = false;
                                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to update role resources" );
                                _logger.Error( "Failed to update role resources because resource with id " + resourceForUpdate.ResourceID + " does not exist" );
                                break;
                            }
                        }
                    }

                    if ( ok && resourcesToDelete != null )
                    {
                        foreach ( int id in resourcesToDelete )
                        {
                            if ( resourcesRepo.GetById( id ) == null )
                            {
                                ok = false;
                                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to update role resources" );
                                _logger.Error( "Failed to update role resources because resource with id " + id + " does not exist" );
                                break;
                            }
                        }
                    }

                    if ( ok )
                    {
                        // All three lists, null ones included, go to the repository in a single
                        // call.
                        if ( !rep.UpdateRoleResources( roleID, resourcesToDelete, resourcesToUpdate, resourcesToAdd ) )
                        {
                            xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to update role resources" );
                        }
                        else
                        {
                            // The cache is cleared only when the repository reports success.
                            ResourceManager._userPermissionCache.Clear();
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                _logger.Error( "Failed to update role resources", ex );
                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to update role resources" );
            }

            return xmlResponse;
        }

        /// <summary>
        /// Process get role groups
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer: xml analyzer</param>
        /// <returns>string of response xml</returns>
        public static string ProcessGetRoleGroups( XmlAnalyzer analyzer )
        {
            string xmlResponse = "";
            try
            {
                int roleID = analyzer.GetRoleGroupsRoleID();
                RoleRepository rep = new RoleRepository( analyzer.CustomerName );

                if ( rep.GetById( roleID ) != null )
                {
                    GroupRepository repGroups = new GroupRepository( analyzer.CustomerName );
                    xmlResponse = XMLBuilder.BuildGetRoleGroupsMessage( repGroups.GetRoleGroups( roleID ) );
                }
                else
                {
                    _logger.Error( "Failed to get role groups because role with id " + roleID + " does not exist" );
                    xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to get role groups" );
                }
            }
            catch ( Exception ex )
            {
                _logger.Error( "Failed to get role groups", ex );
                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to get role groups" );
            }

            return xmlResponse;
        }

        /// <summary>
        /// Process delete groups from role
        /// </summary>
        /// <param name="analyzer">XmlAnalyzer: xml analyzer</param>
        /// <param name="session">DAL.ACL.Domain.LoginSession: login session</param>
        /// <param name="useACL">bool: useACL</param>
        /// <returns>string of response xml</returns>
        public static string ProcessDeleteGroupsFromRole( XmlAnalyzer analyzer, LoginSession session, bool useACL )
        {
            string xmlResponse = XMLBuilder.BuildSuccessMessage();

            bool successDelete = true;
            try
            {
                if ( CheckPermissionAllowed( "remove_role_group", session, useACL ) )
                {
                    int roleID = analyzer.DeleteGroupsFromRoleID();
                    RoleRepository rep = new RoleRepository( analyzer.CustomerName );

                    if ( rep.GetById( roleID ) != null )
                    {
                        List<int> groups = analyzer.DeleteGroupsFromRoleGroupsIDs();
                        GroupRepository repGroups = new GroupRepository( analyzer.CustomerName );

                        bool ok = true;
                        // The group IDs are read only after the role is confirmed. The first
                        // unknown group stops the loop, and nothing is unlinked.
                        foreach ( int id in groups )
                        {
                            if ( repGroups.GetById( id ) == null )
                            {
                                _logger.Error( "Failed to delete groups from role because group with id " + id + " does not exist" );
                                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete groups" );
                                successDelete = false;

                                ok = false;
                                break;
                            }
                        }

                        if ( ok )
                        {
                            if ( !repGroups.DeleteGroupsFromRole( roleID, groups ) )
                            {
                                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete groups" );
                                successDelete = false;
                            }
                            else
                            {
                                // Called only after the repository reports the groups were
                                // removed. It receives the customer name, the removed group IDs
                                // and null.
                                CheckIfUserGroupsWereChangedHaveRoles( analyzer.CustomerName, groups, null );
                            }
                        }
                    }
                    else
                    {
                        _logger.Error( "Failed to delete groups from role because role with id " + roleID.ToString().Trim() + " does not exist" );
                        xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete groups from role" );
                        successDelete = false;
                    }
                }
                else
                {
                    _logger.Error( string.Format( "User {0} does not have permissions to remove groups from roles", session.SessionUser.UserName ) );
                    xmlResponse = XMLBuilder.BuildErrorMessage( "You do not have permissions to remove groups from roles" );

                    // Setting successDelete to false on every failure path, including the catch,
                    // is what keeps the cache clear below limited to a full success.
                    successDelete = false;
                }
            }
            catch ( Exception ex )
            {
                _logger.Error( "Failed to delete groups from role", ex );
                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to delete groups from role" );

                successDelete = false;
            }

            // Because this check runs after the try/catch, the cache is cleared only when no step
            // failed and nothing threw.
            if ( successDelete )
            {
                ResourceManager._userPermissionCache.Clear();
            }

            return xmlResponse;
        }

        /// <summary>
        /// Replaces a user's roles by removing deletedRolesIDs and adding newRolesIDsToAdd. The
        /// user ID must not be -1 and must exist, and every role in both lists must exist before
        /// UpdateUserRoles is called. This handler takes no session and makes no permission check.
        /// </summary>
        public static string ProcessUpdateUserRoles( XmlAnalyzer analyzer )
        {
            string xmlResponse = XMLBuilder.BuildSuccessMessage();
            try
            {
                int userID = analyzer.GetUpdateUserRolesUserID();
                List<int> deletedRolesIDs = analyzer.GetUpdateUserRolesDeletedRolesIDs();
                List<int> newRolesIDsToAdd = analyzer.GetUpdateUserRolesNewRolesIDsToAdd();

                UserRepository repUser = new UserRepository( analyzer.CustomerName );
                RoleRepository repRole = new RoleRepository( analyzer.CustomerName );

                // A user ID of -1 is rejected before any lookup; the log names that case
                // separately from a user that is not found.
                if ( userID != -1 )
                {
                    if ( repUser.GetById( userID, false, false ) != null )
                    {
                        bool ok = true;
                        // Roles to remove are checked first, then roles to add. The first unknown
                        // ID in either list stops all checking and prevents the update.
                        foreach ( int id in deletedRolesIDs )
                        {
                            if ( repRole.GetById( id ) == null )
                            {
                                _logger.Error( "Failed to update users roles because role with id " + id + " does not exist" );
                                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to update users roles" );
                                ok = false;
                                break;
                            }
                        }

                        if ( ok )
                        {
                            foreach ( int id in newRolesIDsToAdd )
                            {
                                if ( repRole.GetById( id ) == null )
                                {
                                    _logger.Error( "Failed to update users roles because role with id " + id + " does not exist" );
                                    xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to update users roles" );
                                    ok = false;
                                    break;
                                }
                            }
                        }

                        if ( ok )
                        {
                            // The fourth argument is null. This handler does not clear the
                            // permission cache after the update.
                            if ( !repUser.UpdateUserRoles( userID, deletedRolesIDs, newRolesIDsToAdd, null ) )
                            {
                                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to update users roles" );
                            }
                        }
                    }
                    else
                    {
                        _logger.Error( "Failed to update users roles because user with id " + userID + " not exist" );
                        xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to update users roles" );
                    }
                }
                else
                {
                    _logger.Error( "Failed to update users roles because user id is -1" );
                    xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to update users roles" );
                }
            }
            catch ( Exception ex )
            {
                _logger.Error( "Failed to update users roles", ex );
                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to update users roles" );
            }

            return xmlResponse;
        }

        /// <summary>
        /// Returns the license activity panel permissions for the session user. With ACL on, the
        /// user ID comes from the session's user; with ACL off, it stays 0.
        /// GetLicenseActivityPanelPermissions is then called with useACL, that user ID and true.
        /// </summary>
        public static string ProcessGetLicenseActivityPanelPermissions( XmlAnalyzer analyzer, LoginSession loginSession, bool useACL )
        {
            string xmlResponse = "";
            try
            {
                // 0 is the ID passed when ACL is off, and it is also what reaches the call below
                // if the session or its user is missing.
                int userID = 0;
                if ( useACL )
                {
                    UserHeader user = null;
                    if ( loginSession != null )
                    {
                        user = loginSession.SessionUser;
                    }

                    // Both the session user and its nullable ID must be present to take the user's
                    // ID.
                    if ( user != null && user.ID != null )
                    {
                        userID = user.ID.Value;
                    }
                    else
                    {
                        _logger.Error( "Failed to get license activity panel permission because user or login session is null" );
                        xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to get license activity panel permission" );
                    }
                }

                // This line runs on every path that does not throw, so the reply is built from the
                // permissions helper result and replaces the error message set just above.
                xmlResponse = XMLBuilder.BuildGetLicenseActivityPanelPermissionsMessage( PermissionsHelper.Instance.GetLicenseActivityPanelPermissions( useACL, userID, true ) );
            }
            catch ( Exception ex )
            {
                _logger.Error( "Failed to get license activity panel permission", ex );
                xmlResponse = XMLBuilder.BuildErrorMessage( "Failed to get license activity panel permission" );
            }

            return xmlResponse;
        }

        #endregion
    }
}
