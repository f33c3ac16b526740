/*
 * Models a lifecycle as an ordered list of phases, each holding automatic and optional target
 * environment ids, plus release and tentacle retention defaults. BuildPhaseView turns the stored
 * phases, or their absence, into a working list of phases for the given environments.
 * FilterEnvironments uses that view to decide which environments are allowed and in what order.
 * GetAllowedEnvironments reads only the stored phases. The view is built from clones, so callers
 * can change it without touching the stored phases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Model;
using Octopus.Platform.Util;
using Raven.Client.UniqueConstraints;

namespace Octopus.Platform.Documents.Model.Lifecycles
{
    public class Lifecycle : IDocument
    {
        public Lifecycle()
        {
            // A new lifecycle has no phases, which BuildPhaseView treats as one phase per run of
            // similarly named environments. Both retention policies default to keep forever.
            this.Phases = new List<Phase>();
            this.ReleaseRetentionPolicy = RetentionPeriod.KeepForever();
            this.TentacleRetentionPolicy = RetentionPeriod.KeepForever();
        }

        public string Id { get; protected set; }

        [UniqueConstraint(CaseInsensitive = true)]
        public string Name { get; set; }

        public string Description { get; set; }

        public List<Phase> Phases { get; protected set; }
        public RetentionPeriod ReleaseRetentionPolicy { get; set; }
        public RetentionPeriod TentacleRetentionPolicy { get; set; }

        public IList<Phase> BuildPhaseView(IList<DeploymentEnvironment> allEnvironments)
        {
            var phases = new List<Phase>();

            // With no stored phases, environments are walked in SortOrder, and neighbours whose
            // names match once digits are removed share one generated phase. Example: Test1,
            // Test2, Prod give phase Test with Test1 and Test2, then phase Prod.
            if (Phases.Count == 0)
            {
                Phase currentPhase = null;

                foreach (var environment in allEnvironments.OrderBy(e => e.SortOrder))
                {
                    var name = NormalizeEnvironmentName(environment.Name);
                    // If the stripped name already belongs to an earlier phase that is not the
                    // current one, the full name is used so that phase is not reopened. Example:
                    // Test1, Prod, Test2 give phases Test, Prod and Test2.
                    if (phases.Any(p => p != currentPhase && p.Name == name))
                    {
                        name = environment.Name;
                    }

                    // A change of name closes the current phase, so only adjacent environments are
                    // ever grouped together.
                    if (currentPhase != null && currentPhase.Name != name)
                    {
                        currentPhase = null;
                    }

                    if (currentPhase == null)
                    {
                        currentPhase = new Phase
                        {
                            Name = name,
                            Id = "autophase-" + name
                        };
                        phases.Add(currentPhase);
                    }

                    currentPhase.OptionalDeploymentTargets.Add(environment.Id);
                }
            }
            else
            {
                // Stored phases are cloned so that filling empty ones below leaves this lifecycle
                // unchanged. seenBefore collects every environment already named by any phase.
                var seenBefore = new ReferenceCollection();

                foreach (var phase in Phases)
                {
                    var clonedPhase = phase.Clone();
                    seenBefore.AddRange(clonedPhase.GetAllDeploymentTargets());
                    phases.Add(clonedPhase);
                }

                // Each phase with no targets receives, as optional targets, every environment not
                // named by any phase, in SortOrder. seenBefore is not updated in this loop, so
                // several empty phases each receive the same set.
                foreach (var phase in phases.Where(phase => phase.GetAllDeploymentTargets().Count == 0))
                {
                    phase.OptionalDeploymentTargets.AddRange(allEnvironments.OrderBy(e => e.SortOrder).Select(e => e.Id).Where(e => !seenBefore.Contains(e)));
                }
            }

            return phases;
        }

        static string NormalizeEnvironmentName(string environmentName)
        {
            // Removes every run of digits, so "Test 12" becomes "Test " with its space kept.
            return Regex.Replace(environmentName, @"\d+", "");
        }

        public IList<DeploymentEnvironment> FilterEnvironments(IList<DeploymentEnvironment> environments)
        {
            var allowed = new ReferenceCollection();
            var phases = BuildPhaseView(environments);

            foreach (var phase in phases)
            {
                allowed.AddRange(phase.GetAllDeploymentTargets());
            }

            // Keeps only environments that appear in some phase of the view. They are ordered
            // first by the index of the first phase containing them, then by SortOrder. Example:
            // phases [env-2] and [env-1, env-3] give env-2 first, then env-1 and env-3 by
            // SortOrder.
            return
                environments.Where(
                    e =>
                    allowed.Contains(e.Id))
                            .OrderBy(e => phases.FirstOrDefault(p => p.GetAllDeploymentTargets().Contains(e.Id)) == null ? int.MaxValue : phases.IndexOf(phases.First(p => p.GetAllDeploymentTargets().Contains(e.Id))))
                            .ThenBy(e => e.SortOrder)
                            .ToList();
        }

        /// <summary>
        /// Unlike FilterEnvironments, this reads the stored phases directly, so a lifecycle with no
        /// phases returns an empty collection.
        /// </summary>
        public ReferenceCollection GetAllowedEnvironments()
        {
            var allEnvironments = new ReferenceCollection();

            var phaseEnvironments = Phases.SelectMany(phase => phase.GetAllDeploymentTargets());

            foreach (var env in phaseEnvironments)
            {
                allEnvironments.Add(env);
            }

            return allEnvironments;
        }

        public static string GetIdFromProjectGroup(string projectGroupId)
        {
            // Example: "ProjectGroups-1" gives "lifecycle-ProjectGroups-1".
            return "lifecycle-" + projectGroupId;
        }
    }

    public class Phase
    {
        public Phase()
        {
            // Each new phase gets a fresh GUID id, which Clone then overwrites with the source
            // phase's id.
            Id = Guid.NewGuid().ToString();
            AutomaticDeploymentTargets =new ReferenceCollection();
            OptionalDeploymentTargets = new ReferenceCollection();
        }
        public string Id { get;  set; }
        public string Name { get;  set; }
        public ReferenceCollection AutomaticDeploymentTargets { get; private set; }
        public ReferenceCollection OptionalDeploymentTargets { get; private set; }
        public int MinimumEnvironmentsBeforePromotion { get; set; }

        public RetentionPeriod ReleaseRetentionPolicy { get; set; }
        public RetentionPeriod TentacleRetentionPolicy { get; set; }

        public ReferenceCollection GetAllDeploymentTargets()
        {
            // Returns a new collection, so adding to the result does not change this phase.
            return new ReferenceCollection(AutomaticDeploymentTargets.Concat(OptionalDeploymentTargets));
        }

        public Phase Clone()
        {
            // Both target collections are copied into new ones, so changing the clone's targets
            // leaves the source untouched.
            return new Phase
            {
                Id = Id,
                Name = Name,
                ReleaseRetentionPolicy = ReleaseRetentionPolicy,
                TentacleRetentionPolicy = TentacleRetentionPolicy,
                AutomaticDeploymentTargets = new ReferenceCollection(AutomaticDeploymentTargets),
                OptionalDeploymentTargets = new ReferenceCollection(OptionalDeploymentTargets),
                MinimumEnvironmentsBeforePromotion = MinimumEnvironmentsBeforePromotion
            };
        }
    }
}
