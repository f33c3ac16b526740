/*
 * Two enumerations whose members name step run conditions and start triggers.
 */
namespace Octopus.Platform.Model
{
    public enum DeploymentStepCondition
    {
        Success,
        Failure,
        Always
    }

    public enum DeploymentStepStartTrigger
    {
        StartAfterPrevious,
        StartWithPrevious
    }
}
