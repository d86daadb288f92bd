using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ZalviRel;
using ZalviRel.Timestamping;

namespace ZalviRel.Server.Abstractions;

public sealed record XadesHashOnlyOptions(HashAlgorithmName DigestAlgorithm)
{
    /// <summary>
    /// Parameterless form defaults the XML signature digest to SHA-256.
    /// </summary>
    public XadesHashOnlyOptions() : this(HashAlgorithmName.SHA256)
    {
    }
}
