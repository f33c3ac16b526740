/*
 * Outcome of one prerequisite check. The constructor and setters are private, so instances come
 * only from Successful or Failed.
 */
namespace Octopus.Tools.PreReq
{
    public class PrerequisiteCheckResult
    {
        PrerequisiteCheckResult()
        {
        }

        public bool Success { get; private set; }
        public string Message { get; private set; }
        public string CommandLineSolution { get; private set; }
        public string HelpLink { get; private set; }
        public string HelpLinkText { get; private set; }

        /// <summary>
        /// A success carries no text, so Message and the other string fields stay null.
        /// </summary>
        public static PrerequisiteCheckResult Successful()
        {
            return new PrerequisiteCheckResult { Success = true };
        }

        /// <summary>
        /// Only message is required and unset optional values stay null. For example,
        /// AspNetPrerequisite passes a message and a command line and leaves both help fields null.
        /// </summary>
        public static PrerequisiteCheckResult Failed(string message, string commandLineSolution = null,
            string helpLink = null, string helpLinkText = null)
        {
            return new PrerequisiteCheckResult
            {
                Success = false,
                Message = message,
                CommandLineSolution = commandLineSolution,
                HelpLink = helpLink,
                HelpLinkText = helpLinkText
            };
        }
    }
}
