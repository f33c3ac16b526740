/*
 * Builds and compares HTTP entity tags. Static content is tagged with the assembly's file version,
 * and dynamic content with that version plus the document's own tag, so a new build changes every
 * tag. Matches accepts either a direct match or a match against the dynamic form of the server
 * tag, and NotModified is the 304 reply sent when they agree.
 */
using System;
using Nancy;
using Nancy.Responses;
using Octopus.Platform.Util;

namespace Octopus.Platform.Web.Api
{
    public static class ETagHelper
    {
        static readonly string VersionStamp = typeof(ETagHelper).Assembly.GetFileVersion();

        public static bool Matches(string browserProvidedTag, string actualServerTag)
        {
            browserProvidedTag = browserProvidedTag ?? "";
            actualServerTag = actualServerTag ?? "";

            if (string.IsNullOrWhiteSpace(browserProvidedTag))
                return false;

            var serverTag = actualServerTag.Trim('\"');
            var browserTag = browserProvidedTag.Trim('\"');
            if (serverTag == browserTag)
                return true;

            var dynamicServerTag = GetDynamicContentETag(actualServerTag).Trim('\"');
            return browserTag == dynamicServerTag;
        }

        public static bool MatchesStaticContent(string browserProvidedTag)
        {
            return Matches(browserProvidedTag, GetStaticContentETag());
        }

        public static string GetStaticContentETag()
        {
            return "\"" + VersionStamp + "\"";
        }

        public static string GetDynamicContentETag(string documentETag)
        {
            return "\"" + VersionStamp + " " + documentETag.Trim('\"') + "\"";
        }

        public static Response NotModified()
        {
            return new TextResponse("", "text/plain").WithStatusCode(HttpStatusCode.NotModified);
        }
    }
}
