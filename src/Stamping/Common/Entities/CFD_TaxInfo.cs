/*
 * Carries a name string and a decimal amount as a serializable pair. It has no reader loading, so
 * callers set both properties directly.
 */
using System;

namespace Stamping.Common.Entities
{
    /// <summary>
    /// Summary description for CFD_TaxInfo
    /// </summary>
    [Serializable]
    public class CFD_TaxInfo
    {
        private String fullName;

        private decimal amount;

        public String FullName { get { return fullName; } set { fullName = value; } }
        public decimal Amount { get { return amount; } set { amount = value; } }

        public CFD_TaxInfo()
        {
        }
    }
}
