/*
 * Four binding states with fixed integer values; the default value of zero means Unbound.
 */
namespace CleanRoom.Core.Models;

public enum BindingState
{
    Unbound = 0,
    Bound = 1,
    Unbinding = 2,
    Disabled = 3
}
