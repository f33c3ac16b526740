/*
 * Permissions that can be granted and checked; PermissionInfo treats the first two as not
 * restrictable by scope.
 */
namespace Octopus.Platform.Security.Permissions
{
    public enum Permission
    {
        AdministerSystem,
        AdministrationConfigure,
        InterruptionViewSubmit,
        InterruptionViewSubmitResponsible,
        VariableEdit,
        VariableEditUnscoped,
        VariableView,
        VariableViewUnscoped
    }
}
