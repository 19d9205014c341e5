// Mono stand-in for the two System.Windows.Forms.Clipboard calls SupportForm makes, compiled only
// outside Windows: Mono hands a file copied in another program over as text (file:// lines of
// text/uri-list), so ContainsFileDropList can say true while GetFileDropList returns null.
using System;
using System.Collections.Specialized;
using System.Linq;

namespace Garlavex
{
    static class Clipboard
    {
        internal static bool ContainsFileDropList()
        {
            return GetFileDropList().Count > 0;
        }

        internal static StringCollection GetFileDropList()
        {
            StringCollection files = new StringCollection();
            if (System.Windows.Forms.Clipboard.ContainsFileDropList())
            {
                StringCollection dropped = System.Windows.Forms.Clipboard.GetFileDropList();
                if (dropped != null && dropped.Count > 0) return dropped;
            }
            string text = System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : "";
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.StartsWith("file://", StringComparison.Ordinal)))
                files.Add(new Uri(line.Trim()).LocalPath);
            return files;
        }
    }
}
