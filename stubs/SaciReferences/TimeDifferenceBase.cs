// Stand-in for SaciReferences.TimeDifferenceBase, the reference to the configuration server's time service:
// it keeps the application type or the URL key that selects the service.
using System;

namespace SaciReferences
{
    public class TimeDifferenceBase
    {
        public TimeDifferenceBase(Enum appType)
        {
            AppType = appType;
        }

        public TimeDifferenceBase(string aUrlKey)
        {
            UrlKey = aUrlKey;
        }

        public Enum AppType { get; private set; }
        public string UrlKey { get; private set; }
    }
}
