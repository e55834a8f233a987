/*
 * Reconciles the groups, users and hosts parsed from one options file with the database, then
 * re-links the option file to the resulting groups. Lines are grouped by group name and merged,
 * user and host names are gathered from entity commands and group members, and each name is loaded
 * or created. Each file group is then resolved to a reused or new database group. Inside one
 * session and transaction, every group's stale members are removed before any group's file members
 * are added. Instances share a static per-name lock used while resolving users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using SeltaNo.Shared;
using NHibernate;
using BravaTia.Shared;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.Enums;

namespace BravaTia.Server.Logic.OptionFiles
{
	public class OptionsFileEntityHandler
	{
		private enum Operation
		{
			AddToGroup,
			RemoveFromGroup
		}

		/// <summary>
		/// Static, so the per-name lock taken in HandleUsers is shared by every handler instance,
		/// not just this one.
		/// </summary>
		private static NamedLocker Locker { get; } = new NamedLocker(false);

		private readonly string _customerName;

		private OptionFile _optionFile;

		private readonly log4net.ILog _logger;

		private UserHeaderCache _userCache;

		public OptionsFileEntityHandler(string customerName, OptionFile optionsFile, log4net.ILog logger)
		{
			_customerName = customerName;
			_optionFile = optionsFile;
			_logger = logger;
			_userCache = CustomerMapper.Map[customerName].GetUserHeaderCache();
		}

		// entry point of new handling 
		public void HandleOptionsFileEntities(List<OptionFileHandler.OptionLine> lines)
		{
			// prepare options file groups
			List<Group> currentOptionsFileGroups = PrepareOptionsFileGroups(lines);

			// Users and hosts are resolved before HandleGroups because it matches each group's
			// members against these lists by name, and the merged groups contribute names of their
			// own.
			List<User> users = ManageUsers(lines, currentOptionsFileGroups);
			List<Computer> hosts = ManageComputers(lines, currentOptionsFileGroups);

			List<Group> updatedGroups = HandleGroups(currentOptionsFileGroups, users, hosts);

			// remove old option file association and update the new one (we don't need to remove all if we use lambdas to manage group removal
			UpdateOptionsFile(updatedGroups);
		}

		private void UpdateOptionsFile(List<Group> dbGroups)
		{
			// Groups are split by their flag characters; a group with neither flag set to '1' ends
			// up in neither list and is dropped from the option file.
			_optionFile.Groups = dbGroups.Where(g => g.IsUsersGroup == '1').ToList();
			_optionFile.HostGroups = dbGroups.Where(g => g.IsComputersGroup == '1').ToList();
			
			new OptionFileRepository(_customerName).Update(_optionFile);
		}

		// prepare optionfile groups entities, duplicates remove and merge begins here.
		private List<Group> PrepareOptionsFileGroups(List<OptionFileHandler.OptionLine> lines)
		{
			// Lines without a group are skipped, and the grouping key uses the default
			// case-sensitive string comparison, so "Eng" and "eng" become two separate groups.
			Dictionary<string, List<OptionFileHandler.OptionLine>> dict =
				lines.Where(l => l.Group != null).GroupBy(g => g.Group.GroupName).ToDictionary(g => g.Key, g => g.ToList());
			
			return MergeGroupLines(dict);
		}

		// extract computers from options file and synchronize with db, so we can establish relations in group
		private List<Computer> ManageComputers(List<OptionFileHandler.OptionLine> lines, List<Group> currentOptionsFileGroups)
		{
			// entity type 4 is a host
			List<IOptCommand> cmdWithHosts = lines
				.Where(l => l.OptionLinePair != null)
				.Select(l => l.OptionLinePair.Command)
				.Where(c => c is OptCommandWithEntity && ((OptCommandWithEntity)c).EntityType == 4)
				.ToList();

			// Host names come both from entity commands and from members of computer groups, so a
			// host only named in a DESIGNATE group is still loaded or created.
			List<string> allHostsInOptionsFile = GetDistinctHostsList(cmdWithHosts, currentOptionsFileGroups);

			return HandleComputers(allHostsInOptionsFile);
		}

		// extract users from options file and synchronize with db, so we can establish relations in group
		private List<User> ManageUsers(List<OptionFileHandler.OptionLine> lines, List<Group> currentOptionsFileGroups)
		{
			// entity type 1 is a user
			List<IOptCommand> cmdWithUsers = lines
				.Where(l => l.OptionLinePair != null)
				.Select(l => l.OptionLinePair.Command)
				.Where(c => c is OptCommandWithEntity && ((OptCommandWithEntity)c).EntityType == 1)
				.ToList();

			List<string> allUsersInOptionsFile = GetDistinctUsersList(cmdWithUsers, currentOptionsFileGroups);
			
			return HandleUsers(allUsersInOptionsFile);
		}

		private void CleanUnusedOptionsFileGroups(IEnumerable<Group> currentOptionFileGroups, List<Group> updatedGroups)
		{
		}

		// compare options file data to db groups to understand what to remove and what to add
		private List<string> GetDistinctHostsList(List<IOptCommand> cmdWithHosts, List<Group> currentOptionsFileGroups)
		{
			// collect all hosts from options file
			List<string> allHostsInOptionsFile = cmdWithHosts.Select(cmd => ((OptCommandWithEntity)cmd).EntityName).ToList();

			// collect all hosts from options file groups
			List<string> currentHostsInProgram = currentOptionsFileGroups.Where(g => g.IsComputersGroup == '1').SelectMany(g => g.Computers).Select(u => u.Hostname).ToList();

			// concat lists and leave only unique
			currentHostsInProgram.AddRange(allHostsInOptionsFile);
			// Distinct keeps the first occurrence, and group members are listed before command
			// entities, so their casing wins: group "HostA" plus command "hosta" yields only
			// "HostA".
			return currentHostsInProgram.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		}
		
		private List<string> GetDistinctUsersList(List<IOptCommand> cmdWithUsers, List<Group> currentOptionsFileGroups)
		{
			// collect all users from options file
			List<string> allUsersInOptionsFile = cmdWithUsers.Select(cmd => ((OptCommandWithEntity)cmd).EntityName).ToList();

			// collect all users from options file groups
			List<string> currentUsersInProgram = currentOptionsFileGroups.Where(g => g.IsUsersGroup == '1').SelectMany(g => g.Users).Select(u => u.UserName).ToList();

			// concat lists and leave only unique
			currentUsersInProgram.AddRange(allUsersInOptionsFile);
			// Same rule as for hosts: group members come first, so their spelling of a user name
			// is the one kept.
			return currentUsersInProgram.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		}


		// mege duplicate groups lines inside one options file
		private List<Group> MergeGroupLines(Dictionary<string, List<OptionFileHandler.OptionLine>> groupsLines)
		{
			List<Group> mergedGroups = new List<Group>();
			foreach (var item in groupsLines)
			{
				// The first line's Group object is reused and changed in place. Only its flag
				// decides whether users or computers are merged, and the flags on later lines are
				// ignored. For example, lines for "eng" with users a, B and b, c merge into a, B,
				// c.
				Group firstGrp = item.Value.First().Group;

				// hosts can contain duplicates from various DESIGNATE lines, so we merge and distinct them
				if (firstGrp.IsComputersGroup == '1')
				{
					// This merge compares with InvariantCultureIgnoreCase, while the later lookups
					// use OrdinalIgnoreCase.
					firstGrp.Computers = item.Value.SelectMany(l => l.Group.Computers).Distinct(
							EqualityComparerByString<Computer>.Create(comp => comp.Hostname, StringComparer.InvariantCultureIgnoreCase))
						.ToList();
				}
				// users can contain duplicates from various GROUP lines, so we merge and distinct them
				else
				{
					firstGrp.Users = item.Value.SelectMany(l => l.Group.Users).Distinct(EqualityComparerByString<User>.Create(user => user.UserName, StringComparer.InvariantCultureIgnoreCase)).ToList();
				}

				mergedGroups.Add(firstGrp);
			}

			return mergedGroups;
		}


		/// <summary>
		/// Returns one Computer per name, in input order. Missing names are created through
		/// AddImmediateCached. AddHostsToHostGroup later reads ID.Value on these objects, so each
		/// must carry an ID by then.
		/// </summary>
		private List<Computer> HandleComputers(List<string> computerNames)
		{
			List<Computer> computers = new List<Computer>();

			ComputerRepository repo = new ComputerRepository(_customerName);
			
			foreach (var compName in computerNames)
			{
				Computer comp = repo.GetByComputerNameCached(compName);
				
				if (comp == null)
				{
					Computer newComp = new Computer() { Hostname = compName };

					// we don't need to create licensing project every time, so we don't need to pass ActiveHost to this function
					repo.AddImmediateCached(newComp);

					computers.Add(newComp);
					continue;
				}
				
				computers.Add(comp);
			}

			return computers;
		}

		private List<Group> HandleGroups(IList<Group> optionsFileGroups, List<User> users, List<Computer> hosts)
		{
			// map groups to users and hosts
			Dictionary<Group, List<User>> operationUsersMap = new Dictionary<Group, List<User>>();
			Dictionary<Group, List<Computer>> operationHostsMap = new Dictionary<Group, List<Computer>>();
			List<Group> groups = new List<Group>();

			optionsFileGroups.ToList().ForEach(optionsFileGroup =>
					   {
						   // Resolution may create a new database group whose member lists start
						   // empty, so the maps below hold the file's members separately.
						   Group dbGroup = AddOrGetGroup(optionsFileGroup);

						   groups.Add(dbGroup);

						   // Members are matched case-insensitively against the already-resolved
						   // users and hosts, so the maps hold database entities rather than the
						   // parsed placeholders.
						   List<User> osUsers = users.Where(
							   u => optionsFileGroup.Users.Select(ou => ou.UserName).Contains(u.UserName, StringComparer.OrdinalIgnoreCase))?.ToList();
						   // Dictionary.Add needs each resolved group to be a distinct key; a
						   // repeated key throws ArgumentException before the transaction opens.
						   operationUsersMap.Add(dbGroup, osUsers);


						   List<Computer> osHosts = hosts.Where(
							   c => optionsFileGroup.Computers.Select(ou => ou.Hostname).Contains(c.Hostname, StringComparer.OrdinalIgnoreCase))?.ToList();
						   operationHostsMap.Add(dbGroup, osHosts);
					   });

			// Both passes and the commit share one session and transaction, so every group's
			// removals are applied before any group's additions. An exception skips Commit, and
			// disposing the uncommitted transaction rolls it back.
			using (var session = SessionProducer.Instance.OpenSession(_customerName))
			using (var transaction = session.BeginTransaction())
			{
				// remove items first
				foreach (var grp in groups)
				{
					var operationUsers = operationUsersMap[grp];
					var operationHosts = operationHostsMap[grp];

					SetGroupMembers(session, grp, operationUsers, operationHosts, Operation.RemoveFromGroup);
				}

				// add items next
				foreach (var grp in groups)
				{
					var operationUsers = operationUsersMap[grp];
					var operationHosts = operationHostsMap[grp];

					SetGroupMembers(session, grp, operationUsers, operationHosts, Operation.AddToGroup);
				}

				transaction.Commit();
			}

			return groups;
		}

		// we add and remove users and hosts for option file group
		private void SetGroupMembers(ISession session, Group dbGroup, List<User> optionsFileUsers, List<Computer> optionsFileComputers, Operation operation)
		{
			// The removal set is recomputed on each pass: database members whose names are absent
			// from the file list. For example, database members {alice, bob} and file members
			// {Alice, carol} remove bob on the first pass and add carol on the second.
			if (dbGroup.IsUsersGroup == '1')
			{
				List<User> usersToRemove = dbGroup.Users
				                                  .Except(optionsFileUsers, new LambdaComparer<User>((x, y) => x.UserName.Equals(y.UserName, StringComparison.OrdinalIgnoreCase)))
				                                  .ToList();

				if (operation == Operation.RemoveFromGroup)
				{
					RemoveUsersFromGroup(dbGroup, usersToRemove, session);
				}
				else if (operation == Operation.AddToGroup)
				{
					AddUsersToGroup(dbGroup, optionsFileUsers, session);
				}

				// Runs on both the remove pass and the add pass, whichever operation is requested.
				UpdateUsersDefaultGroup(dbGroup, usersToRemove);
			}
			else if (dbGroup.IsComputersGroup == '1')
			{
				List<Computer> computersToRemove = dbGroup.Computers
				                                          .Except(optionsFileComputers, new LambdaComparer<Computer>((x, y) => x.Hostname.ToLower().Equals(y.Hostname.ToLower())))
				                                          .ToList();

				if (operation == Operation.RemoveFromGroup)
				{
					RemoveComputersFromGroup(dbGroup, computersToRemove, session);
				}
				else if (operation == Operation.AddToGroup)
				{
					AddHostsToHostGroup(dbGroup, optionsFileComputers, session);
				}
			}
		}

		/// <summary>
		/// Both lists are built before either assignment. Removed users whose default was this
		/// group fall back to the everyone group, and members still defaulting to the everyone
		/// group take this group as their default.
		/// </summary>
		private void UpdateUsersDefaultGroup(Group dbGroup, IEnumerable<User> usersRemovedFromGroup)
		{
			List<User> resetDefaultGroupUsers = usersRemovedFromGroup.Where(u => u.DefaultGroup?.ID == dbGroup.ID).ToList();
			List<User> defaultedGroupUsers = dbGroup.Users.Where(u => u.DefaultGroup?.ID == GroupRepository.BravaTiaEveryoneGroup.ID).ToList();

			resetDefaultGroupUsers.ForEach(u => u.DefaultGroup = GroupRepository.BravaTiaEveryoneGroup);
			defaultedGroupUsers.ForEach(u => u.DefaultGroup = dbGroup);
		}

		// find group inside current server or add to db as new
		private Group AddOrGetGroup(Group optionsFileGroup)
		{
			GroupRepository groupRepo = new GroupRepository(_customerName);

			// Looks the group up by its original file name together with the suffixed unique name,
			// fetching option files, users and computers with it.
			var currentGroup = groupRepo.GetByOriginalName(optionsFileGroup.GroupName, GetUniqueGroupName(optionsFileGroup.GroupName), true,
				new List<MappingProxyType>() { MappingProxyType.OptionFiles, MappingProxyType.Users, MappingProxyType.Computers });

			//create if they does not exist
			if (currentGroup == null)
			{
				// When nothing is found, the new group keeps the plain file name rather than the
				// suffixed one.
				var newGrp = CreateOptGroup(optionsFileGroup.GroupName, optionsFileGroup);
				groupRepo.Add(newGrp, false, false);
				return newGrp;
			}

			// leave group which already has parent server equal current one	
			IList<int> serverIds = GetOptionsFileRelatedLicenseServers(currentGroup.ID.Value, currentGroup.IsUsersGroup);
			// An existing group is reused when it is already tied to this option file's parent
			// server, or when it was not created from LDAP and has no related servers. Otherwise a
			// separate suffixed group is created.
			if (serverIds.Any(srvId => srvId == _optionFile.ParentServer.ID) ||  //same server
			    (currentGroup.CreationSource != EntityCreationSource.LDAP && serverIds.IsNullOrEmpty()))
			{
				_logger.Info($"Found exists group:{currentGroup.GroupName} original name:{currentGroup.OriginalName} ");
				// Only the users flag is compared; when it differs, both flags are copied from the
				// file group and saved.
				if (currentGroup.IsUsersGroup != optionsFileGroup.IsUsersGroup)
				{
					currentGroup.IsUsersGroup = optionsFileGroup.IsUsersGroup;
					currentGroup.IsComputersGroup = optionsFileGroup.IsComputersGroup;

					groupRepo.Update(currentGroup);
				}

				return currentGroup;
			}
			var newUniqName = CreateOptGroup(GetUniqueGroupName(optionsFileGroup.GroupName), optionsFileGroup);

			groupRepo.Add(newUniqName, false, false);

			return newUniqName;
		}

		// return options file servers which already created and equal to current server
		private IList<int> GetOptionsFileRelatedLicenseServers(int groupId, char isUserGroup)
		{
			// Any flag other than '1' is treated as a computer group and goes to the
			// computer-group repository.
			if (isUserGroup == '1')
			{
				OptGroupRepository optGrpRepo = new OptGroupRepository(_customerName);
				return optGrpRepo.GetRelatedLicenseServers(groupId);
			}
			else
			{
				OptComputerGroupRepository optCompGrpRepo = new OptComputerGroupRepository(_customerName);
				return optCompGrpRepo.GetRelatedLicenseServers(groupId);
			}
		}

		private Group CreateOptGroup(string groupUniqueName, Group optionsFileGroup)
		{
			_logger.Info($"Create new group:{groupUniqueName} for options file:{_optionFile.ID} at server:{_optionFile.ParentServer.Description} ");
			return new Group
			{
				GroupName = groupUniqueName,
				OriginalName = optionsFileGroup.GroupName,
				CreationSource = EntityCreationSource.OptionFile,
				IsUsersGroup = optionsFileGroup.IsUsersGroup,
				IsComputersGroup = optionsFileGroup.IsComputersGroup,
				Users = new List<User>(),
				Computers = new List<Computer>(),
			};
		}

		private List<User> HandleUsers(List<string> allUsersInOptionsFile)
		{
			List<User> users = new List<User>();

			using (var session = SessionProducer.Instance.OpenSession(_customerName))
			{
                // The cache is batch-loaded first so the per-name Get calls below are served from
                // it. Item1 is the count already cached and Item2 the count newly loaded.
                var result = _userCache.BatchLoad(_customerName, allUsersInOptionsFile);
                _logger.InfoFormat($"{result.Item1} users already in cache, {result.Item2} users loaded to cache (of total:{allUsersInOptionsFile.Count}) ");
                foreach (var optUser in allUsersInOptionsFile)
				{
					// The per-name lock keeps two handlers from both seeing a name as missing and
					// both creating that user.
					lock (Locker.GetLock(optUser))
					{
                        UserHeader existingUser = _userCache.Get(optUser);
                        if (existingUser == null)
						{
							// create a new user
							User user = new User(optUser, EntityCreationSource.OptionFile)
							{
								Groups = new List<Group>() { GroupRepository.BravaTiaEveryoneGroup },
								Projects = new List<Project>(),
								DefaultGroup = GroupRepository.BravaTiaEveryoneGroup
							};

							// A new user starts in the everyone group with that group as default
							// and is persisted immediately. Existing users are rebuilt from their
							// cached header.
							user.Add(_customerName, false);
							users.Add(user);
						}
						else
						{
							users.Add(existingUser.ToUser());
						}
					}
				}
			}

			return users;
		}

		// only option to new hosts into db is is to do it the old way until optimize JoinQueryFetchProvider
		private void AddHostsToHostGroup(Group hostGroup, IList<Computer> computers, ISession session)
		{
			// A null or empty list leaves the group untouched.
			if (computers != null && computers.Count > 0)
			{
				if (hostGroup.Computers == null)
					hostGroup.Computers = new List<Computer>();

				ComputerRepository computerRepository = new ComputerRepository(_customerName);

				foreach (var computer in computers)
				{
					// SingleOrDefault throws if the group already holds two hosts whose names
					// differ only in case.
					Computer newComp = hostGroup.Computers.SingleOrDefault(hgr => hgr.Hostname.Equals(computer.Hostname, StringComparison.OrdinalIgnoreCase));
					if (newComp == null)
					{
						// The host is reloaded in the shared session, and both sides of the
						// association are updated so the transaction tracks the link.
						newComp = computerRepository.GetById(computer.ID.Value, true, session);
						hostGroup.Computers.Add(newComp);
						newComp.ComputerGroups.Add(hostGroup);
					}
				}
			}
		}

		private void AddUsersToGroup(Group group, IList<User> users, ISession session)
		{
			if (users != null && users.Count > 0)
			{
				if (group.Users == null)
					group.Users = new List<User>();

				UserRepository userRepository = new UserRepository(_customerName);

				foreach (var user in users)
				{
					User newUser = group.Users.SingleOrDefault(ugr => ugr.UserName.Equals(user.UserName, StringComparison.OrdinalIgnoreCase));
					if (newUser == default(User))
					{
						// Reloaded in the shared session; if no database user is found, the object
						// passed in is linked instead.
						newUser = userRepository.GetByUserName(user.UserName, true, false, session, _logger);

						if(newUser == null)
						{
							 newUser = user;
						}

						group.Users.Add(newUser);

						// The back-reference on the user is added only when the group already has
						// an ID, so a just-created group gets only the group-side link.
						if (group.ID != null)
						{
							if (newUser.Groups == null)
							{
								newUser.Groups = new List<Group>();
							}

							newUser.Groups.Add(group);
						}
					}
				}
			}
		}

		private string GetUniqueGroupName(string groupName)
		{
			// For example, group "eng" in option file 12 becomes "eng_opt_12".
			return string.Format("{0}_opt_{1}", groupName, _optionFile.ID);
		}

		private void RemoveUsersFromGroup(Group group, List<User> users, ISession session)
		{
			if (users != null && users.Count > 0)
			{
				// remove users explicitly
				UserRepository userRepository = new UserRepository(_customerName);
				foreach (var removeUser in users)
				{
					// Each user is reloaded by ID in the shared session, and the membership is
					// found by matching group IDs rather than object identity.
					User userToRemove = userRepository.GetById(removeUser.ID.Value, true, session, true);

					var userGroupToRemove = userToRemove.Groups.SingleOrDefault(g => g.ID == group.ID);
						
					if (userGroupToRemove != null)
					{
						//reset user default group if needed
						if (userToRemove.DefaultGroup?.ID == userGroupToRemove.ID)
						{
							userToRemove.DefaultGroup = GroupRepository.BravaTiaEveryoneGroup;
						}

						group.Users.Remove(userToRemove);
						userToRemove.Groups.Remove(userGroupToRemove);
						
						// The update is sent through the shared session, so it commits or rolls
						// back with the other membership changes.
						userToRemove.Update(session, false, null, false);
					}
				}
			}
		}

		private void RemoveComputersFromGroup(Group group, List<Computer> computers, ISession session)
		{
			if (computers != null && computers.Count > 0)
			{
                               ComputerRepository computerRepository = new ComputerRepository(_customerName);

				foreach (var hostToRemove in computers)
				{
					// Hosts follow the same reload-and-match-by-ID pattern as users, but no
					// default-group reset applies to them.
					Computer computer = computerRepository.GetById(hostToRemove.ID.Value, true, session);
                                        Group computerGroup = computer.ComputerGroups.SingleOrDefault(g => g.ID == group.ID);
					if (computerGroup != null)
					{
						group.Computers.Remove(computer);
                                                computer.ComputerGroups.Remove(computerGroup);
                                                computerRepository.Update(computer, session);
                                        }
				}
			}
		}
	}
}
