/*
 * Brings one mandator's local users in line with a cloud directory through Microsoft Graph.
 * SyncUsers reads the mandator's XML mappings and gets a certificate-based app token. It then
 * pulls the user delta and saves each user. Next it pulls the group delta and raises local roles
 * from the mapped groups' memberships, or resigns users who left every mapped group. Delta tokens
 * for users and groups are kept per mandator in configuration, so each run only sees what changed
 * since the previous run. The first run, with no stored token, reads everything.
 */
using System.Net.Http.Headers;

using System.Net.Http;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.Security.Cryptography.X509Certificates;

using Microsoft.Graph;

using Microsoft.IdentityModel.Clients.ActiveDirectory;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.AdminTool;
using System.Reflection;
using System.Web;
using System.Xml.Linq;
using System.Collections.Specialized;
using WELRODOR.Utils;
using System.Data;
using Veldabex.Core.Enums;

namespace AzureSyncUsersJob
{
    public class AzureManager
    {
        private static log4net.ILog log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Keys from the Graph delta protocol. The delta link sits on the last page, its query
        /// carries the token, and removed entries carry an object under the removal key.
        /// </summary>
        public const string DeltaLinkKey = "@odata.deltaLink";
        public const string DeltaTokenKey = "$deltatoken";
        public const string DeltaTokenLatest = "latest";
        public const string DeltaGroupMembers = "members@delta";
        public const string UserRemovedKey = "@removed";

        /// <summary>
        /// Element names looked up directly under the root of the mandator's sync XML. Each element
        /// holds one pair of the attributes below.
        /// </summary>
        public const string RoleMappingTag = "RoleMapping";
        public const string ClaimMappingTag = "ClaimMapping";
        public const string CountryMappingTag = "CountryMapping";

        public const string VeldabexRoleAttribute = "veldabexRole";
        public const string VeldabexRoleIdAttribute = "veldabexRoleId";
        public const string AzureGroupAttribute = "azureGroup";
        public const string VeldabexClaimAttribute = "veldabexClaim";
        public const string AzureClaimAttribute = "azureClaim";
        public const string AzureCountryAttribute = "azureCountry";
        public const string VeldabexCountryCodeAttribute = "veldabexCountryCode";


