/*
 * A principal cache whose only operation discards its cached state.
 */
namespace Octopus.Platform.Web.Security
{
    public interface IPrincipalCache
    {
        void Invalidate();
    }
}
