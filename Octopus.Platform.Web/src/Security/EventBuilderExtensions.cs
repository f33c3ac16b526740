/*
 * Attributes an event being built to a principal by passing its username and id to the builder,
 * defaulting to the current principal.
 */
using Octopus.Platform.Documents.Model.Events;

namespace Octopus.Platform.Web.Security
{
	public static class EventBuilderExtensions
	{
		public static EventBuilder By(this EventBuilder builder, IOctopusPrincipal principal)
		{
			return builder.By(principal.Username, principal.Id);
		}

		public static EventBuilder ByCurrentPrincipal(this EventBuilder builder)
		{
			return builder.By(OctopusPrincipal.Current);
		}
	}
}
