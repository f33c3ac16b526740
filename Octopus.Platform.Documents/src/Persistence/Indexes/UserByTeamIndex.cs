/*
 * RavenDB map/reduce index from each user id to the ids of every team listing that user as a
 * member. The map emits one entry per team member, and the reduce merges the entries for each
 * user. If team A has u1 and u2 and team B has u1, the result is u1 → [A, B] and u2 → [A].
 */
using System.Linq;
using Octopus.Platform.Documents.Model.Users;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class UserByTeamIndex : AbstractIndexCreationTask<Team, UserByTeamIndex.Result>
    {
        public class Result
        {
            public string UserId { get; set; }
            public string[] TeamIds { get; set; }
        }

        public UserByTeamIndex()
        {
            // A team with no member ids emits nothing.
            Map = teams => from team in teams
                from u in team.MemberUserIds
                select new Result
                {
                    UserId = u,
                    TeamIds = new[] {team.Id}
                };

            // The reduce output has the same shape as the map output, so RavenDB can reduce the
            // results again.
            Reduce = results => from r in results
                group r by r.UserId
                into g
                select new Result
                {
                    UserId = g.Key,
                    TeamIds = g.SelectMany(i => i.TeamIds).ToArray()
                };
        }
    }
}
