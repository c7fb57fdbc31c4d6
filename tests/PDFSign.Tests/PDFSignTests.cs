/*
 * Tests PDFSign against the machine's certificate stores and real PDFs. The static constructor
 * installs the test certificates with certmgr once, before any test runs. Each test builds a fresh
 * two-page PDF in a temp file and calls one PDFSign method. It then checks the result through the
 * external pdfsig report and by reading the signature fields back with iTextSharp. Tests that pick
 * a certificate interactively feed the answer through Console.SetIn.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PDFSign.Tests
{
    public class PDFSignTests
    {
        private const string Serial = "5A1E0001";

        static PDFSignTests()
        {
            // Each entry follows "-add -c", so it gives an optional "-p" password, then the store
            // name, then the file. Run ignores exit codes, so a failed install only shows up in
            // later assertions.
            foreach (string store in new[] { "Trust certs/roa.cer", "Trust certs/citizen.cer", "My certs/citizen-signer.cer", "My certs/nosign.cer", "-p test My certs/signer.pfx" })
            {
                Run("certmgr", "-add -c " + store);
            }
        }

        private static string Run(string program, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Only standard output is redirected. Reading it to the end before WaitForExit keeps a
            // full pipe from blocking the child process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        private static string NewPdf()
        {
            // GetTempFileName already creates an empty file, which File.Create truncates and
            // overwrites. The temp files are never deleted.
            string path = Path.GetTempFileName();
            using (FileStream stream = File.Create(path))
            {
                // A default Document is A4, 595 by 842 points, which the position checks below
                // depend on.
                Document document = new Document();
                PdfWriter.GetInstance(document, stream);
                document.Open();
                document.Add(new Paragraph("Page one"));
                // A second page gives signatures that appear on all pages somewhere to add
                // annotations.
                document.NewPage();
                document.Add(new Paragraph("Page two"));
                document.Close();
            }
            return path;
        }

        // Checks with pdfsig that the file holds this many valid signatures by the test signer; returns its report.
        private static string AssertSigned(string path, int count)
        {
            string report = Run("pdfsig", path);
            Assert.Equal(count, Regex.Matches(report, "Signature is Valid").Count);
            Assert.Equal(count, Regex.Matches(report, "Common Name: Anna Petrosyan").Count);
            return report;
        }

        // The signature boxes as page, llx, lly, urx, ury, in signing order.
        private static float[][] Boxes(PdfReader reader)
        {
            return reader.AcroFields.GetSignatureNames().Select(name => reader.AcroFields.GetFieldPositions(name)).ToArray();
        }

        [Fact]
        public void ListsSigningCertificatesOfTheEkengCas()
        {
            // Only serials starting with "5A1E" count, so other certificates in the store don't
            // disturb the test. Both expected rows share one serial, and the subjects are compared
            // in order.
            CertificateRow[] rows = new PDFSign().GetCertificateRows().Where(row => row.SerialNumber.StartsWith("5A1E")).ToArray();
            Assert.Equal(new[] { "Anna Petrosyan", "Anna Petrosyan-1" }, rows.Select(row => row.Subject));
            Assert.All(rows, row => Assert.Equal(Serial, row.SerialNumber));
        }

        [Fact]
        public void SignsInvisiblyWithThePickedCertificate()
        {
            string file = NewPdf();
            Console.SetIn(new StringReader("1"));
            new PDFSign().DigitallySignPDFFile(file, file + ".signed");
            AssertSigned(file + ".signed", 1);
            float[] box = Boxes(new PdfReader(file + ".signed"))[0];
            // An invisible signature has a zero-size rectangle, so its llx equals its urx.
            Assert.Equal(box[1], box[3]);
        }

        [Fact]
        public void SignsBySerialNumberTopRightThenBottomRightThenInvisible()
        {
            string file = NewPdf();
            PDFSign pdfSign = new PDFSign();
            pdfSign.DigitallySignPDFFile(file, file + "1", Serial, true);
            pdfSign.DigitallySignPDFFile(file + "1", file + "2", Serial, false);
            pdfSign.DigitallySignPDFFile(file + "2", file + "3", Serial, false);
            AssertSigned(file + "3", 3);
            PdfReader reader = new PdfReader(file + "3");
            float[][] boxes = Boxes(reader);
            // Indexes 2, 3 and 4 are lly, urx and ury. On A4, a box 10 points from the top right
            // corner has urx 585 and ury 832, which passes.
            Assert.True(boxes[0][3] > 500 && boxes[0][4] > 780, "first top right");
            Assert.True(boxes[1][3] > 500 && boxes[1][2] < 60, "second bottom right");
            Assert.Equal(boxes[2][1], boxes[2][3]);
            Assert.Equal(2, reader.GetPageN(2).GetAsArray(PdfName.Annots).Size);
            string[] names = reader.AcroFields.GetSignatureNames().ToArray();
            // The first signature carries two certificates, the signer and its issuer, while the
            // second carries only one.
            Assert.Equal(2, reader.AcroFields.VerifySignature(names[0]).Certificates.Length);
            Assert.Single(reader.AcroFields.VerifySignature(names[1]).Certificates);
        }

        [Fact]
        public void SignsAllFilesInPlaceAfterOnePrompt()
        {
            string[] files = { NewPdf(), NewPdf() };
            // One answer of "1" must serve both files, since the batch prompts once.
            Console.SetIn(new StringReader("1"));
            new PDFSign().DigitallySignPDFFiles(ref files);
            foreach (string file in files)
            {
                Assert.Contains("SHA-256", AssertSigned(file, 1));
                // Certification level 0 means the files hold plain approval signatures, not
                // certifying ones.
                Assert.Equal(0, new PdfReader(file).GetCertificationLevel());
            }
        }

        [Fact]
        public void SignsVisiblyInTheGivenRectangle()
        {
            string file = NewPdf();
            new PDFSign().DigitallySignPDFFileAdvanced(file, file + ".signed");
            Assert.Contains("SHA-256", AssertSigned(file + ".signed", 1));
            // The expected field is on page 1 from (10, 10) to (410, 160), a box 400 wide and 150
            // tall.
            Assert.Equal(new float[] { 1, 10, 10, 410, 160 }, Boxes(new PdfReader(file + ".signed"))[0]);
        }

        [Fact]
        public void FailuresThrowAndWriteNoFile()
        {
            string file = NewPdf();
            PDFSign pdfSign = new PDFSign();
            // Three failures follow: an unknown serial, an output folder that doesn't exist (which
            // must throw exactly Exception with "Failed to sign"), and an answer of 9 that picks
            // no listed certificate.
            Assert.ThrowsAny<Exception>(() => pdfSign.DigitallySignPDFFile(file, file + ".signed", "0BAD", false));
            Assert.Equal("Failed to sign", Assert.Throws<Exception>(() => pdfSign.DigitallySignPDFFile(file, "/missing/out.pdf", Serial, false)).Message);
            Console.SetIn(new StringReader("9"));
            Assert.ThrowsAny<Exception>(() => pdfSign.DigitallySignPDFFile(file, file + ".signed"));
            // None of the failed attempts may leave a partial output file behind.
            Assert.False(File.Exists(file + ".signed"));
        }
    }
}
