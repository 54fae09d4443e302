namespace CFDStamp
{
    using DalrirenEntities.Sessions;
    using System;
    using System.Web;

    public class TimeDifference : DalrirenReferences.TimeDifferenceBase
    {
        public TimeDifference(DalrirenEntities.Sessions.Type appType) : base(appType)
        {
        }

        public TimeDifference(string aUrlKey) : base(aUrlKey)
        {
        }
    }
}
