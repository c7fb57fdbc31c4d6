/*
 * Runs the one job named by the first argument on a new PDFSign.PDFSign. "rows" prints each
 * certificate row's serial number and subject, "sign" takes three or five arguments, "batch"
 * passes the remaining paths, and "advanced" takes an input and output path. Any exception is
 * printed and gives exit code 1, otherwise 0.
 */
using System;
using System.Linq;

namespace Example
{
    // Does a COM client's part: creates PDFSign.PDFSign and runs the job named by the arguments.
    public static class Program
    {
        public static int Main(string[] args)
        {
            PDFSign.PDFSign pdfSign = new PDFSign.PDFSign();
            try
            {
                // With no arguments args[0] throws, so exit code 1. An unknown first word runs no
                // branch and still returns 0.
                if (args[0] == "rows")
                {
                    foreach (PDFSign.CertificateRow row in pdfSign.GetCertificateRows())
                    {
                        Console.WriteLine(row.SerialNumber + " " + row.Subject);
                    }
                }
                else if (args[0] == "sign" && args.Length == 3)
                {
                    pdfSign.DigitallySignPDFFile(args[1], args[2]);
                }
                else if (args[0] == "sign")
                {
                    // Every "sign" call whose length isn't 3 lands here. Fewer than five
                    // arguments, or a fifth other than "true" or "false", throws and gives exit
                    // code 1.
                    pdfSign.DigitallySignPDFFile(args[1], args[2], args[3], bool.Parse(args[4]));
                }
                else if (args[0] == "batch")
                {
                    string[] files = args.Skip(1).ToArray();
                    pdfSign.DigitallySignPDFFiles(ref files);
                }
                else if (args[0] == "advanced")
                {
                    pdfSign.DigitallySignPDFFileAdvanced(args[1], args[2]);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
