using System.Security.Principal;
namespace WorkRunner;
static class ServiceTaskOwnership {
 public static bool IsSystemPrincipal(string principal){try{var sid=principal.StartsWith("S-1-",StringComparison.OrdinalIgnoreCase)?new SecurityIdentifier(principal):(SecurityIdentifier)new NTAccount(principal).Translate(typeof(SecurityIdentifier));return sid.IsWellKnown(WellKnownSidType.LocalSystemSid);}catch(Exception e) when(e is IdentityNotMappedException or ArgumentException){return false;}}
}
