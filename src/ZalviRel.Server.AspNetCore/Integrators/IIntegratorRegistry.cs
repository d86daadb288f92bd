namespace ZalviRel.Server.AspNetCore.Integrators;

/// <summary>
/// Resolves an integrator by API key and by Id.
/// </summary>
public interface IIntegratorRegistry
{
    /// <summary>Attempts to resolve an integrator by raw API key value.</summary>
    bool TryResolveByApiKey(string apiKey, out IntegratorRecord record);

    /// <summary>Returns the integrator with the given Id, or null if not found.</summary>
    IntegratorRecord? GetById(string integratorId);
}
