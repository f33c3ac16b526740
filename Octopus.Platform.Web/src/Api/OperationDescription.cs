/*
 * Pairs a route and HTTP method with the response descriptor serving it.
 */
namespace Octopus.Platform.Web.Api
{
    public class OperationDescription
    {
        public string Route { get; set; }
        public string Method { get; set; }
        public IResponseDescriptor ResponseDescriptor { get; set; }
    }
}
