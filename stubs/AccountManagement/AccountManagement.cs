// Stand-in for System.DirectoryServices.AccountManagement, the Windows account store, which this machine
// does not have (Mono ships no such assembly). It holds only what Utils calls; with no Windows accounts
// here, its lookups find no principal.
namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0
    }

    public enum IdentityType
    {
        Sid = 4
    }

    public class PrincipalContext
    {
        /// <summary>
        /// Binds to nothing here; the real constructor opens the machine's account store.
        /// </summary>
        public PrincipalContext(ContextType contextType)
        {
        }
    }

    public abstract class Principal
    {
        public string SamAccountName { get; private set; }
    }

    public class GroupPrincipal : Principal
    {
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return null;
        }
    }

    public class UserPrincipal : Principal
    {
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return null;
        }
    }
}
