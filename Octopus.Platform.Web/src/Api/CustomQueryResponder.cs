using System.ComponentModel;

namespace Octopus.Platform.Web.Api
{
    /// <summary>
    /// Handles queries based on a custom query object, such as EnvironmentResource, which is
    /// not a persisted document but a composition of several different query parameters
    /// </summary>
    /// <typeparam name="TImplementation"></typeparam>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public abstract class CustomQueryResponder<TImplementation> : Responder<CustomQueryResponseDescriptor<TImplementation>>
        where TImplementation : CustomQueryResponder<TImplementation>
    {
    }
}
