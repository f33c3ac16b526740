/*
 * Lists the request methods that the secure TCP transport parses and routes.
 */
namespace Pipefish.Transport.SecureTcp
{
	public enum Method { Get, Put, Post, Delete }
}
