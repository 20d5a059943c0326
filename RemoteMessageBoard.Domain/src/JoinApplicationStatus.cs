/*
 * Lists the states of a join application, with fixed numeric values.
 */
namespace RemoteMessageBoard.Domain;

public enum JoinApplicationStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2
}
