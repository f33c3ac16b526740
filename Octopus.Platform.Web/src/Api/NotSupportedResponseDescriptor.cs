/*
 * Gives a Bad Request with a fixed message for an operation this server does not support. It needs
 * no session or rules.
 */
using Nancy;

namespace Octopus.Platform.Web.Api
{
    public class NotSupportedResponseDescriptor : ResponseDescriptor
    {
        public NotSupportedResponseDescriptor()
            : base(typeof(Responder))
        {
        }

        public class Responder : Responder<NotSupportedResponseDescriptor>
        {
            protected override Response Execute()
            {
                return ErrorResponse.FromMessage(HttpStatusCode.BadRequest, "This operation is not yet supported on this Octopus Deploy server.");
            }
        }
    }
}
