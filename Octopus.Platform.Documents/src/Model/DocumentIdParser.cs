namespace Octopus.Platform.Documents.Model
{
    public static class DocumentIdParser
    {
        /// <summary>
        /// Splits an id such as "projects-1" into its group ("projects") and short id ("1").
        /// </summary>
        public static void Split(string id, out string group, out string shortId)
        {
            var dash = id.LastIndexOf('-');
            group = dash < 0 ? id : id.Substring(0, dash);
            shortId = dash < 0 ? string.Empty : id.Substring(dash + 1);
        }
    }
}
