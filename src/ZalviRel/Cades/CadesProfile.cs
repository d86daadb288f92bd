namespace ZalviRel.Cades;

/// <summary>
/// Profile selector on <see cref="CadesSignerOptions"/>. Only BES is built by the BES signers; T,
/// XL and ES-X-Long are separate signer classes.
/// </summary>
public enum CadesProfile
{
    Bes,
}
