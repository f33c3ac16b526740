/*
 * Copies text to the clipboard, retrying briefly because another program may be holding it open.
 */
using System.Threading;
using System.Windows;

namespace Octopus.Tools.Util
{
    static class ClipboardHelper
    {
        const int MaxClipboardAttempts = 9;

        public static void SetText(string text)
        {
            for (int i = 0; i < MaxClipboardAttempts; i++)
            {
                try
                {
                    Clipboard.SetText(text);
                    return;
                }
                catch
                {
                    Thread.Sleep(10);
                }
            }

            // This tenth and final try sits outside the catch, so a lasting failure reaches the
            // caller after about 90 ms of waiting.
            Clipboard.SetText(text);
        }
    }
}
