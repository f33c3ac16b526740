/*
 * Gives access to the Nancy context of the request being handled.
 */
using Nancy;
using Nancy.Bootstrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Nancy.Json;

namespace Octopus.Platform.Web.Json
{
    public interface ICurrentRequest
    {
        NancyContext NancyContext { get; }
    }
}
