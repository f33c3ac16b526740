/*
 * Indexes each Invitation by its id and invitation code, one entry per document, so an invitation
 * can be found from its code.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.Users;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class InvitationsIndex : AbstractIndexCreationTask<Invitation>
    {
        public class Result
        {
            public string Id { get; set; }
            public string InvitationCode { get; set; }
        }
    
        public InvitationsIndex()
        {
            Map = invitations => from invitation in invitations
                                 select new Result { Id = invitation.Id, InvitationCode = invitation.InvitationCode };
        }
    }
}
