/*
 * Collects error text for the business-layer classes that derive from it, so they can check and
 * report failures.
 */
using System.Text;

namespace Stamping.BusinessLayer
{
    public class BLBaseClass
    {

        private StringBuilder errorStringBuilder = new StringBuilder();

        public string ErrorMessage
        {
            get { return errorStringBuilder.ToString(); }
        }

        public bool HasError
        {
            get
            {
                return (string.Empty != errorStringBuilder.ToString());
            }
        }
        /// <summary>
        /// Appends with no separator; appending an empty string leaves HasError false.
        /// </summary>
        public void AddError(string errorString)
        {
            errorStringBuilder.Append(errorString);
        }

    }
}
