/*
 * Signs PDF files through the SignLib PdfSignature class and is exposed to COM. Each signing
 * method builds a fresh PdfSignature with the library serial, loads a document, attaches a
 * certificate, sets appearance and hash options, then writes the bytes returned by
 * ApplyDigitalSignature. GetCertificateRows lists suitable certificates from the current user's
 * personal store. Their serial numbers are what the four-argument DigitallySignPDFFile overload
 * uses to look up its certificate.
 */
using SignLib.Certificates;
using SignLib.Pdf;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace PDFSign
{
    [ComVisible(true)]
    [Guid("777D6099-95A0-421F-905E-D1C946A9BADD")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PDFSign
    {
        [ComVisible(false)]
        private static string libSerialNumber = "YOUR-SIGNLIB-SERIAL-NUMBER";

        public PDFSign()
        {
        }

        public void DigitallySignPDFFile(string unsignedDocument, string signedDocument)
        {
            // Produces an invisible signature, with the certificate chosen through LoadCertificate
            // using the given title and prompt strings.
            PdfSignature pdfsig = new PdfSignature(libSerialNumber);
            pdfsig.LoadPdfDocument(unsignedDocument);
            pdfsig.VisibleSignature = false;
            pdfsig.DigitalSignatureCertificate = DigitalCertificate.LoadCertificate(true, "CA of RoA", "Select Certificate", "Select the certificate for digital signature");
            File.WriteAllBytes(signedDocument, pdfsig.ApplyDigitalSignature());
        }

        /// <summary>
        /// Appearance options are set before loading, but the position logic must follow
        /// LoadPdfDocument because it reads the signatures already in the document.
        /// </summary>
        public void DigitallySignPDFFile(string unsignedDocument, string signedDocument, string serialNumber, bool isLTV)
        {
            PdfSignature pdfsig = new PdfSignature(libSerialNumber);
            pdfsig.VisibleSignature = true;
            pdfsig.AppendSignature = true;
            if (isLTV)
            {
                pdfsig.PadesLtvLevel = PadesLtvLevel.LtvEnable;
            }
            else
            {
                pdfsig.PadesLtvLevel = PadesLtvLevel.LtvDisable;
            }
            pdfsig.LoadPdfDocument(unsignedDocument);
            pdfsig.SignatureAppearsOnAllPages = true;
            // With no existing signatures the stamp goes top right, with one it goes bottom right,
            // and with two or more the new signature is made invisible, so visible stamps never
            // overlap.
            if (pdfsig.DocumentProperties.DigitalSignatures.Count == 0)
            {
                pdfsig.SignaturePosition = SignaturePosition.TopRight;
            }
            if (pdfsig.DocumentProperties.DigitalSignatures.Count == 1)
            {
                pdfsig.SignaturePosition = SignaturePosition.BottomRight;
            }
            if (pdfsig.DocumentProperties.DigitalSignatures.Count > 1)
            {
                pdfsig.VisibleSignature = false;
            }
            // Finds the certificate by serial number, such as a SerialNumber value from
            // GetCertificateRows.
            pdfsig.DigitalSignatureCertificate = DigitalCertificate.LoadCertificate(false, DigitalCertificateSearchCriteria.SerialNumber, serialNumber, false);
            // The stamp shows the certificate's simple name and the local time in dd.MM.yyyy HH:mm
            // format.
            pdfsig.SignatureText = "Digitally signed by: " + pdfsig.DigitalSignatureCertificate.GetNameInfo(X509NameType.SimpleName, false) +
                                   Environment.NewLine + "Date: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + " AMT";

            // Any failure while signing or writing is replaced by an exception with only the
            // message "Failed to sign", so callers do not see the original exception.
            try
            {
                File.WriteAllBytes(signedDocument, pdfsig.ApplyDigitalSignature());
            }
            catch
            {
                throw new Exception("Failed to sign");
            }
        }

        /// <summary>
        /// Overwrites each listed file in place with its signed version, using one certificate
        /// choice and one PdfSignature for the whole batch. Files signed before a failing one stay
        /// overwritten.
        /// </summary>
        public void DigitallySignPDFFiles(ref string[] unsignedDocuments)
        {
            PdfSignature pdfsig = new PdfSignature(libSerialNumber);
            pdfsig.VisibleSignature = false;
            pdfsig.DigitalSignatureCertificate = DigitalCertificate.LoadCertificate(true, "CA of RoA", "Select Certificate", "Select the certificate for digital signature");
            pdfsig.HashAlgorithm = SignLib.HashAlgorithm.SHA256;
            pdfsig.CertifySignature = CertifyMethod.DoesNotCertify;

            foreach (string file in unsignedDocuments)
            {
                pdfsig.LoadPdfDocument(File.ReadAllBytes(file));
                File.WriteAllBytes(file, pdfsig.ApplyDigitalSignature());
            }
        }

        public void DigitallySignPDFFileAdvanced(string unsignedDocument, string signedDocument)
        {
            PdfSignature pdfsig = new PdfSignature(libSerialNumber);
            pdfsig.LoadPdfDocument(File.ReadAllBytes(unsignedDocument));
            // Places the signature in a 400 by 150 rectangle at offset 10, 10.
            pdfsig.SignatureAdvancedPosition = new Rectangle(10, 10, 400, 150);
            pdfsig.DigitalSignatureCertificate = DigitalCertificate.LoadCertificate(false, "CA of RoA", "Select Certificate", "Select the certificate for digital signature");
            pdfsig.SignatureImageType = SignatureImageType.SignatureAndText;
            pdfsig.SignatureText = "Siganture created by: " + pdfsig.DigitalSignatureCertificate.GetNameInfo(X509NameType.SimpleName, false) +
                              Environment.NewLine + "Date: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm");
            pdfsig.HashAlgorithm = SignLib.HashAlgorithm.SHA256;
            pdfsig.CertifySignature = CertifyMethod.DoesNotCertify;
            File.WriteAllBytes(signedDocument, pdfsig.ApplyDigitalSignature());
        }

        /// <summary>
        /// Returns an empty array when no certificate matches.
        /// </summary>
        public CertificateRow[] GetCertificateRows()
        {
            List<CertificateRow> list = new List<CertificateRow>();
            var subject = "";
            var serialNum = "";
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            // Copies the store's certificates into a new collection before the store is closed,
            // and enumeration then runs over that copy.
            X509Certificate2Enumerator enumerator = new X509Certificate2Collection(store.Certificates).GetEnumerator();
            store.Close();
            while (enumerator.MoveNext())
            {
                X509Certificate2 certificate = enumerator.Current;
                // Only certificates whose Issuer string exactly equals one of these two values are
                // considered.
                if (certificate.Issuer == "CN=CA of RoA, SERIALNUMBER=1, O=EKENG CJSC, C=AM" || certificate.Issuer == "CN=Citizen CA, SERIALNUMBER=2, O=EKENG CJSC, C=AM")
                {
                    X509ExtensionEnumerator extensionEnumerator = certificate.Extensions.GetEnumerator();
                    while (extensionEnumerator.MoveNext())
                    {
                        X509Extension extension = extensionEnumerator.Current;
                        // Matches the Key Usage extension by its friendly name in either English
                        // or Russian, since the name follows the system language.
                        if (extension.Oid.FriendlyName == "Key Usage" || extension.Oid.FriendlyName == "Использование ключа")
                        {
                            if (((X509KeyUsageExtension)extension).KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature))
                            {
                                // Takes the text between the first three characters and the first
                                // comma. For example, "CN=Name Surname, O=..." yields "Name
                                // Surname". A subject without a comma throws
                                // ArgumentOutOfRangeException.
                                subject = certificate.Subject.Substring(3, certificate.Subject.IndexOf(",") - 3);
                                // Only the previously added row is compared. A certificate whose
                                // serial repeats the one just before it gets "-1" added to its
                                // subject so the rows can be told apart.
                                if (serialNum == certificate.SerialNumber)
                                {
                                    subject += "-1";
                                }
                                serialNum = certificate.SerialNumber;
                                list.Add(new CertificateRow
                                {
                                    Subject = subject,
                                    SerialNumber = serialNum
                                });
                            }
                        }
                    }
                }
            }
            return list.ToArray();
        }
    }
}
