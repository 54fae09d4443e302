/*
 * Tests RFC checking, XML schema validation and file download through RFCVerificationServices. The
 * first test writes a one-record CSD list to a temp file and loads it with UpdateCSDList.Update.
 * RFCs are then checked by structure alone and against that list. The PacServer class fixture
 * supplies the server URL used by the download test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CFDStamp.Implement;
using Xunit;

namespace CFDStamp.Tests
{
    public class RFCVerificationTests : IClassFixture<PacServer>
    {
        [Fact]
        public void RfcsAreCheckedByStructureAndByTheCsdList()
        {
            string list = Path.GetTempFileName();
            // The record is pipe-separated: certificate number, two timestamps, RFC and a status
            // letter. GOMR800101AB1 is the RFC the list-mode check must find.
            File.WriteAllText(list, "30001000000300023708|2017-01-01 00:00:00|2021-01-01 00:00:00|GOMR800101AB1|A\n");
            // The list has to be loaded before the kCSDList check, or that lookup has nothing to
            // match against.
            UpdateCSDList.Update(list);
            RFCVerificationServices service = new RFCVerificationServices();

            // Expected by the asserts below: lowercase input is accepted and returned upper-cased.
            // Twelve characters give Moral, thirteen give Fisica, and XAXX010101000 gives
            // Generico. AB0101011234 fails with no type. ABC011301XY9 (month 13) fails as Moral,
            // with a description mentioning "fecha".
            List<RFCVerificationResult> structure = service.VerificateRFC(new[] { "abc010203xy9", "GOMR800101AB1", "XAXX010101000", "AB0101011234", "ABC011301XY9" }, RFCVerification.kStructure);
            // ABC010203XY9 is well formed but absent from the loaded list, so only the first
            // result is valid.
            List<RFCVerificationResult> listed = service.VerificateRFC(new[] { "GOMR800101AB1", "ABC010203XY9" }, RFCVerification.kCSDList);

            Assert.Equal(new[] { true, true, true, false, false }, structure.Select(r => r.IsValid));
            Assert.Equal(new[] { "Moral", "Fisica", "Generico", null, "Moral" }, structure.Select(r => r.Type));
            Assert.Equal("ABC010203XY9", structure[0].RFC);
            Assert.Contains("fecha", structure[4].Description);
            Assert.Equal(new[] { true, false }, listed.Select(r => r.IsValid));
        }

        [Fact]
        public void XmlIsValidatedAgainstTheGivenSchema()
        {
            string xsd = "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"Pago\"><xs:complexType><xs:attribute name=\"Monto\" type=\"xs:decimal\" use=\"required\"/></xs:complexType></xs:element></xs:schema>";
            RFCVerificationServices service = new RFCVerificationServices();

            // An empty result means no schema errors. "diez" is not an xs:decimal, so exactly one
            // message is expected, and it names the attribute.
            Assert.Empty(service.ValidateXmlSchema("<Pago Monto=\"10.50\"/>", xsd));
            Assert.Contains("Monto", service.ValidateXmlSchema("<Pago Monto=\"diez\"/>", xsd).Single());
        }

        [Fact]
        public void FileComesFromTheDownloadArea()
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Descargas", "avisos.txt"), "Aviso de mantenimiento");
            RFCVerificationServices service = new RFCVerificationServices();

            // Repeated calls must each return the same content. A missing file yields an empty
            // string rather than an exception.
            for (int i = 0; i < 3; i++)
                Assert.Equal("Aviso de mantenimiento", service.getFileContentByHttps("avisos.txt", PacServer.Url + "/Descargas"));
            Assert.Equal("", service.getFileContentByHttps("no-existe.txt", PacServer.Url + "/Descargas"));
        }
    }
}
