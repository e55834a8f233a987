/*
 * Stores and queries access-control resources through NHibernate for one customer, whose name is
 * passed to each session the repository opens. Most public methods open their own short-lived
 * session, and the writing ones wrap their work in a transaction that is committed as the last
 * step. Private overloads that take a session let AddServerResource do its lookups, inserts and
 * link checks inside one session and transaction. Resources are mapped entities, while links
 * between entities and resources are written and read with raw SQL against the
 * entities-to-resources table. The two paging methods build the same search filter, so their count
 * and page stay consistent.
 */
using log4net;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace BravaTia.Server.DAL.ACL.Repositories
{
    public class ResourceRepository
    {
        /// <summary>
        /// Passed to every OpenSession call in this class; it is public and mutable, so changing it
        /// makes later calls use another customer's session.
        /// </summary>
        public string CustomerName;
        public ResourceRepository(string custName)
        {
            this.CustomerName = custName;
        }
        
        /// <summary>
        /// Opens a session and transaction, delegates to the private overload and commits; an
        /// exception skips Commit, so nothing from this call is saved.
        /// </summary>
        public void Add(BravaTia.Server.DAL.ACL.Domain.Resource resource)
        {
            using (ISession session = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
            using (ITransaction transaction = session.BeginTransaction())
            {
                Add(resource, session);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Clips oversized text before saving: a 1000-character Description keeps its first 800
        /// characters and a 350-character Name its first 300. Name and Description must be
        /// non-null, because their Length is read before anything else.
        /// </summary>
        private void Add(BravaTia.Server.DAL.ACL.Domain.Resource resource, ISession session)
        {
            if (resource.Description.Length > 800)
            {
                resource.Description = resource.Description.Substring(0, 800);
            }
            if (resource.Name.Length > 300)
            {
                resource.Name = resource.Name.Substring(0, 300);
            }
            // Save only schedules the insert in the given session; it reaches the database on
            // Flush or on Commit.
            session.Save(resource);
        }

        public void Update(BravaTia.Server.DAL.ACL.Domain.Resource resource)
        {
            using (ISession session = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
            using (ITransaction transaction = session.BeginTransaction())
            {
                // Attaches the object, which came from another session, to this new one so the
                // commit writes its current state.
                session.Update(resource);
                transaction.Commit();
            }
        }

        public void Remove(BravaTia.Server.DAL.ACL.Domain.Resource resource)
        {
            using (ISession session = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
            using (ITransaction transaction = session.BeginTransaction())
            {
                session.Delete(resource);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns null when no row has this ID. The entity is returned after its session is
        /// disposed, so it is detached from the database.
        /// </summary>
        public BravaTia.Server.DAL.ACL.Domain.Resource GetById(int resourceID)
        {
            BravaTia.Server.DAL.ACL.Domain.Resource resource = null;
            using (ISession session = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
            {
                resource = session.Get<BravaTia.Server.DAL.ACL.Domain.Resource>(resourceID);
            }
            return resource;
        }

        public IList<BravaTia.Server.DAL.ACL.Domain.Resource> GetAll()
        {
            IList<BravaTia.Server.DAL.ACL.Domain.Resource> list = null;
            using (ISession ses = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
            {
                // Sorted ascending by Name; the list is fully loaded before the session closes.
                list = ses.QueryOver<BravaTia.Server.DAL.ACL.Domain.Resource>().OrderBy(r => r.Name).Asc.List<BravaTia.Server.DAL.ACL.Domain.Resource>();
            }
            return list;
        }

        /// <summary>
        /// Links one resource to several entities. Each list item supplies ENTITY_ID, ENTITY_TYPE
        /// and IS_ALLOWED, and the shared resourceID fills RESOURCE_ID. Any exception is logged and
        /// reported as false instead of being thrown. An empty list commits nothing and returns
        /// true.
        /// </summary>
        public bool AddResourceToEntities(int resourceID, List<BravaTia.Server.VO.ACL.EntityToResource> entities)
        {
            bool ret = false;
            try
            {
                using (ISession session = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
                using (ITransaction transaction = session.BeginTransaction())
                {
                    foreach (BravaTia.Server.VO.ACL.EntityToResource entity in entities)
                    {
                        // The table name comes from a constant and each value is bound as a
                        // parameter, so one row is inserted per list item.
                        ISQLQuery sqlQuery = session.CreateSQLQuery("insert into " + Tables.ACL_ENTITIES_TO_RESOURCES + "(ENTITY_ID, RESOURCE_ID, ENTITY_TYPE, IS_ALLOWED) values( :entityid , :resourceid , :entitytype, :isallowed )");
                        sqlQuery.SetInt32("entityid", entity.ID);
                        sqlQuery.SetInt32("resourceid", resourceID);
                        sqlQuery.SetInt32("entitytype", entity.Type);
                        // IS_ALLOWED is bound with SetEnum, so the column receives the enum's
                        // stored form rather than a plain int.
                        sqlQuery.SetEnum("isallowed", entity.IsAllowed);
                        sqlQuery.ExecuteUpdate();
                    }
                    // Reached only after every insert succeeded; if any insert throws, Commit is
                    // skipped and the exception leaves the using blocks, disposing the uncommitted
                    // transaction.
                    transaction.Commit();
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to commit transaction in AddResourceToEntities function", ex);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Mirror of AddResourceToEntities: the single entity fixes ENTITY_ID and ENTITY_TYPE for
        /// all rows, and each list item gives RESOURCE_ID and IS_ALLOWED. Returns true only when
        /// the commit completes without an exception.
        /// </summary>
        public bool AddResourcesToEntity(BravaTia.Server.VO.ACL.Entity entity, List<BravaTia.Server.VO.ACL.ResourceToEntity> resourceEntityList)
        {
            bool ret = true;
            using (ISession session = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
            using (ITransaction transaction = session.BeginTransaction())
            {
                try
                {
                    foreach (BravaTia.Server.VO.ACL.ResourceToEntity resourceEntity in resourceEntityList)
                    {
                        ISQLQuery sqlQuery = session.CreateSQLQuery("insert into " + Tables.ACL_ENTITIES_TO_RESOURCES + "(ENTITY_ID, RESOURCE_ID, ENTITY_TYPE, IS_ALLOWED) values( :entityid , :resourceid , :entitytype, :isallowed )");
                        sqlQuery.SetInt32("entityid", entity.ID);
                        sqlQuery.SetInt32("resourceid", resourceEntity.ID);
                        sqlQuery.SetInt32("entitytype", entity.Type);
                        sqlQuery.SetEnum("isallowed", resourceEntity.IsAllowed);
                        sqlQuery.ExecuteUpdate();
                    }
                    transaction.Commit();
                    // Commit normally sets WasCommitted; if it does not, the method reports false.
                    if (!transaction.WasCommitted)
                    {
                        transaction.Rollback();
                        ret = false;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to commit transaction in AddResourcesToEntity function", ex);
                    ret = false;
                    transaction.Rollback();
                }
                finally
                { 
                    // The finally block closes the session while still inside the using blocks,
                    // which dispose it again afterwards.
                    if (session.IsOpen)
                    {
                        session.Close();
                        session.Dispose();
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Replaces an entity's whole permission set. All rows for the (id, type) pair are deleted,
        /// then one row is inserted per list item, all in one transaction. With an empty list the
        /// entity is left with no rows and the method still returns true. Errors are logged and
        /// return false.
        /// </summary>
        public bool UpdateRecordEntitiesToResources(int id, int type, List<BravaTia.Server.VO.ACL.ResourceToEntity> resources)
        {
            bool ret = false;
            using (ISession session = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
            using (ITransaction transaction = session.BeginTransaction())
            {
                try
                {
                    ISQLQuery sqlQuery1 = session.CreateSQLQuery("Delete from " + Tables.ACL_ENTITIES_TO_RESOURCES + " where ENTITY_ID = :entityid and ENTITY_TYPE = :entitytype");
                    sqlQuery1.SetInt32("entityid", id);
                    sqlQuery1.SetInt32("entitytype", type);
                    // Deleting first means re-sending an unchanged set does not create duplicate
                    // rows.
                    sqlQuery1.ExecuteUpdate();

                    foreach (BravaTia.Server.VO.ACL.ResourceToEntity temp in resources)
                    {
                        ISQLQuery sqlQuery2 = session.CreateSQLQuery("insert into " + Tables.ACL_ENTITIES_TO_RESOURCES + "(ENTITY_ID, RESOURCE_ID, ENTITY_TYPE, IS_ALLOWED) values( :entityid , :resID , :entitytype , :isAllowed )");
                        sqlQuery2.SetInt32("entityid", id);
                        sqlQuery2.SetInt32("resID", temp.ID);
                        sqlQuery2.SetInt32("entitytype", type);
                        sqlQuery2.SetEnum("isAllowed", temp.IsAllowed);
                        sqlQuery2.ExecuteUpdate();
                    }

                    // Nothing is committed until both the delete and every insert have run, so an
                    // exception before this line leaves the committed rows as they were.
                    transaction.Commit();
                    ret = true;
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to commit transaction in DeleteRecordFromEnitiesToResources function", ex);
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Lists every resource together with this user's link, if one exists. The LEFT OUTER JOIN
        /// keeps resources with no matching row, whose ENTITY_ID and IS_ALLOWED come back null.
        /// Each element is an object array of ID, NAME, ENTITY_ID and IS_ALLOWED. A resource linked
        /// twice to the same id appears twice.
        /// </summary>
        public IList GetAllResourcesAndUserResources(int userID)
        {
            IList ret = null;

            using (ISession session = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
            {
                // The id and ENTITY_TYPE conditions sit in the ON clause rather than a WHERE
                // clause; that placement is what keeps unlinked resources in the result.
                ISQLQuery query = session.CreateSQLQuery("SELECT a.ID , a.NAME , b.ENTITY_ID , b.IS_ALLOWED FROM " + Tables.ACL_RESOURCES + " a LEFT OUTER JOIN " + Tables.ACL_ENTITIES_TO_RESOURCES + " b ON a.ID = b.RESOURCE_ID AND b.ENTITY_ID = :userid AND ENTITY_TYPE = '0' ");
                query.SetInt32("userid", userID);
                ret = query.List();
            }

            return ret;
        }

        /// <summary>
        /// Same shape as the user query, but matches the id against rows whose ENTITY_TYPE is '2'.
        /// </summary>
        public IList GetAllResourcesAndGroupResources(int groupID)
        {
            IList ret = null;

            using (ISession session = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
            {
                ISQLQuery query = session.CreateSQLQuery("SELECT a.ID , a.NAME , b.ENTITY_ID , b.IS_ALLOWED FROM " + Tables.ACL_RESOURCES + " a LEFT OUTER JOIN " + Tables.ACL_ENTITIES_TO_RESOURCES + " b ON a.ID = b.RESOURCE_ID AND b.ENTITY_ID = :groupid AND ENTITY_TYPE = '2' ");
                query.SetInt32("groupid", groupID);
                ret = query.List();
            }

            return ret;
        }

        public BravaTia.Server.DAL.ACL.Domain.Resource GetByName(string resourceName)
        {
            BravaTia.Server.DAL.ACL.Domain.Resource resource = null;
            using (ISession session = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
            {
                resource = GetByName(session, resourceName);
            }
            return resource;
        }

        private BravaTia.Server.DAL.ACL.Domain.Resource GetByName(ISession session, string resourceName)
        {
            // SingleOrDefault returns null when no resource has this exact name and throws when
            // more than one does, so the code relies on names being unique.
            BravaTia.Server.DAL.ACL.Domain.Resource resource =session.QueryOver<BravaTia.Server.DAL.ACL.Domain.Resource>()
                .Where(r=>r.Name==resourceName).SingleOrDefault();
            return resource;
        }

        /// <summary>
        /// Prefix search over resource names with HQL LIKE. For example, an input of "  server_ "
        /// becomes "server_%". Because '_' and '%' in the input stay LIKE wildcards, "server_" also
        /// matches names such as "serverX1". A null input throws on Trim.
        /// </summary>
        public IList<BravaTia.Server.DAL.ACL.Domain.Resource> GetResourcesStartingWith(string chain)
        {
            IList<BravaTia.Server.DAL.ACL.Domain.Resource> list = null;
            using (ISession ses = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
            {
                StringBuilder hql = new StringBuilder(" from Resource r where r.Name like :name");

                IQuery query = ses.CreateQuery(hql.ToString().Trim());
                query.SetString("name", $"{chain.Trim()}%");

                list = query.List<BravaTia.Server.DAL.ACL.Domain.Resource>();
            }
            return list;
        }

        /// <summary>
        /// Makes sure a server has two resources and the role links for them. For a description
        /// "lic1" the names are "server_lic1" and "admin_server_lic1". Each resource is created
        /// only if a resource with that name does not already exist, so repeated calls do not
        /// duplicate them. Only the display resource records the serverID.
        /// </summary>
        public void AddServerResource(int serverID, string serverDescription)
        {
            try
            {
                using (ISession session = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
                using (ITransaction transaction = session.BeginTransaction())
                {
                    string temp = string.Format("server_{0}", serverDescription);
                    BravaTia.Server.DAL.ACL.Domain.Resource resource = this.GetByName(session, temp);
                    if (resource == null)
                    {
                        string description = "Display data of server " + serverDescription + " over any panel in \"BravaTia User Interface\"";
                        resource = new BravaTia.Server.DAL.ACL.Domain.Resource { Description = description, Name = temp, DefaultPermission = BravaTia.Server.Enums.ACLPermissionType.Allow, ServerID = serverID };
                        this.Add(resource, session);
                        // Flush sends the pending insert to the database so the raw SQL link
                        // inserts below, run in the same transaction, can refer to the new row.
                        session.Flush();
                    }

                    temp = string.Format("admin_server_{0}", serverDescription);
                    BravaTia.Server.DAL.ACL.Domain.Resource resourceAdmin = this.GetByName(session, temp);
                    if (resourceAdmin == null)
                    {
                        string adDescription = "License Servers Panel - Permission to Stop/Start/Reread server " + serverDescription;
                        resourceAdmin = new BravaTia.Server.DAL.ACL.Domain.Resource { Description = adDescription, Name = temp, DefaultPermission = BravaTia.Server.Enums.ACLPermissionType.Allow};
                        this.Add(resourceAdmin, session);
                        session.Flush();
                    }

                    // UniqueResult returns null when no role has this name, and the links are then
                    // skipped; it throws when several roles share the name, which ends in the
                    // general catch.
                    BravaTia.Server.DAL.ACL.Domain.Role roleAdmin = session.CreateQuery("from Role r where r.Name = 'admin_role'").UniqueResult<BravaTia.Server.DAL.ACL.Domain.Role>();
                    if(roleAdmin != null)
                    {
                        // The admin role is linked to both resources.
                        this.AddRoleAdminToServerResource(System.Convert.ToInt32(resource.ID), System.Convert.ToInt32(roleAdmin.ID), session);
                        this.AddRoleAdminToServerResource(System.Convert.ToInt32(resourceAdmin.ID), System.Convert.ToInt32(roleAdmin.ID), session);
                    }

                    BravaTia.Server.DAL.ACL.Domain.Role roleAgent = session.CreateQuery("from Role r where r.Name = 'agent_query_role'").UniqueResult<BravaTia.Server.DAL.ACL.Domain.Role>();
                    if (roleAgent != null)
                    {
                        // The agent query role is linked only to the display resource, not to the
                        // admin one.
                        this.AddRoleAdminToServerResource(System.Convert.ToInt32(resource.ID), System.Convert.ToInt32(roleAgent.ID), session);
                    }

                    // Commit is the last step, so an exception anywhere above is logged below and
                    // nothing from this call is kept.
                    transaction.Commit();
                }
            }
            catch (NHibernate.Exceptions.GenericADOException ex) 
            {
                _logger.Error("Failed to insert new Server Resource", ex);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to Add Server Resource", ex);
            }
        }

        /// <summary>
        /// Same steps as the overload above but inside a session the caller owns; it neither begins
        /// nor commits a transaction, so the caller decides when the inserts are committed. Errors
        /// are logged and not rethrown, so the caller's work continues after a failure.
        /// </summary>
        public void AddServerResource(int serverID, string serverDescription, ISession session)
        {
            try
            {
                {
                    string temp = string.Format("server_{0}", serverDescription);
                    BravaTia.Server.DAL.ACL.Domain.Resource resource = this.GetByName(session, temp);
                    if (resource == null)
                    {
                        string description = "Display data of server " + serverDescription + " over any panel in \"BravaTia User Interface\"";
                        resource = new BravaTia.Server.DAL.ACL.Domain.Resource { Description = description, Name = temp, DefaultPermission = BravaTia.Server.Enums.ACLPermissionType.Allow, ServerID = serverID };
                        this.Add(resource, session);
                        session.Flush();
                    }

                    temp = string.Format("admin_server_{0}", serverDescription);
                    BravaTia.Server.DAL.ACL.Domain.Resource resourceAdmin = this.GetByName(session, temp);
                    if (resourceAdmin == null)
                    {
                        string adDescription = "License Servers Panel - Permission to Stop/Start/Reread server " + serverDescription;
                        resourceAdmin = new BravaTia.Server.DAL.ACL.Domain.Resource { Description = adDescription, Name = temp, DefaultPermission = BravaTia.Server.Enums.ACLPermissionType.Allow };
                        this.Add(resourceAdmin, session);
                        session.Flush();
                    }

                    BravaTia.Server.DAL.ACL.Domain.Role roleAdmin = session.CreateQuery("from Role r where r.Name = 'admin_role'").UniqueResult<BravaTia.Server.DAL.ACL.Domain.Role>();
                    if(roleAdmin != null)
                    {
                        this.AddRoleAdminToServerResource(System.Convert.ToInt32(resource.ID), System.Convert.ToInt32(roleAdmin.ID), session);
                        this.AddRoleAdminToServerResource(System.Convert.ToInt32(resourceAdmin.ID), System.Convert.ToInt32(roleAdmin.ID), session);
                    }

                    BravaTia.Server.DAL.ACL.Domain.Role roleAgent = session.CreateQuery("from Role r where r.Name = 'agent_query_role'").UniqueResult<BravaTia.Server.DAL.ACL.Domain.Role>();
                    if (roleAgent != null)
                    {
                        this.AddRoleAdminToServerResource(System.Convert.ToInt32(resource.ID), System.Convert.ToInt32(roleAgent.ID), session);
                    }
                }
            }
            catch (NHibernate.Exceptions.GenericADOException ex)
            {
                _logger.Error("Failed to insert new Server Resource", ex);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to Add Server Resource", ex);
            }
        }

        /// <summary>
        /// Inserts a role link with ENTITY_TYPE '1' and IS_ALLOWED '1' only when none exists for
        /// this role and resource, so calling it again is harmless.
        /// </summary>
        private void AddRoleAdminToServerResource(int resourceID, int roleID, ISession session)
        {
            ISQLQuery queryCount = session.CreateSQLQuery("select count(ENTITY_ID) from " + Tables.ACL_ENTITIES_TO_RESOURCES + " where ENTITY_ID = :entity and RESOURCE_ID = :res and ENTITY_TYPE = '1' ");
            queryCount.SetInt32("entity", roleID);
            queryCount.SetInt32("res", resourceID);
            // The count is compared as text, so the check works whatever numeric type the database
            // driver returns; for example, an Int64 zero becomes "0".
            if (queryCount.UniqueResult().ToString().Trim() == "0")
            {
                ISQLQuery query = session.CreateSQLQuery("INSERT INTO " + Tables.ACL_ENTITIES_TO_RESOURCES + " (ENTITY_ID, RESOURCE_ID, ENTITY_TYPE, IS_ALLOWED) VALUES ( :entity , :res , '1' , '1')");
                query.SetInt32("entity", roleID);
                query.SetInt32("res", resourceID);
                query.ExecuteUpdate();
            }
        }

        /// <summary>
        /// Counts the resources that the paging query would return before Skip and Take. With a
        /// null or blank SearchName it counts every resource. Otherwise a resource is counted when
        /// its Description or its Name contains the trimmed text in any letter case; for example,
        /// "abc" becomes the pattern "%abc%". The initial -1 is replaced whenever the query runs.
        /// </summary>
        public long GetTotalResourcesForPage(BravaTia.Server.VO.ACL.ResourcesForPage requestAnalyze)
        {
            long ret = -1;
            BravaTia.Server.DAL.ACL.Domain.Resource ResourceAlias = null;

            using (ISession session = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
            {
                var query = session.QueryOver<BravaTia.Server.DAL.ACL.Domain.Resource>(() => ResourceAlias);

                if (requestAnalyze.SearchName != null && requestAnalyze.SearchName.Trim() != "")
                {
                    String searchText = requestAnalyze.SearchName.Trim();
                    Disjunction dis = new Disjunction();
                    Restrictions.Disjunction();
                    ICriterion descriptionMatch = Restrictions.On(() => ResourceAlias.Description).IsInsensitiveLike("%" + searchText + "%");
                    ICriterion nameMatch = Restrictions.On(() => ResourceAlias.Name).IsInsensitiveLike("%" + searchText + "%");
                    dis.Add(descriptionMatch);
                    dis.Add(nameMatch);
                    // Applying the Disjunction ORs the two matches together, so a hit in either
                    // column is enough.
                    query.Where(dis);
                }   
                ret = query.RowCountInt64();
            }
            return ret;
        }
    
        /// <summary>
        /// Builds one page of resources with the same search filter as GetTotalResourcesForPage,
        /// then applies sorting and, depending on a licensing flag, paging.
        /// </summary>
        public IList<BravaTia.Server.DAL.ACL.Domain.Resource> GetResourcesForPage(BravaTia.Server.VO.ACL.ResourcesForPage requestAnalyze)
        {
            IList<BravaTia.Server.DAL.ACL.Domain.Resource> list = null;
            BravaTia.Server.DAL.ACL.Domain.Resource ResourceAlias = null;
            Disjunction dis = new Disjunction();
            IQueryOver<BravaTia.Server.DAL.ACL.Domain.Resource, BravaTia.Server.DAL.ACL.Domain.Resource> query;

            using (ISession ses = DAL.Repositories.SessionProducer.Instance.OpenSession(CustomerName, false, 120))
            {
                query = ses.QueryOver<BravaTia.Server.DAL.ACL.Domain.Resource>(() => ResourceAlias);

                if (requestAnalyze.SearchName != null && requestAnalyze.SearchName.Trim() != "")
                {
                    String searchText = requestAnalyze.SearchName.Trim();
                    Restrictions.Disjunction();                            
                    ICriterion descriptionMatch = Restrictions.On(() => ResourceAlias.Description).IsInsensitiveLike("%" + searchText + "%");
                    ICriterion nameMatch = Restrictions.On(() => ResourceAlias.Name).IsInsensitiveLike("%" + searchText + "%");
                    dis.Add(descriptionMatch);
                    dis.Add(nameMatch);
                    query.Where(dis);
                }

                // Defaults to descending. Only a Direction that trims and lower-cases to "asc"
                // gives ascending; any other non-blank value, such as "up", still gives
                // descending.
                bool direction;
                direction = false;

                if (requestAnalyze.Direction != null && requestAnalyze.Direction.Trim() != "")
                {
                    if (requestAnalyze.Direction.Trim().ToLower() == "asc")
                    {
                        direction = true;
                    }
                    else
                    {
                        direction = false;
                    }
                }

                // Sort keys are applied in list order and all use the one direction. Keys other
                // than "name" or "description" are ignored, so ["description", "name"] sorts by
                // description first, then by name.
                if (requestAnalyze.Sort != null && requestAnalyze.Sort.Count > 0)
                {
                    foreach (String sortKey in requestAnalyze.Sort)
                    {
                        switch (sortKey.Trim().ToLower())
                        {
                            case "name":
                                {
                                    if (direction == true)
                                    {
                                        query.OrderBy(() => ResourceAlias.Name).Asc();
                                    }
                                    else
                                    {
                                        query.OrderBy(() => ResourceAlias.Name).Desc();
                                    }
                                    break;
                                }
                            case "description":
                                {
                                    if (direction == true)
                                    {
                                        query.OrderBy(() => ResourceAlias.Description).Asc();
                                    }
                                    else
                                    {
                                        query.OrderBy(() => ResourceAlias.Description).Desc();
                                    }
                                    break;
                                }
                            default:
                                break;
                        }
                    }
                }

                // Skip and Take are applied only when the customer's licence flag is set;
                // otherwise every matching resource is returned. For example, StartRecord 20 and
                // NumberOfRecord 10 return rows 21 to 30. Convert.ToInt32 throws if either value
                // is outside the int range.
                if (BravaTia.Server.Logic.Licensing.BravaTiaLicensingManager.Instance(CustomerName).IsLicenseUsageMonitoringLicensed)
                {
                    query.Skip(System.Convert.ToInt32(requestAnalyze.StartRecord));
                    query.Take(System.Convert.ToInt32(requestAnalyze.NumberOfRecord));
                }
                list = query.List<BravaTia.Server.DAL.ACL.Domain.Resource>();
            }
            return list;
        }

        public void RenameServerResource(string oldServerName, string newServerName)
        {
            // Renames the two resources created by AddServerResource. Each GetByName and Update
            // opens its own session, so the two renames commit separately; an exception on the
            // second leaves the first already renamed. ServerID and the role links are left
            // unchanged.
            BravaTia.Server.DAL.ACL.Repositories.ResourceRepository resourceRepository = new BravaTia.Server.DAL.ACL.Repositories.ResourceRepository(this.CustomerName);
            string temp = "admin_server_" + oldServerName;
            BravaTia.Server.DAL.ACL.Domain.Resource resourceAdmin = resourceRepository.GetByName(temp);

            // A missing resource is only logged at Debug level and the method goes on to the next
            // name.
            if (resourceAdmin != null)
            {
                resourceAdmin.Name = "admin_server_" + newServerName;
                resourceRepository.Update(resourceAdmin);
                _logger.Info("Renamed admin server resource from admin_server_" + oldServerName + " to admin_server_" + newServerName);
            }
            else
            {
                _logger.Debug("Could not rename admin server resource admin_server_" + oldServerName + ". Resource was not found ");
            }

            temp = "server_" + oldServerName;
            BravaTia.Server.DAL.ACL.Domain.Resource server = resourceRepository.GetByName(temp);

            if (server != null)
            {
                server.Name = "server_" + newServerName;
                resourceRepository.Update(server);
                _logger.Info("Renamed server resource from server_" + oldServerName + " to server_" + newServerName);
            }
            else
            {
                _logger.Debug("Could not renamed server resource server_" + oldServerName + ". Resource was not found ");
            }
        }

        #region Private members
        /// <summary>
        /// Static, so every repository instance writes to the same logger for this type.
        /// </summary>
        private static readonly ILog _logger = log4net.LogManager.GetLogger(typeof(ResourceRepository));
        #endregion

    }
}
