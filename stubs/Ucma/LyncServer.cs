// Stand-in for the Lync / Skype for Business front-end that UCMA signs in to: its directory is
// directory.xml beside this assembly, read afresh on each use so that an edit shows.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Rtc.Collaboration
{
    internal static class LyncServer
    {
        internal static XElement Load()
        {
            var folder = Path.GetDirectoryName(typeof(LyncServer).Assembly.Location);
            return XDocument.Load(Path.Combine(folder, "directory.xml")).Root;
        }

        internal static XElement FindUser(XElement server, string sipUri)
        {
            return server.Elements("user").FirstOrDefault(u => string.Equals((string)u.Attribute("sip"), sipUri, StringComparison.OrdinalIgnoreCase));
        }
    }
}
