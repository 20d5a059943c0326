/*
 * Defines the two user roles, with fixed numeric values.
 */
namespace RemoteMessageBoard.Domain;

public enum UserRole
{
    Parent = 0,
    Teacher = 1
}
