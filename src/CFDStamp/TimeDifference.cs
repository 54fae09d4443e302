/*
 * Adds no behavior: both constructors pass an application type or URL key unchanged to
 * SaciReferences.TimeDifferenceBase.
 */
namespace CFDStamp
{
    using SaciEntities.Sessions;
    using System;
    using System.Web;

    public class TimeDifference : SaciReferences.TimeDifferenceBase
    {
        public TimeDifference(SaciEntities.Sessions.Type appType) : base(appType)
        {
        }

        public TimeDifference(string aUrlKey) : base(aUrlKey)
        {
        }
    }
}
