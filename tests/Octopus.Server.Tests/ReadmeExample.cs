// The README's example of the web framework, as a user of it writes it.
using FluentValidation;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Web.Api;

namespace Octopus.Server.Tests
{
    /// <summary>
    /// The same route declarations as the web tests, with ten items per page and no list-all,
    /// machine or security routes.
    /// </summary>
    public class EnvironmentsApi : ApiDefinition
    {
        public EnvironmentsApi()
        {
            Get["/api/environments"] = Index<EnvironmentsIndex, DeploymentEnvironment, EnvironmentResource>()
                .WithLinkTemplate("~/api/environments{?skip}").WithItemsPerPage(10).AllowEveryone();
            Get["/api/environments/{id}"] = Load<DeploymentEnvironment, EnvironmentResource>().AllowEveryone();
            Post["/api/environments"] = Create<DeploymentEnvironment, EnvironmentResource>();
            Put["/api/environments/{id}"] = Modify<DeploymentEnvironment, EnvironmentResource>();
            Delete["/api/environments/{id}"] = DeleteOnBackground<DeploymentEnvironment, EnvironmentResource>();
        }
    }

    /// <summary>
    /// Requires a posted environment resource to have a non-empty Name.
    /// </summary>
    public class EnvironmentResourceValidator : AbstractValidator<EnvironmentResource>
    {
        public EnvironmentResourceValidator()
        {
            // The message is given when Name is null or empty.
            RuleFor(e => e.Name).NotEmpty().WithMessage("Please give the environment a name.");
        }
    }
}
