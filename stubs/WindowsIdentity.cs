/*
 * Stand-in compiled into the launcher only when not building on Windows: Mono's
 * WindowsIdentity.GetCurrent().User throws NotImplementedException, and Prepare needs the user's
 * SID for its mutex name. This global class is found before the using directive's type and gives
 * the Unix-user SID form S-1-22-1-<uid>; Mono's own Token is the uid.
 */
using System.Security.Principal;

internal sealed class WindowsIdentity
{
    public SecurityIdentifier User;

    public static WindowsIdentity GetCurrent()
    {
        return new WindowsIdentity { User = new SecurityIdentifier("S-1-22-1-" + System.Security.Principal.WindowsIdentity.GetCurrent().Token) };
    }
}
