using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Octopus.Shared.Util;
using Octopus.Tools.Infrastructure;
using Octopus.Tools.Shared.Shell;

namespace Octopus.Tools.Shared.Dialogs
{
    /// <summary>
    /// Runs commands at once, showing what they write, until the user closes it.
    /// </summary>
    public static class RunProcessDialog
    {
        public static bool? ShowDialog(Window owner, IEnumerable<CommandLineInvocation> commands, string title)
        {
            var list = commands.ToList();
            return WizardWindow.ShowDialog(owner, title, log => new CommandLineRunner().Execute(list, log));
        }
    }
}
