using ZalviRel.Server.AspNetCore.Models;

namespace ZalviRel.Server.AspNetCore.Abstractions;

/// <summary>
/// Verifies signatures embedded in a signed PDF (PAdES).
/// </summary>
public interface IPadesVerificationService
{
    /// <summary>
    /// Parses the provided PDF bytes and returns a populated <see cref="VerifyResponse"/>.
    /// </summary>
    /// <param name="pdf">PDF file bytes.</param>
    VerifyResponse Verify(byte[] pdf);
}
