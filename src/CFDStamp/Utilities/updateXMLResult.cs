/*
 * Carries the outcome of an XML update as an error flag and a description.
 */
using System;

namespace CFDStamp.Utilities
{
    public class updateXMLResult
    {
        /// <summary>
        /// Starts true, so a result that is never updated reads as a failure.
        /// </summary>
        private Boolean error = true;
        private String errorDescripcion = "";

        public bool Error
        {
            get
            {
                return error;
            }
            set
            {
                error = value;
            }
        }
        public string ErrorDescripcion
        {
            get
            {
                return errorDescripcion;
            }
            set
            {
                errorDescripcion = value;
            }
        }
    }

}
