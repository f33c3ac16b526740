using System;

namespace Octopus.Shared.Properties
{
    /// <summary>
    /// Marks the method that raises PropertyChanged for the name it is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
