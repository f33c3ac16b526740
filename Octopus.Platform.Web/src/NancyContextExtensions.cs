/*
 * Replacement for Nancy's AsJson: it builds a fresh OctopusJsonNetSerializer from the formatter's
 * request context, wraps the model in a JsonResponse and sets the status, OK by default.
 */
using Nancy;
using Nancy.Responses;
using Octopus.Platform.Web.Json;

namespace Octopus.Platform.Web
{
    public static class NancyContextExtensions
    {
        public static Response AsOctopusJson<TModel>(this IResponseFormatter formatter, TModel model, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            var serializer = new OctopusJsonNetSerializer(formatter.Context);
            var jsonResponse = new JsonResponse<TModel>(model, serializer);
            jsonResponse.StatusCode = statusCode;

            return jsonResponse;
        }
    }
}