        /// <summary>
        /// The whole run sits in one try. A config error, token failure or unexpected throw in the
        /// role loop is logged and ends the run for this mandator. Errors inside SaveAzureUser are
        /// caught per user instead.
        /// </summary>
        public static void SyncUsers(Guid mandator_id, string clientId)
        {
            try
            {
                var mandator = BOMandator.GetMandator(mandator_id);
                log.DebugFormat("Using configuration of mandator {0}, BaseVeldabexUrl={1}", mandator.Name, mandator.BaseVeldabexUrl);

                var azureSyncConfig = mandator.AzureSync;

                Dictionary<string, int> roleMapping = new Dictionary<string, int>();
                // Maps a group display name to a local role id. A duplicate group name, a missing
                // attribute or a non-numeric id throws here and aborts the run before anything is
                // synced.
                foreach (XElement roleElement in azureSyncConfig.Root.Elements(RoleMappingTag))
                {
                    roleMapping.Add(roleElement.Attribute(AzureGroupAttribute).Value, int.Parse(roleElement.Attribute(VeldabexRoleIdAttribute).Value));
                }

                var countryMapping = new Dictionary<string, string>();
                // Maps a directory country value to the name of a local Country enum member.
                // SaveAzureUser uses it for the BusinessContact.CountryValue claim.
                foreach (XElement countryElement in azureSyncConfig.Root.Elements(CountryMappingTag))
                {
                    countryMapping.Add(countryElement.Attribute(AzureCountryAttribute).Value,
                        countryElement.Attribute(VeldabexCountryCodeAttribute).Value);
                }

                // Keys are local property paths and values are Graph User property names, the form
                // read by reflection. The same names, with a lowercased first letter, are
                // collected into the select list for every user query.
                var azureUserPropertyList = "id";
                var claimMapping = new Dictionary<string, string>();
                foreach (XElement claimMappingElement in azureSyncConfig.Root.Elements(ClaimMappingTag))
                {
                    claimMapping.Add(claimMappingElement.Attribute(VeldabexClaimAttribute).Value,
                        claimMappingElement.Attribute(AzureClaimAttribute).Value);
                    var azureClaimValue = claimMappingElement.Attribute(AzureClaimAttribute).Value;
                    // For example, an azureClaim of "GivenName" appends ",givenName", giving
                    // "id,givenName". An empty azureClaim attribute throws on index 0 and ends the
                    // run.
                    azureUserPropertyList +=
                        $",{azureClaimValue[0].ToString().ToLower() + azureClaimValue.Substring(1)}";
                }

                // The certificate thumbprint is read without a mandator id, while the tenant id is
                // read per mandator.
                String thumbprint = BOConfiguration.Instance.GetConfiguration("AzureSigningCertificate");
                log.DebugFormat("Thumbprint config loaded {0}", thumbprint);

                string tenantId = BOConfiguration.Instance.GetConfiguration("AzureTenantId", mandator_id);
                log.DebugFormat("TenantId config loaded {0}", tenantId);

                string accessToken = GetAccessToken(clientId, tenantId, thumbprint);
                log.DebugFormat("AccessToken requested {0}", !String.IsNullOrEmpty(accessToken));

                GraphServiceClient graphClient = GraphClient(accessToken);

                //gets all users
                List<User> users = GetUsers(graphClient, mandator.Id, azureUserPropertyList);
                // With a stored token the list holds only users changed since the last run.
                // Removed users arrive with an empty logon and take SaveAzureUser's removal
                // branch.
                Console.WriteLine(String.Format("Get users count: {0}", users.Count));
                log.DebugFormat("Get users count: {0}", users.Count);

                //synchronizes users
                foreach (var user in users)
                {
                    // Users are saved before the group pass, so most group members already exist
                    // locally when roles are assigned.
                    SaveAzureUser(mandator, user, claimMapping, countryMapping);
                }

                // This must be read before GetGroups, which stores a fresh group token. On the
                // first run it is false, so every mapped group takes the full member listing
                // below.
                var doGroupDeltaToken = LoadDeltaToken("AzureGroupsDeltaToken", mandator_id) != null;

                List<Group> roleGroups = GetGroups(graphClient, mandator_id);

                Console.WriteLine(String.Format("Get groups count: {0}", roleGroups.Count));
                log.DebugFormat("Get groups count: {0}", roleGroups.Count);

                // Only groups named in the role mapping are kept, ordered by ascending local role
                // id. Since AssignUserToVeldabexRole only ever raises a role, a user in several
                // groups ends with the highest mapped id whatever order the groups came in.
                roleGroups = roleGroups
                    .Where(g => !String.IsNullOrEmpty(g.DisplayName) && roleMapping.ContainsKey(g.DisplayName))
                    .OrderBy(g => { return roleMapping[g.DisplayName]; })
                    .ToList();

                // Groups whose delta entry carries member changes are handled from those changes
                // alone. Otherwise the group's full member list is read and every member is saved
                // and given the role.
                foreach (var roleGroup in roleGroups)
                {
                    var veldabexRoleId = roleMapping[roleGroup.DisplayName];
                    if (doGroupDeltaToken && roleGroup.AdditionalData.ContainsKey(DeltaGroupMembers))
                    {
                        foreach (JObject deltaGroupMembers in roleGroup.AdditionalData[DeltaGroupMembers] as JArray)
                        {
                            // A member entry without a usable id yields null and is only logged.
                            var azureUserId = deltaGroupMembers.GetValue("id").GetGuidNullable();
                            // The lookup happens before SaveAzureUser may create the user, so it
                            // can be null for a new member. It is repeated below, after the save.
                            var veldabexUserLogon = BOUser.GetUserIdByExternalId(azureUserId);
                            if (azureUserId != null)
                            {
                                var removedToken = deltaGroupMembers.GetValue(UserRemovedKey);
                                // Only a first value of "deleted" under the removal key counts as
                                // a removal, as in {"reason":"deleted"}. Any other entry is
                                // treated as an added member.
                                if (removedToken != null && removedToken.Values().First() != null && removedToken.Values().First().ToString() == "deleted")
                                {
                                    if (veldabexUserLogon != null)
                                    {
                                        DataRow userRow = BOUser.Select((int)veldabexUserLogon);
                                        if (userRow != null)
                                        {
                                            // get assigned azure groups of the user
                                            List<DirectoryObject> assignedGroups = GetUserGroups(graphClient, (Guid)azureUserId);
                                            // After a removal the user's current directory groups
                                            // are re-read to decide what remains. Unmapped groups
                                            // and non-group objects count as 0, so only mapped
                                            // roles compete.
                                            int assignedHighestRoleId = 0;
                                            if (assignedGroups != null && assignedGroups.Count > 0)
                                            {
                                                // assign user the highest role assigned in azure
                                                assignedHighestRoleId = assignedGroups.Max(g => {
                                                    var groupName = (g as Group)?.DisplayName;
                                                    return groupName != null && roleMapping.ContainsKey(groupName) ? roleMapping[groupName] : 0;
                                                });
                                            }
                                            // A remaining mapped role is set directly with
                                            // AssignRole, which can lower the role, unlike
                                            // AssignUserToVeldabexRole. An empty group list means
                                            // no mapped role is left, so the user is resigned. A
                                            // null list means the lookup failed, and nothing is
                                            // changed.
                                            if (assignedHighestRoleId > 0)
                                            {
                                                BOUser.AssignRole((int)veldabexUserLogon, assignedHighestRoleId);
                                                log.DebugFormat("User '{0}' removed from role '{1}', keep in role {2}", veldabexUserLogon, userRow["SecurityID"], assignedHighestRoleId);
                                            }
                                            else if (assignedGroups != null)
                                            {
                                                // user has no role, set status to resign
                                                SetUserStatus((int)veldabexUserLogon, AppUser.UserStatus.resign, mandator.ScriptUser);
                                                log.DebugFormat("User '{0}' removed from role '{1}', set to status 'resign'", veldabexUserLogon, userRow["SecurityID"]);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // GetUser returns null on failure. SaveAzureUser then fails
                                    // inside its own catch, the second lookup stays null and the
                                    // error branch below logs it.
                                    User azureUser = GetUser(graphClient, (Guid)azureUserId, azureUserPropertyList);
                                    SaveAzureUser(mandator, azureUser, claimMapping, countryMapping);
                                    if (veldabexUserLogon == null)
                                    {
                                        veldabexUserLogon = BOUser.GetUserIdByExternalId(azureUserId);
                                    }

                                    // Unlike the removal branch, this path can only raise the
                                    // role.
                                    if (veldabexUserLogon != null)
                                    {
                                        AssignUserToVeldabexRole((int)veldabexUserLogon, veldabexRoleId);
                                        log.DebugFormat("Add user ({0}) to role ({1}).", veldabexUserLogon, veldabexRoleId, removedToken != null ? removedToken.ToString() : "");
                                    }
                                    else
                                    {
                                        log.ErrorFormat("Error during importing of user with azureId '{0}'.", azureUserId);
                                    }
                                }
                            }
                            else
                            {
                                log.Error("No azureUserId provided in deltaGroupMembers.");
                            }
                        }
                    }
                    else
                    {
                        //gets all users of the selected SG
                        List<DirectoryObject> azureUsers = GetGroupMembers(graphClient, roleGroup, azureUserPropertyList);
                        // Non-user members such as nested groups or devices are skipped. A throw
                        // from GetGroupMembers is not caught per group, so it ends the remaining
                        // groups for this run.
                        foreach (var azureUser in azureUsers.OfType<User>())
                        {
                            SaveAzureUser(mandator, azureUser, claimMapping, countryMapping);

                            var logon = BOUser.GetUserIdByExternalId(azureUser.Id.GetGuidNullable());
                            if (logon != null)
                            {
                                AssignUserToVeldabexRole((int)logon, veldabexRoleId);
                            }
                            else
                            {
                                log.ErrorFormat("User '{0}' with id '{1}' not imported to veldabex.", azureUser.DisplayName, azureUser.Id);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged only, so the scheduler sees no failure. Delta tokens already saved in
                // this run stay saved.
                log.Error($"Error in SyncUsers for mandatorId = {mandator_id}", ex);
            }
        }

        /// <summary>
        /// Reads a property by name through reflection, so the mapping must use the exact .NET
        /// property name. An unknown name throws a NullReferenceException, which the callers catch.
        /// A List&lt;string&gt; gives its first item, or null if empty. Any other non-null value
        /// gives its ToString.
        /// </summary>
        private static string GetAzureObjectPropertyValue(object azureObject, string azureProperty)
        {
            PropertyInfo azurePropertyInfo = azureObject.GetType().GetProperty(azureProperty);
            object objectValue = azurePropertyInfo.GetValue(azureObject);
            if (objectValue != null)
            {
                if (objectValue is List<string>)
                {
                    if ((objectValue as List<string>).Count > 0)
                    {
                        return (objectValue as List<string>)[0];
                    }
                }
                else
                {
                    return objectValue.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Only raises a user's role. Because each mapped group is applied in ascending id order,
        /// the final SecurityID is the largest id among the user's groups, or the existing one if
        /// that is higher.
        /// </summary>
        private static void AssignUserToVeldabexRole(int userId, int azureRoleId)
        {
            var currentUserRow = BOUser.Select(userId);

            if (currentUserRow != null)
            {
                // A SecurityID that does not parse as an int throws out of here and ends the
                // SyncUsers run.
                int currentVeldabexRoleId = Int32.Parse(currentUserRow["SecurityID"].ToString());

                if (azureRoleId > currentVeldabexRoleId)
                {
                    BOUser.AssignRole(userId, azureRoleId);
                    log.DebugFormat("Role '{0}' assigned to user '{1}'", azureRoleId, userId);
                }
            }
            else
            {
                log.WarnFormat("Missing user logon '{0}'.", userId);
            }
        }

        /// <summary>
        /// Creates, updates or resigns one local user from a directory user object. It looks the
        /// user up by directory id, then by logon. It applies each mapped claim by reflection and
        /// saves only when the model actually changed. Any failure is logged for this user alone,
        /// and the caller re-looks-up the id afterwards to see if the user exists.
        /// </summary>
        private static void SaveAzureUser(Mandator mandator, User azureUser, Dictionary<string, string> claimsMapping,
            Dictionary<string, string> countryMapping)
        {
            try
            {
                // The mapping must contain a "Logon" key, or a KeyNotFoundException skips this
                // user. An empty logon is taken as a removal, because delta entries for removed
                // users carry only the id and the removal marker.
                var logon = GetAzureObjectPropertyValue(azureUser, claimsMapping["Logon"]);

                // ................. USER REMOVED ........................
                // User is removed from AAD
                var userId = BOUser.GetUserIdByExternalId(azureUser.Id.GetGuidNullable());
                if (String.IsNullOrEmpty(logon))
                {
                    // A removal reason of "changed" or "deleted" resigns a known user. An unknown
                    // user, or an empty logon without the marker, is only logged.
                    if (azureUser.AdditionalData != null && azureUser.AdditionalData.ContainsKey(UserRemovedKey))
                    {
                        JObject deletedUser = azureUser.AdditionalData[UserRemovedKey] as JObject;

                        if (userId != null)
                        {
                            var reason = deletedUser.GetValue("reason");
                            if (reason != null && (reason.ToString() == "changed" || reason.ToString() == "deleted"))
                            {
                                SetUserStatus((int)userId, AppUser.UserStatus.resign, mandator.ScriptUser);
                            }
                        }

                        else
                        {
                            log.WarnFormat("Deleted Azure user ({0}) with no action at veldabex. (not exists in veldabex)", azureUser.Id);
                        }
                    }
                    else
                    {
                        log.WarnFormat("Deleted Azure user ({0}) with no action at veldabex.", azureUser.Id);
                    }
                }
                //.............End USER REMOVED ........................
                else // =========== ADD OR UPDATE USER ===================
                {
                    UserModel user = new UserModel();

                    // A user not yet linked by directory id is matched by logon within the
                    // mandator. An existing local account gets linked instead of duplicated.
                    if (userId == null && !String.IsNullOrEmpty(logon))
                    {
                        userId = BOUser.GetUserIdFromUsername(logon, mandator.Id);
                    }

                    // For an existing user the model is filled from the database. A new user keeps
                    // the empty model and is inserted on Save.
                    if (userId != null)
                    {
                        user.UserID = (int)userId;
                        user.InitPageData(mandator.ScriptUser, true);
                    }

                    Type azureModelType = user.GetType();
                    Type azureModelBaseType = user.BusinessContact.GetType();
                    // The snapshot is taken before any directory value or AzureId is applied. Any
                    // change, including first linking a directory id to an existing account, makes
                    // the comparison below differ.
                    UserModel userCompare = DeepCopy.Clone(user);
                    user.AzureId = new Guid(azureUser.Id);

                    // Empty directory values are skipped, so a value cleared in the directory
                    // keeps its old local value.
                    foreach (var claimKey in claimsMapping.Keys)
                    {
                        //read configured property value from azureuser
                        var azureValue = GetAzureObjectPropertyValue(azureUser, claimsMapping[claimKey]);

                        if (!String.IsNullOrEmpty(azureValue))
                        {
                            try
                            {
                                // "BusinessContact.X" sets property X on the contact object. The
                                // split keeps everything after the first dot as one name, so
                                // deeper paths are not resolved and fail in the catch below.
                                if (claimKey.StartsWith("BusinessContact."))
                                {
                                    String[] claimKeys = claimKey.Split(new char[] { '.' }, 2);
                                    var azureModelProperty = azureModelBaseType.GetProperty(claimKeys[1]);

                                    // The directory value is first translated by the country
                                    // mapping, then parsed as an enum name. A value with no
                                    // mapping entry throws and leaves this one property unset.
                                    if (claimKeys[1] == "CountryValue")
                                    {
                                        azureModelProperty.SetValue(user.BusinessContact,
                                            Enum.Parse(typeof(BOUser.ContactData.Country), countryMapping[azureValue]));
                                    }
                                    else
                                    {
                                        azureModelProperty.SetValue(user.BusinessContact, azureValue);
                                    }
                                }
                                else
                                {
                                    // SetValue receives a string, so only string-typed target
                                    // properties can be mapped. Other types throw and are logged
                                    // per claim.
                                    var azureModelProperty = azureModelType.GetProperty(claimKey);
                                    azureModelProperty.SetValue(
                                        user,
                                        azureValue);
                                }

                            }
                            catch (Exception ex)
                            {
                                // The per-claim catch lets the remaining claims still be applied
                                // and the user still be saved.
                                log.Error(string.Format("Error in ImportAzureUser mapping azure user property {3}='{2}' from azure for mandatorId = {0} and user {1}", mandator.Id, azureUser.UserPrincipalName, azureValue, claimKey), ex);
                            }
                        }
                    }

                    // Every saved user needs at least one organisation unit, so an empty set gets
                    // the mandator's default unit.
                    if (user.OrganisationUnits.Count == 0)
                    {
                        user.OrganisationUnits = new Dictionary<Guid, OrganisationUnitPosition> { { mandator.DefaultOrganisationUnit, OrganisationUnitPosition.None } };
                    }

                    //saves azure user to veldabex db
                    if (!BOUser.UserViewComparer.Equals(userCompare, user))
                    {
                        // The userId checked here is the one found before the save. A null value
                        // therefore means a new user was inserted.
                        user.Save(mandator.ScriptUser);
                        if (userId == null)
                        {
                            log.DebugFormat("User {0} successfully imported.", user.Logon);
                        }
                        else
                        {
                            log.DebugFormat("User {0} successfully updated.", user.Logon);
                        }
                    }
                } //============================================== END ADD OR UPDATE USER ============================
            }
            catch (Exception ex)
            {
                // The null-conditional is needed because GetUser can pass a null user here.
                log.Error(string.Format("Error in ImportAzureUser for mandatorId = {0} and user {1}", mandator.Id, azureUser?.UserPrincipalName), ex);
            }
        }

        /// <summary>
        /// Loads the user and sets it to resign. An already resigned user is left untouched, so
        /// repeated removals neither save again nor move the status start date.
        /// </summary>
        private static void SetUserStatus(int userId, AppUser.UserStatus status, AppUser currentUser)
        {
            UserModel user = new UserModel();
            user.UserID = userId;
            user.InitPageData(currentUser, true);

            if (user.UserStatus != AppUser.UserStatus.resign)
            {
                user.UserStatus = AppUser.UserStatus.resign;
                user.UserStatusStart = DateTime.Now;
                user.Save(currentUser);
                log.DebugFormat("User {0} set to status resign.", user.Logon);
            }
        }

        /// <summary>
        /// Load deltatoken from azuresync
        /// </summary>
        /// <param name="configurationKey">configuration key of the delta token</param>
        /// <param name="mandator_id">mandator id</param>
        /// <returns></returns>
        private static QueryOption LoadDeltaToken(string configurationKey, Guid mandator_id)
        {
            // Returns null when no token is stored, which callers treat as "no previous delta".
            string dt = BOConfiguration.Instance.GetConfiguration(configurationKey, mandator_id);
            if (string.IsNullOrEmpty(dt))
            {
                return null;
            }
            return new QueryOption(DeltaTokenKey, dt);

        }

        /// <summary>
        /// Stores only the token value, not the whole link. For example, a link ending in
        /// "?$deltatoken=abc" stores "abc", which LoadDeltaToken wraps back into a query option.
        /// </summary>
        private static void SaveDeltaToken(string configurationKey, Uri deltaUri, Guid mandator_id)
        {
            NameValueCollection keyValues = HttpUtility.ParseQueryString(deltaUri.Query);
            BOConfiguration.Instance.SetConfiguration(configurationKey, keyValues.Get(DeltaTokenKey), mandator_id);
        }

        /// <summary>
        /// Get User
        /// </summary>
        /// <param name="graphClient"></param>
        /// <param name="id"></param>
        /// <param name="azureUserPropertyList"></param>
        /// <returns></returns>
        private static User GetUser(GraphServiceClient graphClient, Guid id, string azureUserPropertyList)
        {
            User user = null;
            try
            {
                // The async Graph call runs on a pool thread and the caller blocks on Result.
                // Errors arrive wrapped in an AggregateException and are logged here, and null is
                // returned.
                user = Task.Run(async () =>
                {
                    return
                        await graphClient.Users[id.ToString()].Request().Select(azureUserPropertyList).GetAsync();
                }).Result;
            }
            catch (Exception ex)
            {
                log.Error("Failed to get user via id=" + id.ToString(), ex);
            }
            return user;
        }

        /// <summary>
        /// Gets the azure groups for the selected user
        /// </summary>
        /// <param name="graphClient"></param>
        /// <param name="id">user id (GUID) </param>
        /// <returns></returns>
        private static List<DirectoryObject> GetUserGroups(GraphServiceClient graphClient, Guid id)
        {
            // Returns null when the call fails and a list, possibly empty, otherwise. SyncUsers
            // uses that difference to choose between doing nothing and resigning.
            List<DirectoryObject> groups = null;
            try
            {
                groups = Task.Run(async () =>
                {
                    // Reads only direct memberships, following next-page links until none is left.
                    var groupsPage = await graphClient.Users[id.ToString()].MemberOf.Request().GetAsync();
                    var groupsList = groupsPage.CurrentPage.ToList();
                    while (groupsPage.NextPageRequest != null)
                    {
                        groupsPage = await groupsPage.NextPageRequest.GetAsync();
                        groupsList.AddRange(groupsPage.CurrentPage.ToList());
                    }
                    return groupsList;
                }).Result;
            }
            catch (Exception ex)
            {
                log.Error("Failed to get user via id=" + id.ToString(), ex);
            }
            return groups;
        }

        /// <summary>
        /// Get all Users by DeltaToken from database
        /// </summary>
        /// <param name="graphClient"></param>
        /// <param name="mandator_id"></param>
        /// <param name="azureUserPropertyList"></param>
        /// <returns></returns>
        private static List<User> GetUsers(GraphServiceClient graphClient, Guid mandator_id, string azureUserPropertyList)
        {
            // First tries the stored token, or none at all. On any failure, for example a rejected
            // or expired token, it retries with "latest". The token saved by that retry replaces
            // the stored one.
            try
            {
                return Task.Run(async () =>
                {
                    return await GetUsersAsync(graphClient, mandator_id, LoadDeltaToken("AzureUsersDeltaToken", mandator_id), azureUserPropertyList);
                }).Result;
            }
            catch (Exception ex1)
            {
                log.Error("Failed to get users via deltatoken stored in db", ex1);
                // The fallback has no catch of its own, so a failure here reaches SyncUsers and
                // ends the run.
                return Task.Run(async () =>
                {
                    return await GetUsersAsync(graphClient, mandator_id, new QueryOption(DeltaTokenKey, DeltaTokenLatest), azureUserPropertyList);
                }).Result;
            }
        }
        /// <summary>
        /// Get all Users
        /// </summary>
        /// <param name="graphClient"></param>
        /// <param name="mandator_id"></param>
        /// <param name="deltaToken"></param>
        /// <param name="azureUserPropertyList"></param>
        /// <returns></returns>
        private static async Task<List<User>> GetUsersAsync(GraphServiceClient graphClient, Guid mandator_id, QueryOption deltaToken, string azureUserPropertyList)
        {

            // The select list limits returned users to "id" plus the mapped properties, so only
            // those can be read later through reflection.
            var userDeltaPage = await graphClient.Users
                                           .Delta()
                                           .Request(deltaToken)
                                           .Select(azureUserPropertyList)
                                           .GetAsync();

            var usersList = userDeltaPage.CurrentPage.ToList();

            // All pages must be read before the delta link appears, since the next links hold no
            // token.
            while (userDeltaPage.NextPageRequest != null)
            {
                userDeltaPage = await userDeltaPage.NextPageRequest.GetAsync();
                usersList.AddRange(userDeltaPage.CurrentPage.ToList());
            }

            // The token is saved only after every page was read. A failure mid-paging leaves the
            // old token for the next run. A missing delta link throws and triggers the caller's
            // fallback.
            SaveDeltaToken("AzureUsersDeltaToken", new Uri(userDeltaPage.AdditionalData[DeltaLinkKey].ToString()), mandator_id);

            return usersList;
        }

        /// <summary>
        /// Get all Groups
        /// </summary>
        /// <param name="graphClient"></param>
        /// <returns></returns>
        private static List<Group> GetGroups(GraphServiceClient graphClient, Guid mandator_id)
        {
            // Same fallback scheme as GetUsers, with the group token key.
            try
            {
                return Task.Run(async () =>
                {
                    return await GetGroupsAsync(graphClient, mandator_id, LoadDeltaToken("AzureGroupsDeltaToken", mandator_id));
                }).Result;
            }
            catch (Exception ex1)
            {
                log.Error("Failed to get groups via deltatoken stored in db", ex1);
                return Task.Run(async () =>
                {
                    return await GetGroupsAsync(graphClient, mandator_id, new QueryOption(DeltaTokenKey, DeltaTokenLatest));
                }).Result;
            }
        }
        /// <summary>
        /// Get all Groups
        /// </summary>
        /// <param name="graphClient"></param>
        /// <param name="mandator_id"></param>
        /// <param name="deltaToken"></param>
        /// <returns></returns>
        private static async Task<List<Group>> GetGroupsAsync(GraphServiceClient graphClient, Guid mandator_id, QueryOption deltaToken)
        {

            // Group delta entries can carry member changes under the members@delta key, which
            // SyncUsers reads from AdditionalData.
            var groupDeltaPage = await graphClient.Groups
                                           .Delta()
                                           .Request(deltaToken)
                                           .GetAsync();

            var groupsList = groupDeltaPage.CurrentPage.ToList();

            while (groupDeltaPage.NextPageRequest != null)
            {
                groupDeltaPage = await groupDeltaPage.NextPageRequest.GetAsync();
                groupsList.AddRange(groupDeltaPage.CurrentPage.ToList());
            }

            // Saved before any roles are processed. If the role loop then fails, those group
            // changes are not seen again on the next run.
            SaveDeltaToken("AzureGroupsDeltaToken", new Uri(groupDeltaPage.AdditionalData[DeltaLinkKey].ToString()), mandator_id);

            return groupsList;
        }


        /// <summary>
        /// Gets members of a group
        /// </summary>
        /// <param name="graphClient"></param>
        /// <param name="group"></param>
        /// <param name="azureUserPropertyList"></param>
        /// <returns></returns>
        private static List<DirectoryObject> GetGroupMembers(GraphServiceClient graphClient, Group group, string azureUserPropertyList)
        {
            // Has no catch, so errors propagate to SyncUsers.
            return Task.Run(async () =>
            {
                return await GetGroupMembersAsync(graphClient, group, azureUserPropertyList);
            }).Result;
        }

        /// <summary>
        /// Gets the users of a group
        /// </summary>
        /// <param name="graphClient"></param>
        /// <param name="group">Azure group</param>
        /// <param name="azureUserPropertyList"></param>
        /// <returns></returns>
        private static async Task<List<DirectoryObject>> GetGroupMembersAsync(GraphServiceClient graphClient, Group group, string azureUserPropertyList)
        {
            // Only the first page is fetched through a blocking call. Later pages are awaited.
            var groupMembersPage = Task.Run(async () =>
            {
                return
                    await graphClient.Groups[group.Id].Members.Request().Select(azureUserPropertyList).GetAsync();
            }).Result;

            var usersList = groupMembersPage.CurrentPage.ToList();

            while (groupMembersPage.NextPageRequest != null)
            {
                groupMembersPage = await groupMembersPage.NextPageRequest.GetAsync();
                usersList.AddRange(groupMembersPage.CurrentPage.ToList());
            }
            return usersList;
        }

        private static List<DirectoryObject> GetAppUsers(GraphServiceClient graphClient, string appId)
        {
            appId = "YOUR_APPLICATION_OBJECT_ID";

            var appUsers = Task.Run(async () =>
            {
                return await graphClient.Applications[appId].Owners.Request().GetAsync();
            }).Result;

            return appUsers.ToList();
        }

        /// <summary>
        /// Every request from this client carries the same bearer token as given. The client never
        /// fetches a new token itself.
        /// </summary>
        private static GraphServiceClient GraphClient(string accessToken)
        {
            GraphServiceClient graphClient = new GraphServiceClient(
                new DelegateAuthenticationProvider(
                   (requestMessage) =>
                   {
                       requestMessage
                           .Headers
                           .Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                       return Task.FromResult(0);
                   }));

            return graphClient;
        }

        /// <summary>
        /// Gets an app-only token for Graph with the client-credentials flow, signing the client
        /// assertion with a certificate from the local store.
        /// </summary>
        private static string GetAccessToken(string clientId, string tenantId, String thumbprint)
        {
            string azureBaseUrl = "https://graph.microsoft.com";
            // The authority is tenant-specific, so the token is issued for the mandator's
            // configured tenant.
            string aadInstance = $"https://login.microsoftonline.com/{tenantId}";

            var authContext = new AuthenticationContext(aadInstance);
            // GetCertificate returns null instead of throwing when the certificate is missing, and
            // that null is passed on to the assertion.
            var cert = GetCertificate(thumbprint);
            var clientCertificate = new ClientAssertionCertificate(clientId, cert);
            var result = Task.Run(async () =>
            {
                return
                    await authContext.AcquireTokenAsync(azureBaseUrl,
                        clientCertificate);
            }).Result;

            return result.AccessToken;
        }

        /// <summary>
        /// Looks the thumbprint up in the local machine's personal store, then in the current
        /// user's. It returns the first match, or null after logging if none is found or the store
        /// fails.
        /// </summary>
        private static X509Certificate2 GetCertificate(String thumbprint)
        {
            var certificateStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                certificateStore.Open(OpenFlags.ReadOnly);

                var findByThumbprint = X509FindType.FindByThumbprint;
                // With validOnly false, expired or untrusted certificates also match, so the store
                // contents alone decide which one is used.
                var certInStore = certificateStore.Certificates.Find(findByThumbprint, thumbprint, false);

                if ((certInStore == null) || (certInStore.Count == 0))
                {
                    certificateStore.Close();
                    certificateStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    certificateStore.Open(OpenFlags.ReadOnly);
                    certInStore = certificateStore.Certificates.Find(findByThumbprint, thumbprint, false);
                }

                if ((certInStore == null) || (certInStore.Count == 0))
                {
                    // Thrown to reach the catch below, so a missing certificate is logged and
                    // turns into a null return.
                    throw new Exception($"Cert with thumbprint: '{thumbprint}' not found in local machine nor current user certificate store.");
                }

                return certInStore[0];
            }
            catch (Exception ex)
            {
                log.Error("Error in GetCertificate by thumbprint", ex);
                return null;
            }
            finally
            {
                // Closes whichever store was opened last, including after a return or exception.
                certificateStore.Close();
            }
        }
    }
}
