/*
 * Lets a module register its request handlers with a shared router.
 */
namespace Pipefish.Transport.SecureTcp.Routing
{
	public interface IRouteModule
	{
		void AddRoutes(Router router);
	}
}
