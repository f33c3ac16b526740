/*
 * Descriptor that registers a FileResponder implementation as its responder type, paired through
 * the generic constraint.
 */
namespace Octopus.Platform.Web.Api
{
    public class FileResponseDescriptor<TActionResponder> : ResponseDescriptor where TActionResponder : FileResponder<TActionResponder>
    {
        public FileResponseDescriptor() : base(typeof(TActionResponder))
        {
        }
    }
}
