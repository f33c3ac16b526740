/*
 * Declares memberless permission types, with RequireAdministratorPermission deriving from
 * OperationPermission.
 */
namespace Octopus.Platform.Web.Api
{
    public class OperationPermission
    {
    }

    public class RequireAdministratorPermission : OperationPermission
    {
    }
}
