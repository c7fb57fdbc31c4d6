// Stand-in for the SignLib library, written from PDFSign's calls. It is an unlicensed copy: it signs,
// and marks every signature as made by an unlicensed copy. The PDF and signature work is done by
// iTextSharp.LGPLv2.Core.
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Rectangle = iTextSharp.text.Rectangle;

namespace SignLib
{
    public enum HashAlgorithm { SHA256 }
}

namespace SignLib.Certificates
{
    public enum DigitalCertificateSearchCriteria { SerialNumber }

    public static class DigitalCertificate
    {
        public static X509Certificate2 LoadCertificate(bool prompt, string issuer, string title, string message)
        {
            List<X509Certificate2> found = Find(StoreLocation.CurrentUser, c => c.Issuer.Contains(issuer));
            if (!prompt)
            {
                return found[0];
            }
            Console.WriteLine(title);
            Console.WriteLine(message);
            for (int i = 0; i < found.Count; i++)
            {
                Console.WriteLine((i + 1) + ". " + found[i].Subject + " " + found[i].SerialNumber);
            }
            int number;
            if (!int.TryParse(Console.ReadLine(), out number) || number < 1 || number > found.Count)
            {
                throw new Exception("No certificate selected");
            }
            return found[number - 1];
        }

        public static X509Certificate2 LoadCertificate(bool prompt, DigitalCertificateSearchCriteria criteria, string value, bool localMachine)
        {
            return Find(localMachine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser,
                c => string.Equals(c.SerialNumber, value, StringComparison.OrdinalIgnoreCase))[0];
        }

        private static List<X509Certificate2> Find(StoreLocation location, Func<X509Certificate2, bool> match)
        {
            X509Store store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadOnly);
            List<X509Certificate2> found = store.Certificates.Cast<X509Certificate2>().Where(c => c.HasPrivateKey && match(c)).ToList();
            store.Close();
            if (found.Count == 0)
            {
                throw new Exception("No certificate found");
            }
            return found;
        }
    }
}

namespace SignLib.Pdf
{
    public enum CertifyMethod { DoesNotCertify }
    public enum SignatureImageType { SignatureAndText }
    public enum SignaturePosition { TopRight, BottomRight }
    public enum PadesLtvLevel { LtvEnable, LtvDisable }

    public class PdfDocumentProperties
    {
        public IList<string> DigitalSignatures { get; set; }
    }

    public class PdfSignature
    {
        private byte[] document;

        public PdfSignature(string serialNumber)
        {
            // No serial number is valid for this copy: it is refused and the copy runs unlicensed.
        }

        public X509Certificate2 DigitalSignatureCertificate { get; set; }
        public HashAlgorithm HashAlgorithm { get; set; }
        public CertifyMethod CertifySignature { get; set; }
        public bool VisibleSignature { get; set; } = true;
        public bool AppendSignature { get; set; }
        public bool SignatureAppearsOnAllPages { get; set; }
        public string SignatureText { get; set; }
        public SignatureImageType? SignatureImageType { get; set; }
        public SignaturePosition SignaturePosition { get; set; }
        public System.Drawing.Rectangle SignatureAdvancedPosition { get; set; }
        public PadesLtvLevel PadesLtvLevel { get; set; } = PadesLtvLevel.LtvDisable;
        public PdfDocumentProperties DocumentProperties { get; private set; }

        public void LoadPdfDocument(string path)
        {
            LoadPdfDocument(File.ReadAllBytes(path));
        }

        public void LoadPdfDocument(byte[] data)
        {
            document = data;
            DocumentProperties = new PdfDocumentProperties { DigitalSignatures = new PdfReader(data).AcroFields.GetSignatureNames() };
        }

        public byte[] ApplyDigitalSignature()
        {
            PdfReader reader = new PdfReader(document);
            MemoryStream output = new MemoryStream();
            PdfStamper stamper = PdfStamper.CreateSignature(reader, output, '\0', null, AppendSignature);
            PdfSignatureAppearance sap = stamper.SignatureAppearance;
            sap.Reason = "Signed by an unlicensed copy of SignLib";
            if (VisibleSignature)
            {
                Rectangle page = reader.GetPageSize(1);
                System.Drawing.Rectangle at = SignatureAdvancedPosition;
                Rectangle box = !at.IsEmpty ? new Rectangle(at.X, at.Y, at.X + at.Width, at.Y + at.Height)
                    : SignaturePosition == SignaturePosition.TopRight ? new Rectangle(page.Right - 210, page.Top - 70, page.Right - 10, page.Top - 10)
                    : new Rectangle(page.Right - 210, 10, page.Right - 10, 70);
                sap.SetVisibleSignature(box, 1, null);
                sap.Layer2Text = SignatureText;
                sap.Acro6Layers = true;
                if (SignatureImageType != null)
                {
                    sap.Render = PdfSignatureAppearance.SignatureRender.NameAndDescription;
                }
                for (int i = 2; SignatureAppearsOnAllPages && i <= reader.NumberOfPages; i++)
                {
                    PdfAnnotation copy = PdfAnnotation.CreateStamp(stamper.Writer, box, SignatureText, "Signature");
                    copy.SetAppearance(PdfAnnotation.AppearanceNormal, sap.GetAppearance());
                    stamper.AddAnnotation(copy, i);
                }
            }
            X509Chain chain = new X509Chain();
            chain.Build(DigitalSignatureCertificate);
            List<Org.BouncyCastle.X509.X509Certificate> certificates = chain.ChainElements.Cast<X509ChainElement>()
                .Take(PadesLtvLevel == PadesLtvLevel.LtvEnable ? chain.ChainElements.Count : 1)
                .Select(e => DotNetUtilities.FromX509Certificate(e.Certificate)).ToList();
            MakeSignature.SignDetached(sap, new X509Certificate2Signature(DigitalSignatureCertificate, HashAlgorithm.ToString()),
                certificates, null, null, null, 0, CryptoStandard.Cms);
            return output.ToArray();
        }
    }
}
