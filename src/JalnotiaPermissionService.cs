/*
 * Answers role-based permission questions for an account snapshot and renders roles as uppercase
 * text.
 */
namespace JALNOTIA
{
    internal static class JalnotiaPermissionService
    {
        /// <summary>
        /// UseJalnotia is delegated to the license decision, so it depends on device and license
        /// state. Every other permission needs only sign-in and a matching role, and license state
        /// is not consulted. Owner gets all permissions, Admin gets ViewDiagnostics and
        /// ManageUsers, User gets ViewDiagnostics, and any other role gets none.
        /// </summary>
        public static bool HasPermission(JalnotiaAccountSnapshot account, JalnotiaPermission permission)
        {
            if (account == null)
                return false;

            if (permission == JalnotiaPermission.UseJalnotia)
            {
                string ignored;
                return JalnotiaLicenseService.CanUseJalnotia(account, out ignored);
            }

            if (!account.IsSignedIn)
                return false;

            switch (account.Role)
            {
                case JalnotiaUserRole.Owner:
                    return true;

                case JalnotiaUserRole.Admin:
                    return permission == JalnotiaPermission.ViewDiagnostics ||
                           permission == JalnotiaPermission.ManageUsers;

                case JalnotiaUserRole.User:
                    return permission == JalnotiaPermission.ViewDiagnostics;

                default:
                    return false;
            }
        }

        public static string GetRoleText(JalnotiaUserRole role)
        {
            switch (role)
            {
                case JalnotiaUserRole.Owner:
                    return "OWNER";
                case JalnotiaUserRole.Admin:
                    return "ADMIN";
                case JalnotiaUserRole.User:
                    return "USER";
                default:
                    return "NONE";
            }
        }
    }
}
