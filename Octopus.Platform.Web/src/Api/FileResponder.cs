/*
 * Base class binding each file responder to a FileResponseDescriptor of itself.
 */
namespace Octopus.Platform.Web.Api
{
    public abstract class FileResponder<TImplementation> : Responder<FileResponseDescriptor<TImplementation>> where TImplementation : FileResponder<TImplementation>
    {
    }
}
