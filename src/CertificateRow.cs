/*
 * A data row exposed to COM that holds one certificate's subject name and serial number, as
 * returned by GetCertificateRows.
 */
using System;
using System.Runtime.InteropServices;

namespace PDFSign
{
    [ComVisible(true)]
    [Guid("E850FBDA-7580-4789-BD54-F40C4EA47716")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class CertificateRow
    {
        public string Subject;
        public string SerialNumber;
    }
}
