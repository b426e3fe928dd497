/*
 * Four user roles, declared from Viewer through Host.
 */
namespace PribeVia
{
    public enum UserRole
    {
        Viewer,
        Editor,
        Admin,
        Host
    }
}
