/*
 * Reads super-user account names from service settings, makes sure they hold a super-user role in
 * a SQL database through stored procedures, and maps SIDs back to domain-qualified account names
 * through Active Directory. StartInsertSuperUsers queues InsertSuperUsersWrapper on the thread
 * pool, and that wrapper keeps retrying InsertSuperUsers while SQL errors occur. InsertSuperUsers
 * uses GetDomains and GetRoleFullName to qualify each configured name and translates it to a SID.
 * It then clears and rebuilds that role's assignments through the private SQL helpers, each of
 * which opens its own connection from the shared static connection string. GetUserNameBySid keeps
 * successful lookups in a static dictionary that is guarded by locks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices.ActiveDirectory;
using System.Reflection;
using System.Threading;

using MinoTia.Tracing;
using Minotia.Configuration;

using System.Security.Cryptography.X509Certificates;
using System.Data.SqlClient;
using System.IdentityModel;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Diagnostics;

namespace MinoTia.Security.Authentication
{
    /// <summary>
    /// Static helpers only; all state lives in static fields that every thread using the class
    /// shares.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Public and writable, so changing it at runtime changes which database role
        /// InsertSuperUsers clears and refills.
        /// </summary>
        public static string SuperUserRoleName = "SuperUsers";

        /// <summary>
        /// Read once during type initialization, so any exception raised while reading it surfaces
        /// as a TypeInitializationException on the first use of Utils.
        /// </summary>
        private static string CONNECTION = ConfigurationManager.ConnectionStrings["sql_pap"].ConnectionString;

        /// <summary>
        /// Captured once when the type initializes and used as the domain part for local accounts
        /// in GetRoleFullName.
        /// </summary>
        private static string _localMachine = Environment.MachineName;
        public static string LocalMachine
        {
            get { return Utils._localMachine; }
        }


        #region certificates utilities

        /// <summary>
        /// Returns the first certificate matching findType/value in the given store; when nothing
        /// matches, indexing the empty result throws, the store is closed, the error is written to
        /// the console and the exception propagates to the caller.
        /// </summary>
        public static X509Certificate2 GetCertificate(StoreName name, StoreLocation location, X509FindType findType, object value)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

            try
            {
                X509Store store = new X509Store(name, location);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    // validOnly is false, so expired or untrusted certificates are returned as
                    // well.
                    X509Certificate2 cert = store.Certificates.Find(findType, value, false)[0];
                    store.Close();

                    return cert;
                }
                catch (Exception e)
                {
                    // Closes the store on the failure path too, then rethrows with the original
                    // stack trace.
                    store.Close();
                    Console.WriteLine("Unable to extract Certificate: {0}", e.ToString());
                    throw;
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
        #endregion

        #region Domain Utilities

        /// <summary>
        /// Lists the names of all domains in the current forest; when the forest cannot be reached,
        /// the lowercased user domain name is used, so the result is never empty.
        /// </summary>
        public static List<string> GetDomains()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

            try
            {
                List<string> domains = new List<string>();
                try
                {
                    // Any failure here, such as a machine outside a domain, is swallowed so the
                    // fallback below applies.
                    Forest forest = Forest.GetCurrentForest();
                    foreach (Domain domain in forest.Domains)
                        domains.Add(domain.Name);

                }
                catch
                {
                }

                // looks like there is a domain yet -> but with upper case
                if (domains.Count == 0)
                    domains.Add(Environment.UserDomainName.ToLower());

                return domains;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Qualifies a configured account name: a name with a domain prefix comes back unchanged,
        /// and a bare name gets the local machine as its domain. For example, "admins" has index -1
        /// and becomes "SRV01\admins", "\admins" has index 0 and also becomes "SRV01\admins", and
        /// "corp\admins" comes back as is.
        /// </summary>
        public static string GetRoleFullName(string roleName, List<string> domains)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

            try
            {
                string fullRoleName = string.Empty;

                // Position of the first backslash; only a position above 0 counts as a domain
                // prefix.
                int index = roleName.IndexOf(@"\");

                if (index > 0)
                {
                    string roleDomain = roleName.Substring(0, index);

                    if (domains.Count > 0)
                    {
                        foreach (string domain in domains)
                        {
                            // Case-insensitive substring test, so the prefix "corp" matches the
                            // domain "corp.example.com"; the result is roleName whether or not a
                            // domain matches.
                            if (domain.IndexOf(roleDomain, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            {
                                fullRoleName = roleName;
                                break;
                            }
                        }
                    }
                }

                /// if it is a local account/role put the server name as a domain
                /// 

                if (string.IsNullOrEmpty(fullRoleName) && index <= 0)
                    fullRoleName = Utils.LocalMachine + @"\" + roleName.Substring(index + 1);
                else
                    fullRoleName = roleName;

                return fullRoleName;

            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds the super-user role from the "su" setting. The role must already exist, all its
        /// current members are removed first, and every configured account is then re-added, so
        /// names dropped from the setting lose the role.
        /// </summary>
        public static void InsertSuperUsers()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

            try
            {
                List<string> domains = Utils.GetDomains();

                // Comma-separated list, lowercased; entries are not trimmed, so spaces after
                // commas stay in the names.
                string superUsersName = ConfigurationManager.ServiceAppSettings["su"];
                List<string> superUsers = new List<string>();
                if (superUsersName != null)
                    superUsers.AddRange(superUsersName.ToLower().Split(','));

                // first get the role id:
                Guid roleId = GetRoleId(SuperUserRoleName);
                // Guid.Empty is GetRoleId's signal that no row was found.
                if (roleId.Equals(Guid.Empty))
                    throw new Exception(SuperUserRoleName + " role does not exist in the database!");

                /// cleanup all super-users:
                DeleteAllUserRole(roleId);

                // An exception for one account stops the loop after the delete, so earlier
                // accounts are re-assigned and later ones are not.
                foreach (string superUser in superUsers)
                {
                    string fullRoleName = Utils.GetRoleFullName(superUser, domains);

                    NTAccount ntAccount = new NTAccount(fullRoleName);
                    // Translate throws when the account cannot be resolved to a SID.
                    SecurityIdentifier sid = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));

                    /// assign/insert user with the corresponding role ID
                    Guid userRoleId = GetRoleId(fullRoleName);
                    // A personal role named after the qualified account is created only when it is
                    // missing, and the account is assigned to it only at that moment.
                    if (userRoleId.Equals(Guid.Empty))
                    {
                        userRoleId = Guid.NewGuid();
                        InsertRole(userRoleId, fullRoleName);
                        AssignUser(sid.Value, userRoleId);
                    }
                    /// assign/insert user with super-user role (roleID)
                    AssignUser(sid.Value, roleId);

                    // The "domains" setting is passed through unparsed to INS_MEMBEROF for every
                    // super user.
                    if (!string.IsNullOrEmpty(ConfigurationManager.ServiceAppSettings["domains"]))
                        InsertMemberOf(fullRoleName, sid.Value, ConfigurationManager.ServiceAppSettings["domains"]);

                }

            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Thread-pool entry point. It retries InsertSuperUsers every delay interval for as long as
        /// it throws SqlException, for example while the database is still starting. Any other
        /// exception is traced and ends the loop, so the work is not retried.
        /// </summary>
        private static void InsertSuperUsersWrapper(object target)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

            try
            {
                // Default wait of one minute, used when the state object is not a boxed TimeSpan.
                TimeSpan delay = new TimeSpan(0, 1, 0);
                if (target != null && target is TimeSpan)
                    delay = (TimeSpan)target;

                bool done = false;
                // No attempt limit: a database that stays unreachable keeps this thread-pool
                // thread looping forever.
                while (!done)
                {
                    try
                    {
                        Utils.InsertSuperUsers();
                        done = true;
                    }
                    catch (SqlException ex)
                    {
                        done = false;
                        Trace.WriteLine("----------SQLException-------------");
                        Trace.WriteLine(ex.Message);
                        Thread.Sleep(delay);
                        Trace.WriteLine("-----------------------------------");
                    }
                    catch (Exception ex)
                    {
                        // Non-SQL failures, such as an unknown account or a missing role, are not
                        // retried.
                        done = true;
                        Trace.WriteLine("----------Exception-------------");
                        Trace.WriteLine(ex.Message);
                        Trace.WriteLine("-----------------------------------");
                    }
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Returns at once; the delay is boxed as the work item's state, and exceptions never reach
        /// the caller because the wrapper catches them.
        /// </summary>
        public static void StartInsertSuperUsers(TimeSpan delay)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

            try
            {
                ///
                /// start async since at this point the connection string to database exists - and we may not rely that this an external connection
                /// -> may be a localdb (for stsadministrator)
                /// 
                ThreadPool.QueueUserWorkItem(new WaitCallback(InsertSuperUsersWrapper), delay);
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }





        #region insert/delete super users

        /// <summary>
        /// Runs GET_ROLE_BYNAME and parses the ID column of the first row through its string form;
        /// it returns Guid.Empty when no row comes back.
        /// </summary>
        private static Guid GetRoleId(string roleName)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

            try
            {
                Guid roleId = Guid.Empty;

                using (SqlConnection connection = new SqlConnection(CONNECTION))
                using (SqlCommand command = new SqlCommand())
                {
                    connection.Open();

                    command.Connection = connection;
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.CommandText = "GET_ROLE_BYNAME";
                    command.Parameters.Add("@Name", System.Data.SqlDbType.NVarChar);
                    command.Parameters["@Name"].Value = roleName;

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                            roleId = new Guid(reader["ID"].ToString());
                    }
                }

                // Callers treat Guid.Empty as "role not found".
                return roleId;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Creates a role with a fixed "Built-in" description through INS_ROLE_WITH_NOTIFICATION.
        /// </summary>
        private static void InsertRole(Guid roleId, string roleName)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

            try
            {
                Trace.WriteLine("InsertRole: " + roleId + " roleName: " + roleName);
                using (SqlConnection connection = new SqlConnection(CONNECTION))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand())
                    {
                        command.Connection = connection;
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.CommandText = "INS_ROLE_WITH_NOTIFICATION";
                        command.Parameters.Add("@ID", System.Data.SqlDbType.UniqueIdentifier);
                        // The size of 250 bounds the name that is sent for @NAME.
                        command.Parameters.Add("@NAME", System.Data.SqlDbType.VarChar, 250);
                        command.Parameters.Add("@DESCRIPTION", System.Data.SqlDbType.VarChar, 500);

                        command.Parameters["@ID"].Value = roleId;
                        command.Parameters["@NAME"].Value = roleName;
                        command.Parameters["@DESCRIPTION"].Value = "Built-in";

                        command.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// userId is the SID string in its textual form, as produced by InsertSuperUsers, and it is
        /// linked to roleId through INS_USER_ROLE_WITH_NOTIFICATION.
        /// </summary>
        private static void AssignUser(string userId, Guid roleId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

            try
            {
                Trace.WriteLine("AssignUser: " + userId + " roleId: " + roleId);
                using (SqlConnection connection = new SqlConnection(CONNECTION))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand())
                    {
                        command.Connection = connection;
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.CommandText = "INS_USER_ROLE_WITH_NOTIFICATION";
                        command.Parameters.Add("@USER_ID", System.Data.SqlDbType.VarChar, 250);
                        command.Parameters.Add("@ROLE_ID", System.Data.SqlDbType.UniqueIdentifier);

                        command.Parameters["@USER_ID"].Value = userId;
                        command.Parameters["@ROLE_ID"].Value = roleId;

                        command.ExecuteNonQuery();

                    }
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Passes the qualified account name, its SID and the raw domains setting to INS_MEMBEROF
        /// in a single call.
        /// </summary>
        private static void InsertMemberOf(string userRoleName, string userId, string domains)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

            try
            {
                Trace.WriteLine("Insert permission for domain: " + domains + " for user: " + userRoleName);
                using (SqlConnection connection = new SqlConnection(CONNECTION))
                using (SqlCommand command = new SqlCommand())
                {
                    connection.Open();
                    command.Connection = connection;
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.CommandText = "INS_MEMBEROF";
                    command.Parameters.Add("@USER_ROLE_NAME", System.Data.SqlDbType.VarChar, 200);
                    command.Parameters.Add("@USER_ID", System.Data.SqlDbType.VarChar, 250);
                    command.Parameters.Add("@DOMAINS", System.Data.SqlDbType.VarChar, 8000);

                    command.Parameters["@USER_ROLE_NAME"].Value = userRoleName;
                    command.Parameters["@USER_ID"].Value = userId;
                    command.Parameters["@DOMAINS"].Value = domains;

                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }

        }

        /// <summary>
        /// Removes every user assignment of the given role through DEL_ALL_USER_ROLE;
        /// InsertSuperUsers calls it before re-adding the configured accounts.
        /// </summary>
        private static void DeleteAllUserRole(Guid roleId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

            try
            {
                Trace.WriteLine("Deleting old super users: DeleteAllUserRole()");
                using (SqlConnection connection = new SqlConnection(CONNECTION))
                using (SqlCommand command = new SqlCommand())
                {
                    connection.Open();
                    command.Connection = connection;
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.CommandText = "DEL_ALL_USER_ROLE";
                    command.Parameters.Add("@ROLE_ID", System.Data.SqlDbType.UniqueIdentifier);
                    command.Parameters["@ROLE_ID"].Value = roleId;

                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        #endregion






        /// <summary>
        /// Resolves a SID to "domain\samAccountName". It checks the cache first, then searches the
        /// forest global catalog, then falls back to local machine groups and users. Any failure
        /// yields null.
        /// </summary>
        public static string GetUserNameBySid(string userSid)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

            try
            {
                // The cache lookup and the directory query are not held under one lock, so two
                // threads can query the same SID at once; both then store the same value.
                lock (ADAccounts)
                {
                    if (ADAccounts.ContainsKey(userSid))
                        return ADAccounts[userSid];
                }
      



                string userName = null;

                Forest forest = Forest.GetCurrentForest();
                GlobalCatalog globalCatalog = forest.FindGlobalCatalog();

                // The SID is escaped with EscapeLdapFilterValue before it goes into the filter, so
                // filter metacharacters are sent encoded.
                using (DirectorySearcher searcher = globalCatalog.GetDirectorySearcher())
                {
                    // LDAP query string filter to specify which objects to return
                    searcher.Filter = "(objectSid=" + EscapeLdapFilterValue(userSid) + ")";

                    // Specify which attributes to load. If not specified
                    // all attributes are loaded into memory.
                    searcher.PropertiesToLoad.Add("samaccountname");
                    // The distinguished name supplies the DC parts that form the dotted domain
                    // prefix below.
                    searcher.PropertiesToLoad.Add("distinguishedname");

                    // Call Find() to obtain the search results
                    SearchResult result = searcher.FindOne();

                    // Not in the global catalog: the SID is checked as a local group first, then
                    // as a local user, and either is prefixed with the machine name.
                    if (result == null)
                    {
                        PrincipalContext ctx = new PrincipalContext(ContextType.Machine);
                        GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(ctx, IdentityType.Sid, userSid);

                        if (groupPrincipal == null)
                        {
                            UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(ctx, IdentityType.Sid, userSid);
                            if (userPrincipal != null)
                                userName = Environment.MachineName + @"\" + userPrincipal.SamAccountName;
                        }
                        else
                            userName = Environment.MachineName + @"\" + groupPrincipal.SamAccountName;
                    }
                    else
                    {
                        // Example: "CN=Ann,OU=Staff,DC=corp,DC=example,DC=com" yields
                        // "corp.example.com" as the prefix.
                        string distinguishedName = result.Properties["distinguishedname"][0].ToString();

                        StringBuilder builder = new StringBuilder();

                        foreach (string dc in distinguishedName.Split(','))
                        {
                            // Case-sensitive match, so only uppercase "DC=" parts are collected.
                            if (dc.StartsWith("DC="))
                            {
                                builder.Append(dc.Replace("DC=", string.Empty));
                                builder.Append(@".");
                            }
                        }

                        // Drops the trailing dot; when no DC parts were found the prefix stays
                        // empty and the result starts with a backslash.
                        if (builder.Length > 0)
                            builder = builder.Remove(builder.Length - 1, 1);

                        userName = builder.ToString() + @"\" + result.Properties["samaccountname"][0].ToString();
                    }
                }

                // Only resolved names are cached, so unresolved SIDs are looked up again on every
                // call.
                if (!string.IsNullOrEmpty(userName))
                    lock (ADAccounts)
                        ADAccounts[userSid] = userName;

               

                return userName;
            }
            catch
            {
                // Every failure, including a machine with no reachable forest or global catalog,
                // comes back as null and is not cached.
                return null;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
        /// <summary>
        /// Keyed by the SID string exactly as passed, with no eviction; it also serves as the lock
        /// object for its own access.
        /// </summary>
        static Dictionary<string, string> ADAccounts = new Dictionary<string, string>();

        /// <summary>
        /// Encodes backslash, asterisk, both parentheses and NUL as hex escapes so the value
        /// matches literally inside an LDAP filter; for example, "a*b" becomes "a\2ab".
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return null;

            // Backslash is replaced first so the backslashes added by the later replacements are
            // not escaped again.
            return value.Replace(@"\", @"\5c")
                        .Replace("*", @"\2a")
                        .Replace("(", @"\28")
                        .Replace(")", @"\29")
                        .Replace("\0", @"\00");
        }


    }
}
