using System;

namespace SaciEntities.Security
{
    /// <summary>
    /// Marca una operación con la funcionalidad licenciada a la que pertenece.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class FeatureAttribute : Attribute
    {
        public FeatureAttribute(string featureGuid)
        {
            FeatureGuid = featureGuid;
        }

        public string FeatureGuid { get; private set; }
    }
}
