using System;

namespace Octopus.Shared.Util
{
    /// <summary>
    /// One program to run, with its arguments.
    /// </summary>
    public class CommandLineInvocation
    {
        public CommandLineInvocation(string executable, string arguments)
        {
            Executable = executable;
            Arguments = arguments;
        }

        public string Executable { get; private set; }
        public string Arguments { get; private set; }

        public override string ToString()
        {
            return "\"" + Executable + "\" " + Arguments;
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exception inside the wrappers that reflection and tasks put around it.
        /// </summary>
        public static Exception UnpackFromContainers(this Exception error)
        {
            var aggregate = error as AggregateException;
            if (aggregate != null && aggregate.InnerExceptions.Count == 1)
                return UnpackFromContainers(aggregate.InnerExceptions[0]);
            if (error is System.Reflection.TargetInvocationException && error.InnerException != null)
                return UnpackFromContainers(error.InnerException);
            return error;
        }
    }
}
