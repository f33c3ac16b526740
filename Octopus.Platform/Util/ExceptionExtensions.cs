using System;
using System.Reflection;

namespace Octopus.Platform.Util
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message of the error that caused it all, without the wrappers around it.
        /// </summary>
        public static string GetErrorSummary(this Exception error)
        {
            while ((error is AggregateException || error is TargetInvocationException) && error.InnerException != null)
                error = error.InnerException;
            return error.Message;
        }

        /// <summary>
        /// The assembly's file as a local path, also where its code base is a file URI.
        /// </summary>
        public static string FullLocalPath(this Assembly assembly)
        {
            return new Uri(assembly.CodeBase).LocalPath;
        }
    }
}
