/*
 * Tests loading SAT lists into the static indexes of UpdateCSDList and FoliosCFDList, certificate
 * lookup from a local zip, and automatic FTP download. State in those static classes outlives each
 * test. So the tests poll UpdateInProcess and the indexed file size to know that their own list,
 * not an earlier one, has been indexed. The static constructor fixes the working directory so
 * relative paths such as Data/pac.cer resolve. The download test runs a Python FTP stub as a child
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CFDStamp.Entities;
using CFDStamp.Implement;
using CFDStamp.Implement.Certificate;
using SaciReferences.DigitalStorageServices;
using Xunit;

namespace CFDStamp.Tests
{
    public class SatListsTests
    {
        /// <summary>
        /// The third line is not a record; the test still expects status "Correcto" with both valid
        /// records indexed. Status letters A and R map to Activo and Revocado.
        /// </summary>
        private const string CsdList =
            "30001000000300023708|2017-01-01 00:00:00|2021-01-01 00:00:00|AAA010101AAA|A\n" +
            "30001000000300023709|2016-05-02 00:00:00|2020-01-01 00:00:00|BBB010101BBB|R\n" +
            "no es un registro\n";

        static SatListsTests()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms intervals, about ten seconds. It then evaluates once
        /// more, so the return value reflects the final state even when the loop ran out.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void WrittenCsdListIsIndexedWithItsStatus()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string file = Path.Combine(folder, "CSD.txt");
            // The watcher is started before the file exists, so writing the file is what the test
            // expects to trigger UpdateCSDList.Update.
            new WatcherFileUpdate(file, () => UpdateCSDList.Update(file)).start();

            File.WriteAllText(file, CsdList);

            // The content is ASCII, so CsdList.Length equals the byte size. A matching SizeFile
            // ties the index to this list and not to one left by another test.
            Assert.True(WaitFor(() => !UpdateCSDList.UpdateInProcess && UpdateCSDList.getStatusMetadataInfo().SizeFile == CsdList.Length));
            InformationList status = UpdateCSDList.getStatusMetadataInfo();
            Assert.Equal("Correcto", status.StatusIndex);
            // 2016-05-02 is the start date of the last valid record, which is also the earlier of
            // the two start dates.
            Assert.Equal(new DateTime(2016, 5, 2), status.DateLasRecord);
            Assert.Equal(CertificateInfoActualCSDStatus.Activo, SearchOutsideCertificate.GetCSDStatus("30001000000300023708"));
            Assert.Equal(CertificateInfoActualCSDStatus.Revocado, SearchOutsideCertificate.GetCSDStatus("30001000000300023709"));
            // An unlisted serial throws ExceptionDSL with code 12204 instead of returning a
            // status.
            Assert.Equal("12204", Assert.Throws<DSLCommon.ExceptionDSL>(() => SearchOutsideCertificate.GetCSDStatus("30001000000300099999")).Code);
        }

        [Fact]
        public void FoliosListLooksUpRfcSerieAndFolioRanges()
        {
            string file = Path.GetTempFileName();
            // Fields are RFC, approval number, year, serie, first folio and last folio, judging by
            // the properties asserted below.
            File.WriteAllText(file, "AAA010101AAA|12345|2011|A|1|500\nAAA010101AAA|12346|2012|A|501|900\nAAA010101AAA|12347|2012|AB|1|50\nCCC010101CCC|22222|2012|A|1|10\n");

            FoliosCFDList.Update(file);

            Assert.Equal("Correcto", FoliosCFDList.getStatusMetadataInfo().StatusIndex);
            // Serie matching is exact, so the "AB" record (12347) is excluded, and the CCC record
            // is excluded by RFC.
            RecordFolioCFD[] series = FoliosCFDList.GetFoliosCFDList_By_RFC_Serie("AAA010101AAA", "A");
            Assert.Equal(new[] { 12345, 12346 }, series.Select(r => r.NoAprobacion));
            // Folio 600 lies in 501..900 of approval 12346 for 2012. Folio 901 is past FolioFinal,
            // so the next lookup returns null.
            RecordFolioCFD inRange = FoliosCFDList.GetFoliosCFDList_By_RFC_Serie_InRankFolio("AAA010101AAA", "A", 600, 12346, 2012);
            Assert.Equal(501, inRange.FolioInicial);
            Assert.Equal(900, inRange.FolioFinal);
            Assert.Null(FoliosCFDList.GetFoliosCFDList_By_RFC_Serie_InRankFolio("AAA010101AAA", "A", 901, 12346, 2012));
            // An unknown RFC yields null rather than an empty array.
            Assert.Null(FoliosCFDList.GetFoliosCFDList_By_RFC_Serie("DDD010101DDD", "A"));
        }

        /// <summary>
        /// Writes a zip with a single entry; a null password leaves the entry unencrypted.
        /// </summary>
        private static void Zip(string zipPath, string entryName, byte[] content, string password)
        {
            using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(zipPath)) { Password = password })
            {
                zip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry(entryName));
                zip.Write(content, 0, content.Length);
            }
        }

        [Fact]
        public void PacCertificateIsTakenFromTheLocalZip()
        {
            byte[] pac = File.ReadAllBytes("Data/pac.cer");
            // The folder comes from the pathCerSAT setting. SearchCertificate is expected to find
            // the certificate as an entry named after its serial inside CertsSATPAC.zip there.
            string folder = Directory.CreateDirectory(new SaciReferences.ConfigurationServices.ConfigurationClient().GetValue("DigitalStorage", "AppSettings", "pathCerSAT")).FullName;
            Zip(Path.Combine(folder, "CertsSATPAC.zip"), "20001000000300022815.cer", pac, null);

            Assert.Equal("20001000000300022815", SearchOutsideCertificate.SearchCertificate("20001000000300022815").CertificateInf.SerialNumber);

            string encrypted = Path.Combine(folder, "cifrado.zip");
            Zip(encrypted, "pac.cer", pac, "clave");
            // The password-protected archive must yield the original bytes when extracted with the
            // same password.
            UtilsExtensions.ZipExtensions.ExtractFileFromZip(encrypted, folder, "", "pac.cer", "clave", true);
            Assert.Equal(pac, File.ReadAllBytes(Path.Combine(folder, "pac.cer")));
        }

        /// <summary>
        /// Starts the stub on the port of the configured FTPListSAT URL, so the download client
        /// connects to it, with user and password "sat". Reading one stdout line blocks until the
        /// stub prints its first line, before any download is attempted.
        /// </summary>
        private static Process StartFtp(string folder)
        {
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/sat_ftp.py"));
            Process ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + script + "\" \"" + folder + "\" " + new Uri(new SaciReferences.ConfigurationServices.ConfigurationClient().GetValue("Fiscal", "AppSettings", "FTPListSAT")).Port + " sat sat") { UseShellExecute = false, RedirectStandardOutput = true });
            ftp.StandardOutput.ReadLine();
            return ftp;
        }

        [Fact]
        public void AutoDownloadFetchesALargerListAndTheWatcherIndexesIt()
        {
            string remote = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string upload = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, "CSD.txt");
            StringBuilder list = new StringBuilder();
            // D4 pads the index, so serials run from 30001000000300020000 to 30001000000300020199.
            // The last one is checked after indexing.
            for (int i = 0; i < 200; i++)
                list.AppendFormat("3000100000030002{0:D4}|2018-01-01 00:00:00|2022-01-01 00:00:00|AAA010101AAA|A\n", i);
            File.WriteAllText(Path.Combine(remote, "CSD.txt"), list.ToString());
            Process ftp = StartFtp(remote);
            try
            {
                // Enables auto download and points the upload path at a fresh temp file for this
                // block only.
                using (new TestSettings("AutoDownloadCSDLists", "true", "FullPathCSDUpload", upload))
                {
                    new WatcherFileUpdate(upload, () => UpdateCSDList.Update(upload)).start();
                    AutoDownloadFile download = new AutoDownloadFile(new AutoDownloadCSDList(), AutoDownloadFile.EvaluateDownloadBy.Size_Greater_Than);
                    // stop() is called before the test drives DownloadAndSafe itself.
                    download.stop();
                    download.DownloadAndSafe(true);

                    // The written upload must match the remote list exactly, and its last serial
                    // must be indexed as Activo.
                    Assert.True(WaitFor(() => !UpdateCSDList.UpdateInProcess && UpdateCSDList.getStatusMetadataInfo().SizeFile == list.Length));
                    Assert.Equal(list.ToString(), File.ReadAllText(upload));
                    Assert.Equal(CertificateInfoActualCSDStatus.Activo, SearchOutsideCertificate.GetCSDStatus("30001000000300020199"));

                    // The indexed list is as large as the remote one: nothing is downloaded again.
                    File.Delete(upload);
                    download.DownloadAndSafe(true);
                    Assert.False(File.Exists(upload));
                }
                // With a wrong FTP password the stub refuses the login. The folios status is
                // expected to carry the FTP reply code 530.
                using (new TestSettings("FtpSATPassword", "wrong"))
                {
                    new AutoDownloadFile(new AutoDownloadFoliosCFDList(), AutoDownloadFile.EvaluateDownloadBy.ALWAYS).DownloadAndSafe();
                    Assert.Contains("530", FoliosCFDList.StatusIndex);
                }
            }
            finally
            {
                // Killing in finally keeps the stub process from outliving a failed assertion.
                ftp.Kill();
            }
        }
    }
}
