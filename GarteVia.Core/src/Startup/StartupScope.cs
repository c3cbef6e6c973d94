/*
 * The current user's or all users' startup entries; ThisUser is zero and the default.
 */
namespace GarteVia.Core.Startup;

public enum StartupScope
{
    ThisUser,
    AllUsers,
}
