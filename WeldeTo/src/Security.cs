/*
 * Returns the current Windows identity's user security identifier as a string.
 */
using System;
using System.Security.Principal;

namespace WeldeTo
{
    public class Security
    {
        public static String GetCurrentUserSID()
        {
            return WindowsIdentity.GetCurrent().User.Value;
        }
    }
}
