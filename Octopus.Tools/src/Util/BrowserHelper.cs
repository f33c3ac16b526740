/*
 * Opens a web address with the shell's default handler, falling back to Internet Explorer.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;

namespace Octopus.Tools.Util
{
    static class BrowserHelper
    {
        public static void Open(Uri uri)
        {
            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri));
            }
            catch (Win32Exception)
            {
                // Reached when the default launch fails, for example when no program is registered
                // for the address.
                Process.Start(new ProcessStartInfo("IExplore.exe", uri.AbsoluteUri));
            }
        }
    }
}
