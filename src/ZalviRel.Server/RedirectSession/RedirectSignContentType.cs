/*
 * Maps a signature profile name to a content type and file extension, ignoring case and
 * surrounding whitespace, with anything unrecognized treated like CAdES.
 */
using System;

namespace ZalviRel.Server.RedirectSession;

public static class RedirectSignContentType
{
    public static ContentDescriptor Resolve(string signatureProfile)
    {
        // A null profile becomes empty before trimming and invariant upper-casing, so " xades-t "
        // matches "XADES-T".
        string normalized = (signatureProfile ?? string.Empty).Trim().ToUpperInvariant();
        switch (normalized)
        {
            case "CADES-BES":
            case "CADES-T":
            case "CADES-ESXLONG":
                return new ContentDescriptor(ContentType: "application/pkcs7-mime", FileExtension: ".p7s");
            case "XADES-BES":
            case "XADES-B-B":
            case "XADES-T":
            case "XADES-ESXLONG":
                return new ContentDescriptor(ContentType: "application/xml", FileExtension: ".xml");
            case "PADES-B-B":
                return new ContentDescriptor(ContentType: "application/pdf", FileExtension: ".pdf");
            // Empty or unknown profiles get the same PKCS#7 descriptor as the CAdES cases, never
            // an error.
            default:
                return new ContentDescriptor(ContentType: "application/pkcs7-mime", FileExtension: ".p7s");
        }
    }

    public readonly record struct ContentDescriptor(string ContentType, string FileExtension);
}
