/*
 * Builds one static registry that pairs API resource types with the domain model types they are
 * converted from and to, and runs the conversions on request. The static constructor fills the
 * registry once through DefineMappings, where each Map call registers a pair and optionally
 * excludes properties or adds an enrich callback that sets derived fields and hypermedia links.
 * ValidateMappings runs after every pair is registered, and any problem it reports stops the type
 * from initialising. At run time ConvertTo, ApplyToExisting and ApplyToNew look up the mapping by
 * the requested resource type and the model's runtime type, then pass this instance as the mapping
 * context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Client.Model;
using Octopus.Platform.Documents;
using Octopus.Platform.Documents.Communications;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Backup;
using Octopus.Platform.Documents.Model.Certificates;
using Octopus.Platform.Documents.Model.Dashboards;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Events;
using Octopus.Platform.Documents.Model.Lifecycles;
using Octopus.Platform.Documents.Model.Maintenance;
using Octopus.Platform.Documents.Model.NuGet;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Model.Smtp;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Model;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Util;
using Octopus.Platform.Web.Security;

namespace Octopus.Platform.Web
{
    /// <summary>
    /// Acts both as the mapper that callers use and as the IResourceMappingContext given to every
    /// mapping call. Enrich callbacks that take a context can therefore reach instance state such
    /// as DistributionStatus, while the mapping definitions stay static and are shared by all
    /// instances.
    /// </summary>
    public class ResourceMapper : IResourceMapper, IResourceMappingContext
    {
        /// <summary>
        /// Exposed through IResourceMappingContext. The Machine enrich callback uses it to look up
        /// each machine's current connection status while it builds the resource.
        /// </summary>
        public IDistributionStatus DistributionStatus { get; private set; }

        /// <summary>
        /// An instance holds only the distribution status. All mapping definitions live in static
        /// state that the type initialiser builds once, so creating more mappers does not register
        /// anything again.
        /// </summary>
        public ResourceMapper(IDistributionStatus distributionStatus)
        {
            DistributionStatus = distributionStatus;
        }

        /// <summary>
        /// Runs once, before the first use of the type. The Mappings field initialiser runs before
        /// this body even though it appears later in the file, so Map can add entries to it. If
        /// ValidateMappings throws here, every later use of the type fails with a
        /// type-initialisation error.
        /// </summary>
        static ResourceMapper()
        {
            DefineMappings();
        }

        /// <summary>
        /// Keyed by resource type. Each value lists (model type, mapping) pairs in registration
        /// order. GetMapping takes the first pair whose model type is assignable from the runtime
        /// model type, so registration order decides which mapping wins when more than one pair
        /// fits. Only Map adds entries, and Map is called only while the type initialises.
        /// </summary>
        private static readonly IDictionary<Type, List<Tuple<Type, ResourceMapping>>> Mappings = new Dictionary<Type, List<Tuple<Type, ResourceMapping>>>();

        /// <summary>
        /// Registers every resource/model pair. Properties excluded with DoNotMap are set by hand
        /// inside the matching enrich callback. The callbacks with two parameters receive the model
        /// and the resource under construction. The Machine callback has a third parameter for the
        /// mapping context.
        /// </summary>
        private static void DefineMappings()
        {
            // Gives an artifact a self link and a Content link. Both are resolved from the same
            // artifact id.
            Map<ArtifactResource, Artifact>().EnrichResource((artifact, resource) =>
                                                             {
                                                                 resource.Links =
                                                                     LinkCollection.Self(
                                                                     UrlTemplate.Resolve(WebRoutes.Api.Artifacts.Get, new { id = artifact.Id }))
                                                                     .Add(
                                                                         "Content",
                                                                         UrlTemplate.Resolve(
                                                                             WebRoutes.Api.Artifacts.GetContent,
                                                                             new { id = artifact.Id }));
                                                             });

            // Besides its self and Usage links, an action template has its property bag split into
            // plain and sensitive entries, and its parameters copied into resource objects.
            Map<ActionTemplateResource, ActionTemplate>().EnrichResource((template, resource) =>
                                                                         {
                                                                             resource.Links =
                                                                                 LinkCollection.Self(
                                                                                     UrlTemplate.Resolve(
                                                                                         WebRoutes.Api.ActionTemplates.Get,
                                                                                         new { id = template.Id })).
                                                                                     Add("Usage",
                                                                                         UrlTemplate.Resolve(
                                                                                             WebRoutes.Api.ActionTemplates.Usage,
                                                                                             new { id = template.Id }));

                                                                             // Copies only the unencrypted properties, together
                                                                             // with their cleartext values.
                                                                             resource.Properties.AddRange(ReadProperties(template.Properties));
                                                                             // Encrypted properties appear here with a null
                                                                             // value. The resource still shows which keys are
                                                                             // sensitive but never carries their contents.
                                                                             resource.SensitiveProperties.AddRange(ReadSensitiveProperties(template.Properties));

                                                                             // Each parameter's DisplaySettings is copied into a
                                                                             // new dictionary that ignores case, so a key stored
                                                                             // as "ControlType" can be read back as
                                                                             // "controltype". A null DisplaySettings becomes an
                                                                             // empty dictionary rather than null.
                                                                             resource.Parameters.AddRange(
                                                                                 template.Parameters.Select(p =>
                                                                                                            new ActionTemplateParameterResource
                                                                                                            {
                                                                                                                DefaultValue = p.DefaultValue,
                                                                                                                HelpText = p.HelpText,
                                                                                                                Label = p.Label,
                                                                                                                Name = p.Name,
                                                                                                                DisplaySettings = new Dictionary<string, string>(p.DisplaySettings ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
                                                                                                            }));
                                                                         });

            // The API key route template is resolved with both the key id and the owning user id.
            Map<ApiKeyResource, ApiKey>().EnrichResource((apiKey, resource) =>
            {
                resource.Links =
                    LinkCollection.Self(
                        UrlTemplate.Resolve(WebRoutes.Api.ApiKeys.Template,
                                            new { id = apiKey.Id, userId = apiKey.UserId }));
            });

            // Teams only get a self link built from their id.
            Map<TeamResource, Team>().EnrichResource((team, resource) =>
            {
                resource.Links =
                    LinkCollection.Self(
                        UrlTemplate.Resolve(WebRoutes.Api.Teams.Get, new { id = team.Id }));
            });

            // External security groups likewise only get a self link built from their id.
            Map<ExternalSecurityGroupResource, ExternalSecurityGroup>().EnrichResource((securityGroup, resource) =>
            {
                resource.Links =
                    LinkCollection.Self(
                        UrlTemplate.Resolve(WebRoutes.Api.ExternalSecurityGroups.Get, new { id = securityGroup.Id }));
            });

            // Turns the granted permissions into a sorted list of readable descriptions, then adds
            // a self link.
            Map<UserRoleResource, UserRole>()
                .EnrichResource((userRole, resource) =>
                {
                    // Each permission gives its description. When the permission supports
                    // restrictions, the restriction names follow in brackets: description "X" with
                    // restrictions R1 and R2 becomes "X (restrictable to R1, R2)". The final
                    // strings are sorted with the default string comparer.
                    resource.PermissionDescriptions = userRole.GrantedPermissions.Select(p => new
                                                    {
                                                        Description = PermissionInfo.GetDescription(p), Restrictions = PermissionInfo.GetSupportedRestrictions(p)
                                                    })
                                                    .Select(p => p.Restrictions.Any() ? p.Description + " (restrictable to " + string.Join(", ", p.Restrictions) + ")" : p.Description)
                                                    .OrderBy(d => d)
                                                    .ToList();
                    // The self link uses the role id.
                    resource.Links =
                        LinkCollection.Self(
                            UrlTemplate.Resolve(WebRoutes.Api.UserRoles.Get, new { id = userRole.Id }));
                });

            // The self link is an API route keyed by the invitation id. The Register link is a web
            // route keyed by the invitation code instead.
            Map<InvitationResource, Invitation>().EnrichResource((invitation, resource) =>
            {
                resource.Links =
                    LinkCollection.Self(
                            UrlTemplate.Resolve(WebRoutes.Api.Users.GetInvitation, new { id = invitation.Id }))
                        .Add("Register", UrlTemplate.Resolve(WebRoutes.Web.Users.Register, new { invitationCode = invitation.InvitationCode }));
            });


            // Computes flags for the calling user, so the same interruption can map differently
            // for different callers.
            Map<InterruptionResource, Interruption>().EnrichResource((interruption, resource) =>
                                                                     {
                                                                         // True only when the status is exactly Pending. Any
                                                                         // other status gives false.
                                                                         resource.IsPending = interruption.Status == InterruptionStatus.Pending;

                                                                         // The principal of the current request drives every
                                                                         // responsibility flag below.
                                                                         var principal = OctopusPrincipal.Current;

                                                                         // True when the interruption's responsible user id
                                                                         // equals the caller's id.
                                                                         resource.HasResponsibility = interruption.ResponsibleUserId == principal.Id;
                                                                         // When responsible teams are listed, only members of
                                                                         // those teams can take responsibility, and the
                                                                         // listed teams are passed through unchanged. With no
                                                                         // teams listed, the code falls back to a permission
                                                                         // check scoped to the interruption's project and
                                                                         // environment, and fills ResponsibleTeamIds with the
                                                                         // teams the principal suggests for that permission
                                                                         // and scope.
                                                                         if (interruption.ResponsibleTeamIds.Any())
                                                                         {
                                                                             resource.CanTakeResponsibility = principal.IsInAnyTeam(interruption.ResponsibleTeamIds);
                                                                             resource.ResponsibleTeamIds = interruption.ResponsibleTeamIds;
                                                                         }
                                                                         else
                                                                         {
                                                                             resource.CanTakeResponsibility =
                                                                                principal.IsAuthorizedFor(Permission.InterruptionViewSubmit,
                                                                                                          interruption.ProjectId, interruption.EnvironmentId);

                                                                             resource.ResponsibleTeamIds =
                                                                                    principal.SuggestTeams(Permission.InterruptionViewSubmit, interruption.ProjectId, interruption.EnvironmentId);
                                                                         }

                                                                         // The Submit and Responsible links are resolved from
                                                                         // the interruption id like the self link.
                                                                         resource.Links =
                                                                             LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Interruptions.Get, new { id = interruption.Id }))
                                                                                 .Add("Submit", UrlTemplate.Resolve(WebRoutes.Api.Interruptions.Submit, new { id = interruption.Id }))
                                                                                 .Add("Responsible", UrlTemplate.Resolve(WebRoutes.Api.Interruptions.Responsible, new { id = interruption.Id }));

                                                                         // The User link is added only when a responsible
                                                                         // user is recorded. An empty or whitespace-only id
                                                                         // counts as none.
                                                                         if (!string.IsNullOrWhiteSpace(interruption.ResponsibleUserId))
                                                                             resource.Links.Add("User", UrlTemplate.Resolve(WebRoutes.Api.Users.Get, new { id = interruption.ResponsibleUserId }));
                                                                     });

            // The dashboard configuration has no id, so its self link is the route template string
            // used as is, not resolved.
            Map<DashboardConfigurationResource, DashboardConfiguration>()
                .EnrichResource((config, resource) =>
                                {
                                    resource.Links = LinkCollection.Self(WebRoutes.Api.DashboardConfigurations.Template);
                                });

            // Links a deployment to its release, environment, project and task through their
            // stored ids. The Artifacts and Interruptions lists are resolved with the deployment
            // id as uniqueId.
            Map<DeploymentResource, Documents.Model.Projects.Deployment>()
                .EnrichResource((deployment, resource) =>
                {
                    resource.Links =
                        LinkCollection.Self(
                            UrlTemplate.Resolve(WebRoutes.Api.Deployments.Get, new { id = deployment.Id }))
                            .Add("Release", UrlTemplate.Resolve(WebRoutes.Api.Releases.Get, new { id = deployment.ReleaseId }))
                            .Add("Environment", UrlTemplate.Resolve(WebRoutes.Api.Environments.Get, new { id = deployment.EnvironmentId }))
                            .Add("Project", UrlTemplate.Resolve(WebRoutes.Api.Projects.Get, new { id = deployment.ProjectId }))
                            .Add("Task", UrlTemplate.Resolve(WebRoutes.Api.Tasks.Get, new { id = deployment.TaskId }))
                            .Add("Web", UrlTemplate.Resolve(WebRoutes.Web.Deployments.Show, new { id = deployment.Id }))
                            .Add("Artifacts", UrlTemplate.Resolve(WebRoutes.Api.Artifacts.Index, new { uniqueId = deployment.Id }))
                            .Add("Interruptions", UrlTemplate.Resolve(WebRoutes.Api.Interruptions.Index, new { uniqueId = deployment.Id }));
                });

            // Environments get self and Machines links, both resolved from the environment id.
            Map<EnvironmentResource, DeploymentEnvironment>().EnrichResource((environment, resource) =>
                                                                   {
                                                                       resource.Links =
                                                                           LinkCollection.Self(
                                                                               UrlTemplate.Resolve(
                                                                                   WebRoutes.Api.Environments.Get,
                                                                                   new { id = environment.Id }))
                                                                               .Add("Machines",
                                                                                    UrlTemplate.Resolve(
                                                                                        WebRoutes.Api.Environments.
                                                                                            GetMachines,
                                                                                        new { id = environment.Id }));
                                                                   });

            // Links an event to itself and renders its message as HTML.
            Map<EventResource, Event>().EnrichResource((ev, resource) =>
                                                       {
                                                           // Nancy's HtmlEncode is passed in as the encoder for
                                                           // EventFormatter to use when it produces the HTML
                                                           // message.
                                                           resource.MessageHtml = EventFormatter.ToHtml(ev, Nancy.Helpers.HttpUtility.HtmlEncode);
                                                           resource.Links =
                                                               LinkCollection.Self(
                                                                   UrlTemplate.Resolve(WebRoutes.Api.Events.Get,
                                                                                       new { id = ev.Id }));
                                                       });

            // The PublicCer link points at the certificate's public-part route, resolved from the
            // certificate id like the self link.
            Map<CertificateResource, Certificate>().EnrichResource((cert, resource) =>
            {
                resource.Links =
                    LinkCollection.Self(
                            UrlTemplate.Resolve(WebRoutes.Api.Certificates.Get, new { id = cert.Id }))
                            .Add("PublicCer", UrlTemplate.Resolve(WebRoutes.Api.Certificates.PublicCer, new { id = cert.Id }));
            });

            // Packages is resolved through UrlTemplate. The three *Template links only swap "{id}"
            // for the feed id with plain string replacement, so any other placeholders in those
            // routes stay in the string for the client to expand.
            Map<FeedResource, Feed>().EnrichResource((feed, resource) =>
                                                     {
                                                         resource.Links =
                                                             LinkCollection.Self(
                                                                 UrlTemplate.Resolve(WebRoutes.Api.Feeds.Get,
                                                                                     new { id = feed.Id }))
                                                             .Add("Packages",
                                                                  UrlTemplate.Resolve(WebRoutes.Api.Packages.Search,
                                                                                      new { id = feed.Id }))
                                                             .Add("SearchTemplate",
                                                                  WebRoutes.Api.Packages.Search.Replace("{id}",
                                                                                                        feed.Id))
                                                             .Add("VersionsTemplate",
                                                                  WebRoutes.Api.Packages.Versions.Replace("{id}",
                                                                                                          feed.Id))
                                                             .Add("NotesTemplate",
                                                                  WebRoutes.Api.Packages.Notes.Replace("{id}", feed.Id));
                                                     });

            // Uses the three-parameter callback form. Here context is the ResourceMapper passed by
            // ConvertTo, which supplies the live connection status.
            Map<MachineResource, Machine>().EnrichResource((machine, resource, context) =>
            {
                // Reads the machine's connection state from the distribution status held by the
                // mapper instance.
                var connectionStatus = context.DistributionStatus.GetConnectionStatus(machine);
                MachineModelStatus status;
                string message;
                // The helper combines the machine and its connection status into the status value
                // and summary text stored below.
                MachineStatusHelper.GetConnectionStatus(machine, connectionStatus, out status, out message);

                resource.Status = status;
                resource.StatusSummary = message;
                // Roles are sorted before they are wrapped, so the resource lists them in a stable
                // order.
                resource.Roles = new ReferenceCollection(machine.Roles.OrderBy(o => o));
                resource.Links = LinkCollection.Self(
                    UrlTemplate.Resolve(
                        WebRoutes.Api.Machines.Get,
                        new { id = machine.Id }))
                    .Add("Connection",
                         UrlTemplate.Resolve(
                             WebRoutes.Api.Machines.GetConnection,
                             new { id = machine.Id }));
            });

            // The two strategy properties are excluded from the mapping and rebuilt here as
            // resource objects from selected fields.
            Map<ProjectResource, Project>()
                .DoNotMap(p => p.VersioningStrategy)
                .DoNotMap(p => p.ReleaseCreationStrategy)
                .EnrichResource((project, resource) =>
                {
                    // Only the donor package step id and the template are copied into the
                    // resource's versioning strategy.
                    resource.VersioningStrategy = new VersioningStrategyResource
                    {
                        DonorPackageStepId = project.VersioningStrategy.DonorPackageStepId,
                        Template = project.VersioningStrategy.Template
                    };

                    // Only the release creation package step id is carried over.
                    resource.ReleaseCreationStrategy = new ReleaseCreationStrategyResource
                    {
                        ReleaseCreationPackageStepId = project.ReleaseCreationStrategy.ReleaseCreationPackageStepId
                    };

                    // Releases uses plain "{id}" replacement, so any other placeholders in that
                    // route stay for the client. Variables and DeploymentProcess are keyed by the
                    // project's VariableSetId and DeploymentProcessId rather than the project id.
                    resource.Links =
                        LinkCollection.Self(
                            UrlTemplate.Resolve(WebRoutes.Api.Projects.Get,
                                                new { id = project.Id }))
                            .Add("Releases",
                                 WebRoutes.Api.Projects.GetReleases.Replace("{id}",
                                                                            project.Id))
                            .Add("Variables",
                                 UrlTemplate.Resolve(
                                     WebRoutes.Api.Variables.Get,
                                     new { id = project.VariableSetId }))
                            .Add("Progression",
                                 UrlTemplate.Resolve(WebRoutes.Api.Progression.Get,
                                                     new { id = project.Id }))
                            .Add("DeploymentProcess",
                                 UrlTemplate.Resolve(WebRoutes.Api.DeploymentProcesses.Get,
                                                     new { id = project.DeploymentProcessId }))
                            .Add(
                                "Web",
                                UrlTemplate.Resolve(
                                    WebRoutes.Web.Projects.Show,
                                    new { id = project.Id }))
                            .Add("Logo", UrlTemplate.Resolve(WebRoutes.Api.Projects.Logo, new { id = project.Id }));
                });

            // The Variables link uses the set's VariableSetId, not its own id, because it targets
            // the variables route.
            Map<LibraryVariableSetResource, LibraryVariableSet>().EnrichResource((uvs, resource) =>
                                                             {
                                                                 resource.Links =
                                                                     LinkCollection.Self(
                                                                         UrlTemplate.Resolve(
                                                                             WebRoutes.Api.LibraryVariableSets.Get,
                                                                             new { id = uvs.Id }))
                                                                         .Add("Variables",
                                                                              UrlTemplate.Resolve(
                                                                                  WebRoutes.Api.Variables.Get,
                                                                                  new { id = uvs.VariableSetId }));
                                                             });

            // Project groups get a self link and a Projects link, both resolved from the group id.
            Map<ProjectGroupResource, ProjectGroup>().EnrichResource((group, resource) =>
                                                                     {
                                                                         resource.Links =
                                                                             LinkCollection.Self(
                                                                                 UrlTemplate.Resolve(
                                                                                     WebRoutes.Api.ProjectGroups.Get,
                                                                                     new { id = group.Id }))
                                                                                 .Add("Projects",
                                                                                      UrlTemplate.Resolve(
                                                                                          WebRoutes.Api.ProjectGroups.
                                                                                              Projects,
                                                                                          new { id = group.Id }));
                                                                     });

            // SelectedPackages is excluded from the mapping and rebuilt as client-model objects.
            // Library variable set snapshots are reduced to their ids.
            Map<ReleaseResource, Release>()
                .DoNotMap(release => release.SelectedPackages)
                .EnrichResource((release, resource) =>
                {
                    // Only the snapshot ids are exposed, in the order of the release's snapshot
                    // list.
                    resource.LibraryVariableSetSnapshotIds = release.LibraryVariableSetSnapshots.Select(s => s.VariableSetSnapshotId).ToList();

                    // Each selected package becomes a new client-side SelectedPackage that carries
                    // just the step name and version.
                    resource.SelectedPackages = release.SelectedPackages
                        .Select(item => new Octopus.Client.Model.SelectedPackage { StepName = item.StepName, Version = item.Version })
                        .ToList();

                    // The snapshot links reuse the variables and deployment process routes,
                    // resolved with the release's snapshot ids. The three defect links are
                    // resolved from the release id.
                    resource.Links =
                        LinkCollection.Self(
                            UrlTemplate.Resolve(WebRoutes.Api.Releases.Get,
                                                new { id = release.Id }))
                            .Add("Project",
                                 UrlTemplate.Resolve(WebRoutes.Api.Projects.Get,
                                                     new { id = release.ProjectId }))
                            .Add("Progression",
                                 UrlTemplate.Resolve(WebRoutes.Api.Releases.Progression,
                                                     new { id = release.Id }))
                            .Add("Deployments",
                                 UrlTemplate.Resolve(WebRoutes.Api.Releases.GetDeployments,
                                                     new { id = release.Id }))
                            .Add("DeploymentTemplate",
                                 UrlTemplate.Resolve(WebRoutes.Api.Releases.DeploymentTemplate,
                                                     new { id = release.Id }))
                            .Add("Artifacts",
                                 UrlTemplate.Resolve(WebRoutes.Api.Artifacts.Index,
                                                     new { uniqueId = release.Id }))
                            .Add("ProjectVariableSnapshot",
                                 UrlTemplate.Resolve(WebRoutes.Api.Variables.Get,
                                                     new { id = release.ProjectVariableSetSnapshotId }))
                            .Add("ProjectDeploymentProcessSnapshot",
                                 UrlTemplate.Resolve(WebRoutes.Api.DeploymentProcesses.Get,
                                                     new { id = release.ProjectDeploymentProcessSnapshotId }))
                            .Add(
                                "Web",
                                UrlTemplate.Resolve(
                                    WebRoutes.Web.Releases.Show,
                                    new { id = release.Id }))
                            .Add(
                                "SnapshotVariables",
                                UrlTemplate.Resolve(
                                    WebRoutes.Api.Releases.SnapshotVariables,
                                    new { id = release.Id }))
                            .Add(
                                "Defects",
                                UrlTemplate.Resolve(
                                    WebRoutes.Api.Defect.Index,
                                    new { id = release.Id }))
                            .Add(
                                "ReportDefect",
                                UrlTemplate.Resolve(
                                    WebRoutes.Api.Defect.Report,
                                    new { id = release.Id }))
                            .Add(
                                "ResolveDefect",
                                UrlTemplate.Resolve(
                                    WebRoutes.Api.Defect.Resolve,
                                    new { id = release.Id }));
                });

            // Registered without exclusions or an enrich callback.
            Map<DefectResource, Defect>();

            // Copies each lifecycle phase into a PhaseResource and adds self, Preview and Projects
            // links.
            Map<LifecycleResource, Lifecycle>()
                .EnrichResource((lifecycle, resource) =>
                {
                    // Builds one PhaseResource per phase in source order and appends each to the
                    // target list.
                    Action<IList<Phase>, IList<PhaseResource>> copyPhases = (phases, phaseResources) =>
                    {
                        foreach (var phase in phases)
                        {
                            var phaseResource = new PhaseResource
                            {
                                Id = phase.Id,
                                Name = phase.Name,
                                ReleaseRetentionPolicy = phase.ReleaseRetentionPolicy,
                                TentacleRetentionPolicy = phase.TentacleRetentionPolicy,
                                AutomaticDeploymentTargets = phase.AutomaticDeploymentTargets.Clone(),
                                OptionalDeploymentTargets = phase.OptionalDeploymentTargets.Clone(),
                                MinimumEnvironmentsBeforePromotion = phase.MinimumEnvironmentsBeforePromotion
                            };
                            phaseResources.Add(phaseResource);
                        }
                    };
                    // Appends to resource.Phases rather than replacing it, so anything already in
                    // that list stays ahead of the copied phases.
                    copyPhases(lifecycle.Phases, resource.Phases);
                
                    // The self link resolves the lifecycle route template with the lifecycle id.
                    resource.Links =
                        LinkCollection.Self(
                            UrlTemplate.Resolve(WebRoutes.Api.Lifecycles.Template,
                                                new { id = lifecycle.Id }))
                            .Add("Preview",
                                 UrlTemplate.Resolve(WebRoutes.Api.Lifecycles.Preview,
                                                     new { id = lifecycle.Id }))
                            .Add("Projects",
                                 UrlTemplate.Resolve(WebRoutes.Api.Lifecycles.Projects,
                                                     new { id = lifecycle.Id }));
                });

            // SMTP settings have no id, so the self-link template is resolved with an empty
            // parameter object.
            Map<SmtpConfigurationResource, SmtpConfiguration>().EnrichResource((smtp, resource) =>
            {
                resource.Links =
                    LinkCollection.Self(
                        UrlTemplate.Resolve(WebRoutes.Api.SmtpConfiguration.Template, new {}));
            });

            // The maintenance configuration self link is resolved the same way, with no
            // parameters.
            Map<MaintenanceConfigurationResource, MaintenanceConfiguration>().EnrichResource((maintenance, resource) =>
            {
                resource.Links =
                    LinkCollection.Self(
                        UrlTemplate.Resolve(WebRoutes.Api.MaintenanceConfiguration.Template, new { }));
            });

            // Converts the retention interval to whole days and adds a parameterless self link.
            Map<BuiltInRepositoryConfigurationResource, BuiltInRepositoryConfiguration>().EnrichResource((cfg, resource) =>
            {
                // A null interval stays null. Otherwise TotalDays is truncated toward zero: 36
                // hours gives 1.5, which becomes 1.
                resource.DeleteUnreleasedPackagesAfterDays = cfg.DeleteUnreleasedPackagesAfter == null ? (int?)null : (int)cfg.DeleteUnreleasedPackagesAfter.Value.TotalDays;

                resource.Links =
                    LinkCollection.Self(
                        UrlTemplate.Resolve(WebRoutes.Api.BuiltInRepositoryConfiguration.Template, new {}));
            });

            // The three schedule properties are excluded from the mapping and assigned directly in
            // the callback.
            Map<BackupConfigurationResource, BackupConfiguration>()
                .DoNotMap(b => b.StartingFrom)
                .DoNotMap(b => b.BackupEvery)
                .DoNotMap(b => b.BackupAutomatically)
                .EnrichResource((backup, resource) =>
            {
                // StartingFrom, BackupEvery and BackupAutomatically are copied here as they are.
                resource.StartingFrom = backup.StartingFrom;
                resource.BackupEvery = backup.BackupEvery;
                resource.BackupAutomatically = backup.BackupAutomatically;

                // The self link has no id parameters.
                resource.Links =
                    LinkCollection.Self(
                        UrlTemplate.Resolve(WebRoutes.Api.BackupConfiguration.Template, new { }));
            });

            // Arguments is marked with AllowReuseExisting. The callback assigns the resource a new
            // arguments dictionary anyway.
            Map<TaskResource, ServerTask>()
                .AllowReuseExisting(t => t.Arguments)
                .EnrichResource((task, resource) =>
                                {
                                    // Copies the arguments into a new dictionary that ignores
                                    // case. Keys that differ only by letter case would collide
                                    // under this comparer, and the dictionary constructor throws
                                    // on such duplicates.
                                    resource.Arguments = new Dictionary<string, object>(task.Arguments, StringComparer.InvariantCultureIgnoreCase);
                                    // Counts a task as picked up as soon as an actor id is
                                    // recorded.
                                    resource.HasBeenPickedUpByProcessor = task.ActorId != null;

                                    // A finished task shows its formatted completion time. An
                                    // unfinished task shows "Timed out" when its state is
                                    // TimedOut, otherwise the state name followed by "...", so a
                                    // state X reads "X...".
                                    resource.Completed = task.CompletedTime.HasValue
                                                             ? task.CompletedTime.NormalFormatDateAndTime()
                                                             : (task.State == TaskState.TimedOut ? "Timed out" : task.State + "...");
                                    // Falls back to QueueTime when the task has never been
                                    // updated, then converts to a UTC DateTime: 10:00 at +02:00
                                    // becomes 08:00 UTC.
                                    resource.LastUpdatedTime = (task.LastUpdatedTime ?? task.QueueTime).UtcDateTime;
                                    // The duration from GetDuration is stored as friendly text
                                    // rather than as a time value.
                                    resource.Duration = task.GetDuration().FriendlyDuration();

                                    // Details resolves the route and then appends "{?verbose}",
                                    // leaving an optional verbose query parameter for the client
                                    // to expand. Artifacts and Interruptions use the task id as
                                    // uniqueId.
                                    resource.Links =
                                        LinkCollection.Self(
                                            UrlTemplate.Resolve(WebRoutes.Api.Tasks.Get,
                                                                new { id = task.Id }))
                                            .Add(
                                                "Web",
                                                UrlTemplate.Resolve(
                                                    WebRoutes.Web.Tasks.Show,
                                                    new { id = task.Id }))
                                            .Add(
                                                "Raw",
                                                UrlTemplate.Resolve(
                                                    WebRoutes.Api.Tasks.Raw,
                                                    new { id = task.Id }))
                                            .Add(
                                                "Rerun",
                                                UrlTemplate.Resolve(
                                                    WebRoutes.Api.Tasks.Rerun,
                                                    new { id = task.Id }))
                                            .Add(
                                                "Cancel",
                                                UrlTemplate.Resolve(
                                                    WebRoutes.Api.Tasks.Cancel,
                                                    new { id = task.Id }))
                                            .Add(
                                                "QueuedBehind",
                                                UrlTemplate.Resolve(
                                                    WebRoutes.Api.Tasks.QueuedBehind,
                                                    new { id = task.Id }))
                                            .Add(
                                                "Details",
                                                UrlTemplate.Resolve(
                                                    WebRoutes.Api.Tasks.Details,
                                                    new { id = task.Id })+"{?verbose}")
                                            .Add("Artifacts", UrlTemplate.Resolve(WebRoutes.Api.Artifacts.Index, new { uniqueId = task.Id }))
                                            .Add("Interruptions", UrlTemplate.Resolve(WebRoutes.Api.Interruptions.Index, new { uniqueId = task.Id }));
                                });

            // Marks whether the user is the caller and adds the self, Permissions, ApiKeys and
            // optional Avatar links.
            Map<UserResource, User>().EnrichResource((user, resource) =>
                                                     {
                                                         // IsRequestor is set only when a principal is
                                                         // established for the request. Otherwise it keeps
                                                         // whatever value it already had.
                                                         if (OctopusPrincipal.IsEstablished)
                                                         {
                                                             resource.IsRequestor = user.Id == OctopusPrincipal.Current.Id;
                                                         }

                                                         // ApiKeys replaces only "{userId}" in the API key
                                                         // route. The "{id}" placeholder used for single keys
                                                         // stays in the string for the client.
                                                         resource.Links = LinkCollection.Self(
                                                                 UrlTemplate.Resolve(WebRoutes.Api.Users.Get,
                                                                                     new
                                                                                     {
                                                                                         id = user.Id
                                                                                     }))
                                                             .Add("Permissions",
                                                                  UrlTemplate.Resolve(
                                                                      WebRoutes.Api.Users.Permissions,
                                                                      new { id = user.Id }))
                                                             .Add("ApiKeys",
                                                                  WebRoutes.Api.ApiKeys.Template.Replace(
                                                                      "{userId}",
                                                                      user.Id));

                                                         // The Avatar link is added only when an email
                                                         // address is present. Its URL comes from the
                                                         // Gravatar route for that address and is resolved
                                                         // with no parameters.
                                                         if (!String.IsNullOrWhiteSpace(user.EmailAddress))
                                                             resource.Links.Add("Avatar",
                                                                 UrlTemplate.Resolve(WebRoutes.External.Users.Gravatar(user.EmailAddress), new { }));

                                                         // A blank or whitespace-only display name falls back
                                                         // to the username.
                                                         if (string.IsNullOrWhiteSpace(resource.DisplayName))
                                                             resource.DisplayName = resource.Username;
                                                     });

            // Copies the process tree step by step, each step with its nested actions, then adds
            // links.
            Map<DeploymentProcessResource, DeploymentProcess>()
                .EnrichResource((deploymentProcess, resource) =>
                                {
                                    // Builds one DeploymentActionResource per action. Properties
                                    // are split into plain and sensitive entries in the same way
                                    // as for action templates.
                                    Action<IList<DeploymentAction>, IList<DeploymentActionResource>> copyActions = (actions, actionResources) =>
                                        {
                                            foreach (var action in actions)
                                            {
                                                var actionResource = new DeploymentActionResource();
                                                actionResource.Id = action.Id;
                                                actionResource.ActionType = action.ActionType;
                                                actionResource.Name = action.Name;
                                                // The resource's environment list is replaced with
                                                // the action's environments rather than appended to.
                                                actionResource.Environments.ReplaceAll(action.Environments);
                                                actionResource.Properties.AddRange(ReadProperties(action.Properties));
                                                actionResource.SensitiveProperties.AddRange(ReadSensitiveProperties(action.Properties));
                                                actionResources.Add(actionResource);
                                            }
                                        };

                                    // Declared after copyActions because this lambda calls it, and
                                    // C# rejects capturing a local that is not yet assigned.
                                    Action<IList<DeploymentStep>, IList<DeploymentStepResource>> copySteps = (steps, stepResources) =>
                                        {
                                            foreach (var step in steps)
                                            {
                                                var stepResource = new DeploymentStepResource();
                                                stepResource.Id = step.Id;
                                                stepResource.Name = step.Name;
                                                stepResource.Condition = step.Condition;
                                                stepResource.StartTrigger = step.StartTrigger;
                                                stepResource.RequiresPackagesToBeAcquired = step.RequiresPackagesToBeAcquired;
                                                stepResource.Properties.AddRange(ReadProperties(step.Properties));
                                                stepResource.SensitiveProperties.AddRange(ReadSensitiveProperties(step.Properties));
                                                // Copies the step's actions into its own resource,
                                                // so the nesting of actions under steps is kept.
                                                copyActions(step.Actions, stepResource.Actions);
                                                stepResources.Add(stepResource);
                                            }
                                        };
                                    // Appends the steps to resource.Steps in source order. Items
                                    // already in that list are kept.
                                    copySteps(deploymentProcess.Steps, resource.Steps);
                                    // Adds the self, Project and Template links, resolved from the
                                    // process id and its project id.
                                    resource.Links =
                                        LinkCollection.Self(
                                            UrlTemplate.Resolve(WebRoutes.Api.DeploymentProcesses.Get,
                                                                new { id = deploymentProcess.Id }))
                                            .Add("Project",
                                                    UrlTemplate.Resolve(WebRoutes.Api.Projects.Get,
                                                                        new { id = deploymentProcess.ProjectId }))
                                            .Add("Template",
                                                    UrlTemplate.Resolve(WebRoutes.Api.DeploymentProcesses.GetTemplate,
                                                                        new { id = deploymentProcess.Id }));

                                });

            // Variables is excluded from the mapping and rebuilt by hand, so encrypted values can
            // be kept out of the resource.
            Map<VariableSetResource, VariableSet>().DoNotMap(s => s.Variables).EnrichResource((variableSet, resource) =>
                                                                                          {
                                                                                              // ScopeValues is set only when definitions exist.
                                                                                              // With null definitions it keeps its existing value.
                                                                                              if (variableSet.ScopeValueDefinitions != null)
                                                                                              {
                                                                                                  // Each scope category gets only the definitions
                                                                                                  // whose field matches it, as id and name pairs.
                                                                                                  resource.ScopeValues =
                                                                                                      new VariableScopeValues
                                                                                                      {
                                                                                                          Actions = GetReferences(ScopeField.Action, variableSet.ScopeValueDefinitions),
                                                                                                          Environments =
                                                                                                              GetReferences(ScopeField.Environment, variableSet.ScopeValueDefinitions),
                                                                                                          Machines = GetReferences(ScopeField.Machine, variableSet.ScopeValueDefinitions),
                                                                                                          Roles = GetReferences(ScopeField.Role, variableSet.ScopeValueDefinitions)
                                                                                                      };
                                                                                              }

                                                                                              // Each variable becomes a read-only resource. An
                                                                                              // encrypted variable is flagged sensitive and its
                                                                                              // Value is null, so no cleartext leaves for it.
                                                                                              foreach (var variable in variableSet.Variables)
                                                                                              {
                                                                                                  var variableResource = new VariableResource();
                                                                                                  variableResource.Id = variable.Id;
                                                                                                  variableResource.IsEditable = false;
                                                                                                  variableResource.Name = variable.Name;
                                                                                                  variableResource.IsSensitive = variable.IsEncrypted;
                                                                                                  variableResource.Value = variable.IsEncrypted ? null : variable.CleartextValue;
                                                                                                  variableResource.Scope = variable.Scope;
                                                                                                  variableResource.Prompt = variable.Prompt;
                                                                                                  resource.Variables.Add(variableResource);
                                                                                              }
                                                                                              // The self link resolves the variables route with
                                                                                              // the set id.
                                                                                              resource.Links =
                                                                                                 LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Variables.Get,
                                                                                                                                         new { id = variableSet.Id }));
                                                                                          });

            // Must run after every Map call so that all registered pairs are checked. A failure
            // here aborts type initialisation.
            ValidateMappings();
        }

        /// <summary>
        /// Keeps the definitions whose field matches, in their original order. Returns an empty
        /// list when none match.
        /// </summary>
        private static List<ReferenceDataItem> GetReferences(ScopeField field, IEnumerable<ScopeValueDefinition> scopeValueDefinitions)
        {
            return scopeValueDefinitions.Where(v => v.Field == field).Select(v => new ReferenceDataItem(v.Id, v.Name)).ToList();
        }

        /// <summary>
        /// Lazily yields the unencrypted entries with their cleartext values. The filtering runs
        /// when the caller's AddRange enumerates the result.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> ReadProperties(PropertiesDictionary properties)
        {
            return properties.Where(p => !p.Value.IsEncrypted).Select(p => new KeyValuePair<string, string>(p.Key, p.Value.CleartextValue));
        }

        /// <summary>
        /// Yields every encrypted key with a null value, so callers learn the key names but not the
        /// secrets.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> ReadSensitiveProperties(PropertiesDictionary properties)
        {
            return properties.Where(p => p.Value.IsEncrypted).Select(p => new KeyValuePair<string, string>(p.Key, null));
        } 

        /// <summary>
        /// Collects problems from every mapping before throwing, so one exception lists them all,
        /// each on its own line.
        /// </summary>
        private static void ValidateMappings()
        {
            var badMappings = Mappings.SelectMany(m => m.Value).SelectMany(v => v.Item2.ValidateMappings())
                                      .ToList();

            if (badMappings.Count > 0)
                throw new Exception("Invalid mapping configuration: " + Environment.NewLine + String.Join(Environment.NewLine, badMappings));
        }

        /// <summary>
        /// Converts a model into a new resource. A null model is reported as
        /// ResourceNotFoundException rather than a null-argument error.
        /// </summary>
        public TResource ConvertTo<TResource>(object model, ResourceMapperMode mode = ResourceMapperMode.Detailed)
            where TResource : new()
        {
            if (model == null)
            {
                throw new ResourceNotFoundException();
            }

            // Reference types get a fresh instance through the new() constraint. For value types
            // the default value is used.
            var result = default(TResource) == null ? new TResource() : default(TResource);
            // Looks up by the model's runtime type, so a model derived from a registered model
            // type still finds that type's mapping.
            var mapping = GetMapping(typeof(TResource), model.GetType());
            // Only Detailed mode passes true. Every other mode value passes false.
            mapping.ModelToResource(model, result, this, mode == ResourceMapperMode.Detailed);
            return result;
        }

        /// <summary>
        /// Copies a resource onto a model that already exists, using the mapping found for the
        /// resource type and the model's runtime type.
        /// </summary>
        public void ApplyToExisting<TResource>(TResource resource, object model)
        {
            if (model == null)
            {
                throw new ResourceNotFoundException();
            }

            Guard.ArgumentNotNull(model, "model");
            var mapping = GetMapping(typeof(TResource), model.GetType());
            // Hands the resource, the model and this mapper as context to the mapping's
            // existing-model path.
            mapping.ResourceToExistingModel(resource, model, this);
        }

        /// <summary>
        /// Does the same lookup as ApplyToExisting, but for a newly created model. A null model is
        /// also reported as ResourceNotFoundException.
        /// </summary>
        public void ApplyToNew<TResource>(TResource resource, object model)
        {
            if (model == null)
            {
                throw new ResourceNotFoundException();
            }

            Guard.ArgumentNotNull(model, "model");
            var mapping = GetMapping(typeof(TResource), model.GetType());
            // Uses the mapping's new-model path, again with this mapper as context.
            mapping.ResourceToNewModel(resource, model, this);
        }

        /// <summary>
        /// Looks up in two stages, and each stage has its own error message. For example, with
        /// DeploymentResource registered against Deployment, a subclass of Deployment matches
        /// through IsAssignableFrom, while a Release model fails with the second message.
        /// </summary>
        private static ResourceMapping GetMapping(Type resourceType, Type modelType)
        {
            List<Tuple<Type, ResourceMapping>> modelMappings;
            if (!Mappings.TryGetValue(resourceType, out modelMappings))
                throw new ArgumentException("No mapping is defined for the resource type: " + resourceType.FullName);

            // The first compatible entry in registration order wins, even if a later entry matches
            // the model type more closely.
            var resourceMapping = modelMappings.FirstOrDefault(t => t.Item1.IsAssignableFrom(modelType));
            if (resourceMapping == null)
                throw new ArgumentException("No mapping is defined for " + resourceType.Name + " -> " + modelType.FullName);

            return resourceMapping.Item2;
        }

        /// <summary>
        /// Creates a typed mapping whose context type is IResourceMappingContext, and creates the
        /// list for a resource type on its first use. Registering the same pair twice adds a second
        /// entry, but GetMapping would only ever return the first.
        /// </summary>
        private static ResourceMapping<TResource, TModel, IResourceMappingContext> Map<TResource, TModel>()
        {
            var mapping = ResourceMapping.Create<TResource, TModel, IResourceMappingContext>();

            if (!Mappings.ContainsKey(typeof(TResource)))
                Mappings.Add(typeof(TResource), new List<Tuple<Type, ResourceMapping>>());

            // The mapping is stored under its base type so that pairs with different generic
            // arguments can share one list. The typed instance is returned so the caller can keep
            // configuring it.
            Mappings[typeof(TResource)].Add(Tuple.Create(typeof(TModel), (ResourceMapping)mapping));
            return mapping;
        }
    }
}
