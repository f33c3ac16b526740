/*
 * Names the HTTP-style status codes, using their standard numeric values.
 */
namespace Pipefish.Transport.SecureTcp
{
	public enum StatusCode
	{
		OK = 200,
		BadRequest = 400,
		Unauthorized = 401,
		NotFound = 404,
		InternalServerError = 500
	}
}
