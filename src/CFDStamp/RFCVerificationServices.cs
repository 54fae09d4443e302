/*
 * Implements IRFCVerificationServices by forwarding each call to a newly created helper: RFC
 * checks to RFCVerification, schema checks to ValidateXMLAgainstXSD, and HTTPS file reads to
 * GetRepositoryInformation. Nothing is kept between calls, and all three methods carry the same
 * FeatureAttribute identifier.
 */
namespace CFDStamp
{
    using CFDStamp.DoctoDigital;
    using CFDStamp.Implement;
    using SaciEntities.Security;
    using System;
    using System.Collections.Generic;

    public class RFCVerificationServices : IRFCVerificationServices
    {
        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public List<RFCVerificationResult> VerificateRFC(String[] pRFCVerificate, int pVerificationType)
        {
            // Arguments and the result pass through unchanged.
            RFCVerification rfcVerification = new RFCVerification();
            return rfcVerification.VerificateRFC(pRFCVerificate, pVerificationType);
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public List<String> ValidateXmlSchema(String XmlToValidate, String XsdToValidate)
        {
            ValidateXMLAgainstXSD validaXSD = new ValidateXMLAgainstXSD();
            return validaXSD.validateXMLXSD(XmlToValidate, XsdToValidate);
        }

        [FeatureAttribute("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public String getFileContentByHttps(String name, string path)
        {
            GetRepositoryInformation repoInfo = new GetRepositoryInformation();
            return repoInfo.getFileContentByHttps(name, path);
        }
    }
}
