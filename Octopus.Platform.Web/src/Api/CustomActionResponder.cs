using System.ComponentModel;
using Nancy;
using Octopus.Platform.Util;

namespace Octopus.Platform.Web.Api
{
    /// <summary>
    /// Executes a custom action against a URI
    /// </summary>
    /// <typeparam name="TImplementation"></typeparam>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public abstract class CustomActionResponder<TImplementation> : Responder<CustomActionResponseDescriptor<TImplementation>>
        where TImplementation : CustomActionResponder<TImplementation>
    {
        /// <summary>
        /// Useful to convert untyped arguments passed to the method into typed variables
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="arg"></param>
        /// <returns></returns>
        protected static T ConvertArg<T>(string arg)
        {
            if(string.IsNullOrWhiteSpace(arg))
                return default (T);

            return (T) AmazingConverter.Convert(arg, typeof(T));
        }

        /// <summary>
        /// Fixes the response HTTP code for the old IE hack :|
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        protected Response UploadCompatible(Response response)
        {
            bool ie9Hack = (bool)ConvertArg<bool>(Request.Query.ie9);
            if (ie9Hack)
            {
                response.ContentType = "text/plain";
                response.StatusCode = HttpStatusCode.OK;
            }

            return response;
        }
    }
}
