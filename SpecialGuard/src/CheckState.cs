/*
 * Lifecycle of one scan check: waiting, running, passed, or failed.
 */
namespace SpecialGuard;

public enum CheckState
{
    Pending = 0,
    Active = 1,
    Ok = 2,
    Fail = 3,
}
