/*
 * Immutable pair of a validation severity and message text, set only in the constructor;
 * ValidationShema collects these in messageResult.
 */
namespace CFDStamp.Implement.Validation
{
    public class ValidationMessageResult
    {
        private string messagefield;

        private TypeValidationResult typeValidationResultField;

        public ValidationMessageResult(TypeValidationResult typeValidationResult, string message)
        {
            messagefield = message;
            typeValidationResultField = typeValidationResult;
        }

        public string message
        {
            get
            {
                return this.messagefield;
            }
        }

        public TypeValidationResult typeValidationResult
        {
            get
            {
                return this.typeValidationResultField;
            }
        }
    }
}
