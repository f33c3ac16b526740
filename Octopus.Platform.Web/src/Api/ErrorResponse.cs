/*
 * Builds Nancy JSON error responses. Every overload funnels into FromMessage, which serializes an
 * anonymous object with Json.NET and sets the status code on the result.
 */
using System.Linq;
using Nancy;
using Nancy.Responses;
using Nancy.Validation;

namespace Octopus.Platform.Web.Api
{
    /// <summary>
    /// An error answered as JSON: {"ErrorMessage": ..., "Errors": [...]}.
    /// </summary>
    public static class ErrorResponse
    {
        public static Response FromMessage(HttpStatusCode statusCode, string message, params string[] errors)
        {
            // Errors is the params array, so a call with no extra arguments serializes an empty
            // array rather than null.
            var response = new JsonResponse(new { ErrorMessage = message, Errors = errors }, new Nancy.Serialization.JsonNet.JsonNetSerializer());
            response.StatusCode = statusCode;
            return response;
        }

        public static Response BadRequest(string message)
        {
            return FromMessage(HttpStatusCode.BadRequest, message);
        }

        public static Response BadRequest(string[] errors)
        {
            return FromMessage(HttpStatusCode.BadRequest, "There was a problem with your request.", errors);
        }

        public static Response BadRequest(ModelValidationResult validation)
        {
            // Flattens each property's list of validation errors into one array of messages; two
            // errors on one property and one on another give three strings.
            return FromMessage(HttpStatusCode.BadRequest, "There was a problem with your request.",
                validation.Errors.SelectMany(e => e.Value).Select(e => e.ErrorMessage).ToArray());
        }

        public static Response Unauthorized(string message)
        {
            return FromMessage(HttpStatusCode.Unauthorized, message);
        }
    }
}
