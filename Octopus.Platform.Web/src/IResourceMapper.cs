/*
 * Converts models to API resources and applies resources to models. ConvertTo builds a new
 * resource in Simple or Detailed mode, with Detailed as the default. The two Apply methods are
 * split by whether the model is existing or new.
 */
using Nancy;
using Octopus.Platform.Documents.Communications;

namespace Octopus.Platform.Web
{
    public interface IResourceMapper
    {
        TResource ConvertTo<TResource>(object model, ResourceMapperMode mode = ResourceMapperMode.Detailed) where TResource : new();

        void ApplyToExisting<TResource>(TResource resource, object model);

        void ApplyToNew<TResource>(TResource resource, object model);
    }

    public interface IResourceMappingContext
    {
        IDistributionStatus DistributionStatus { get; }
    }

    public enum ResourceMapperMode
    {
        Simple,
        Detailed
    }
}
