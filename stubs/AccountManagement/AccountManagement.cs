// Stand-in for System.DirectoryServices.AccountManagement, which Mono does not have: the members
// that the web part calls, answered from an LDAP directory (slapd, see stubs/ldap) through
// System.DirectoryServices.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    public enum IdentityType
    {
        SamAccountName,
        Name
    }

    /// <summary>
    /// A directory server and the container that searches start from.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        private readonly string _server;
        internal readonly DirectoryEntry Container;

        public PrincipalContext(ContextType contextType) : this(contextType, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null)
        {
        }

        /// <param name="name">The directory server, host[:port]; without one, the machine's domain (USERDNSDOMAIN)</param>
        /// <param name="container">DN that searches start from; without one, the domain's naming context</param>
        public PrincipalContext(ContextType contextType, string name, string container)
        {
            _server = string.IsNullOrEmpty(name) ? Environment.GetEnvironmentVariable("USERDNSDOMAIN") : name;

            if (string.IsNullOrEmpty(container))
            {
                // The root DSE names the naming context; reading it fails when the server can't be reached.
                using (DirectorySearcher rootDse = new DirectorySearcher(Entry(""), "(objectClass=*)", new[] { "namingContexts" }, SearchScope.Base))
                {
                    container = (string)rootDse.FindOne().Properties["namingContexts"][0];
                }
            }

            Container = Entry(container);
            Container.RefreshCache();
        }

        internal DirectoryEntry Entry(string distinguishedName)
        {
            return new DirectoryEntry("LDAP://" + _server + "/" + distinguishedName);
        }

        internal List<Principal> FindAll(string filter)
        {
            using (DirectorySearcher searcher = new DirectorySearcher(Container, filter))
            {
                return searcher.FindAll().Cast<SearchResult>().Select(result => Principal.From(this, result.GetDirectoryEntry())).ToList();
            }
        }

        internal static string Escape(string value)
        {
            return string.Concat(value.Select(c => "*()\\\0".IndexOf(c) >= 0 ? "\\" + ((int)c).ToString("x2") : c.ToString()));
        }

        public void Dispose()
        {
            Container.Dispose();
        }
    }

    public abstract class Principal : IDisposable
    {
        protected internal readonly PrincipalContext Context;
        private DirectoryEntry _entry;

        internal Principal(PrincipalContext context, DirectoryEntry entry)
        {
            Context = context;
            _entry = entry;
        }

        internal static Principal From(PrincipalContext context, DirectoryEntry entry)
        {
            return ClassOf(entry) == "group" ? new GroupPrincipal(context, entry) : (Principal)new UserPrincipal(context, entry);
        }

        public string Name { get { return Read("cn"); } }

        public string DisplayName { get { return Read("displayName"); } }

        public string SamAccountName { get { return Read("sAMAccountName"); } }

        /// <summary>
        /// The most derived of the entry's object classes, which the directory lists last.
        /// </summary>
        public string StructuralObjectClass { get { return ClassOf(_entry); } }

        private static string ClassOf(DirectoryEntry entry)
        {
            PropertyValueCollection classes = entry.Properties["objectClass"];
            return (string)classes[classes.Count - 1];
        }

        protected string Read(string attribute)
        {
            PropertyValueCollection values = _entry.Properties[attribute];
            return values.Count > 0 ? values[0].ToString() : null;
        }

        public object GetUnderlyingObject()
        {
            return _entry;
        }

        public void Dispose()
        {
            if (_entry != null)
            {
                _entry.Dispose();
                _entry = null;
            }
        }

        /// <summary>
        /// The LDAP filter that finds the principals of this kind that match what was set on it.
        /// </summary>
        internal abstract string QueryFilter { get; }

        protected static string BitFilter(string attribute, string bit, bool? set)
        {
            string test = "(" + attribute + ":1.2.840.113556.1.4.803:=" + bit + ")";
            return set == null ? "" : set.Value ? test : "(!" + test + ")";
        }

        protected static T FindOne<T>(PrincipalContext context, string objectClass, IdentityType identityType, string identityValue) where T : Principal
        {
            // A Name is the entry's common name; an account name given as DOMAIN\name is looked up by name, as in AD.
            string match = identityType == IdentityType.Name ? "(cn=" + PrincipalContext.Escape(identityValue) + ")"
                : "(sAMAccountName=" + PrincipalContext.Escape(identityValue.Substring(identityValue.LastIndexOf('\\') + 1)) + ")";
            return context.FindAll("(&(objectClass=" + objectClass + ")" + match + ")").OfType<T>().FirstOrDefault();
        }
    }

    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context) : base(context, null)
        {
        }

        internal UserPrincipal(PrincipalContext context, DirectoryEntry entry) : base(context, entry)
        {
        }

        /// <summary>
        /// Set on a query example: true finds accounts whose ACCOUNTDISABLE bit is clear.
        /// </summary>
        public bool? Enabled { get; set; }

        public string EmailAddress { get { return Read("mail"); } }

        public string UserPrincipalName { get { return Read("userPrincipalName"); } }

        public string VoiceTelephoneNumber { get { return Read("telephoneNumber"); } }

        internal override string QueryFilter
        {
            get { return "(&(objectClass=user)" + BitFilter("userAccountControl", "2", !Enabled) + ")"; }
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return FindByIdentity(context, IdentityType.SamAccountName, identityValue);
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return FindOne<UserPrincipal>(context, "user", identityType, identityValue);
        }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context) : base(context, null)
        {
        }

        internal GroupPrincipal(PrincipalContext context, DirectoryEntry entry) : base(context, entry)
        {
        }

        /// <summary>
        /// Set on a query example: true finds groups whose groupType has the security bit.
        /// </summary>
        public bool? IsSecurityGroup { get; set; }

        internal override string QueryFilter
        {
            get { return "(&(objectClass=group)" + BitFilter("groupType", "2147483648", IsSecurityGroup) + ")"; }
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return FindOne<GroupPrincipal>(context, "group", identityType, identityValue);
        }

        /// <summary>
        /// The group's direct members; nested groups come back as groups, not expanded.
        /// </summary>
        public PrincipalSearchResult<Principal> GetMembers(bool recursive)
        {
            DirectoryEntry group = (DirectoryEntry)GetUnderlyingObject();
            return new PrincipalSearchResult<Principal>(group.Properties["member"].Cast<object>()
                .Select(member => From(Context, Context.Entry(member.ToString()))).ToList());
        }
    }

    public class PrincipalSearcher : IDisposable
    {
        private readonly Principal _queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            _queryFilter = queryFilter;
        }

        /// <summary>
        /// The principals of the example's kind under the context's container that match what it set.
        /// </summary>
        public PrincipalSearchResult<Principal> FindAll()
        {
            return new PrincipalSearchResult<Principal>(_queryFilter.Context.FindAll(_queryFilter.QueryFilter));
        }

        public void Dispose()
        {
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>
    {
        private readonly IEnumerable<T> _principals;

        internal PrincipalSearchResult(IEnumerable<T> principals)
        {
            _principals = principals;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _principals.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
