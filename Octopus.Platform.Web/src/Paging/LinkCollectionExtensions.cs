using System;
using Octopus.Client.Model;

namespace Octopus.Platform.Web.Paging
{
    public static class LinkCollectionExtensions
    {
        /// <summary>
        /// Adds "Page.Next" and "Page.Previous" where there is such a page, and "Page.Current".
        /// </summary>
        public static LinkCollection Pagination(this LinkCollection links, Func<int, string> pageLink, int skip, int itemsPerPage, int totalResults)
        {
            links.Add("Page.Current", pageLink(skip));
            if (skip > 0)
                links.Add("Page.Previous", pageLink(Math.Max(0, skip - itemsPerPage)));
            if (skip + itemsPerPage < totalResults)
                links.Add("Page.Next", pageLink(skip + itemsPerPage));
            return links;
        }
    }
}
