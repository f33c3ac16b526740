/*
 * Holds a defect's description and status, alongside two exception types, one of which puts the
 * bad index in its message.
 */
using System;
using Octopus.Platform.Model;
using Octopus.Platform.Util;
using Newtonsoft.Json;

namespace Octopus.Platform.Documents.Model.Projects
{
    public class Defect
    {
        /// <summary>
        /// The deserializer calls this empty constructor and then fills the properties through
        /// their setters.
        /// </summary>
        [JsonConstructor]
        public Defect()
        {
        }

        public Defect(string description, DefectStatus status)
        {
            Description = description;
            Status = status;
        }

        public string Description { get; set; }
        public DefectStatus Status { get; set; }
    }

    class DefectAlreadyResolvedException : Exception {}

    class InvalidDefectIndexException : Exception
    {
        /// <summary>
        /// Example: index 3 gives the message "Index does not exist 3".
        /// </summary>
        public InvalidDefectIndexException(int index)
            : base(string.Format("Index does not exist {0}", index)) { }
    }
}
