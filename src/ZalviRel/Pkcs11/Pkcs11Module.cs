using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using ZalviRel.Exceptions;

namespace ZalviRel.Pkcs11;

/// <summary>
/// Wrapper around a loaded PKCS#11 library. Uses
/// <see href="https://github.com/Pkcs11Interop">Pkcs11Interop</see> underneath.
/// </summary>
public sealed class Pkcs11Module : IDisposable
{
    private readonly Pkcs11InteropFactories _factories;
    private readonly IPkcs11Library _library;

    private bool _disposed;

    private Pkcs11Module(IPkcs11Library library, Pkcs11InteropFactories factories)
    {
        _library = library;
        _factories = factories;
    }

    /// <summary>
    /// Loads the PKCS#11 library at <paramref name="pkcs11LibraryPath"/>.
    /// </summary>
    /// <param name="pkcs11LibraryPath">Absolute path to the PKCS#11 library (DLL/.so/.dylib).</param>
    /// <exception cref="TokenAccessException">The library could not be loaded.</exception>
    public static Pkcs11Module Load(string pkcs11LibraryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pkcs11LibraryPath);
        // Checking first gives a plain message instead of a native load error.
        if (!File.Exists(pkcs11LibraryPath))
        {
            throw new TokenAccessException(
                $"PKCS#11 library not found: {pkcs11LibraryPath}");
        }

        Pkcs11InteropFactories factories = new();
        try
        {
            // The library is initialized for single-threaded use, so this module and its tokens
            // should be used from one thread at a time.
            IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(
                factories, pkcs11LibraryPath, AppType.SingleThreaded);
            return new Pkcs11Module(library, factories);
        }
        catch (LibraryArchitectureException e)
        {
            // This reports the process bitness and the opposite one for the library. For example,
            // a 64-bit process gives "64-bit" here and "32-bit" for the library.
            string here = Environment.Is64BitProcess ? "64-bit" : "32-bit";
            string other = Environment.Is64BitProcess ? "32-bit" : "64-bit";
            throw new TokenAccessException(
                $"PKCS#11 mimari uyumsuzluğu: uygulama {here} çalışıyor ama '{pkcs11LibraryPath}' {other}. " +
                $"Türkiye'deki e-imza sürücülerinin çoğu (AKİS dahil) 32-bit. " +
                $"Uygulamayı x86 olarak yayınlayıp çalıştırın: " +
                $"`dotnet publish samples/TokenSigner -c Release -r win-x86 --self-contained`.",
                e){ IsArchitectureMismatch = true };
        }
        catch (Pkcs11Exception e)
        {
            throw new TokenAccessException(
                $"Failed to load PKCS#11 library '{pkcs11LibraryPath}': {e.Message}", e);
        }
    }

    /// <summary>
    /// Enumerates the slots of the library.
    /// </summary>
    /// <param name="onlyWithTokenPresent">If <see langword="true"/>, only slots with a token inserted are returned.</param>
    public IReadOnlyList<Pkcs11SlotInfo> EnumerateSlots(bool onlyWithTokenPresent = true)
    {
        ThrowIfDisposed();

        SlotsType slotsType = onlyWithTokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent;
        List<ISlot> slots = _library.GetSlotList(slotsType);

        List<Pkcs11SlotInfo> result = new(slots.Count);
        foreach (ISlot slot in slots)
        {
            ISlotInfo slotInfo = slot.GetSlotInfo();
            Pkcs11TokenInfo? token = null;
            // Slots without a token get a null Token.
            if (slotInfo.SlotFlags.TokenPresent)
            {
                ITokenInfo tokenInfo = slot.GetTokenInfo();
                // PKCS#11 pads these fixed-length fields with spaces, hence the trimming.
                token = new Pkcs11TokenInfo(
                    tokenInfo.Label.Trim(),
                    tokenInfo.ManufacturerId.Trim(),
                    tokenInfo.Model.Trim(),
                    tokenInfo.SerialNumber.Trim());
            }
            result.Add(new Pkcs11SlotInfo(
                slot.SlotId,
                slotInfo.SlotDescription.Trim(),
                slotInfo.ManufacturerId.Trim(),
                token));
        }
        return result;
    }

    /// <summary>
    /// Opens and authenticates a session on the given slot.
    /// </summary>
    /// <param name="slotInfo">The slot returned by <see cref="EnumerateSlots"/>; its token must be present.</param>
    /// <param name="pin">The user PIN (CKU_USER).</param>
    /// <exception cref="TokenAccessException">The session could not be opened or the login failed.</exception>
    public Pkcs11Token OpenToken(Pkcs11SlotInfo slotInfo, string pin)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(slotInfo);
        // An empty PIN is rejected before any session is opened.
        ArgumentException.ThrowIfNullOrEmpty(pin);

        // The slot is looked up again by id because the token may have been removed since
        // enumeration. Only slots with a token present match.
        ISlot? slot = _library.GetSlotList(SlotsType.WithTokenPresent)
            .FirstOrDefault(s => s.SlotId == slotInfo.SlotId)
            ?? throw new TokenAccessException($"Slot {slotInfo.SlotId} is not present or has no token.");

        ISession? session = null;
        try
        {
            // A read-only session still permits user login and signing, but it cannot create or
            // change token objects.
            session = slot.OpenSession(SessionType.ReadOnly);
            session.Login(CKU.CKU_USER, pin);

            Pkcs11TokenInfo tokenInfo = slotInfo.Token
                ?? throw new TokenAccessException($"No token information available for slot {slotInfo.SlotId}.");

            Pkcs11Token token = new(session, tokenInfo, _factories);
            // Clearing the local stops the catch blocks below from disposing a session that the
            // returned token now owns.
            session = null; // ownership transferred
            return token;
        }
        catch (Pkcs11Exception e)
        {
            session?.Dispose();
            throw new TokenAccessException(
                $"Failed to open PKCS#11 token: {e.Message}", e);
        }
        catch
        {
            session?.Dispose();
            throw;
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    public void Dispose()
    {
        // Dispose is idempotent, and the library is released only once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _library.Dispose();
    }
}

/// <summary>
/// Information about a PKCS#11 slot.
/// </summary>
/// <param name="SlotId">The numeric slot identifier.</param>
/// <param name="SlotDescription">The slot description reported by the library.</param>
/// <param name="ManufacturerId">The slot manufacturer identifier.</param>
/// <param name="Token">Token information; <see langword="null"/> when no token is present.</param>
public sealed record Pkcs11SlotInfo(
    ulong SlotId,
    string SlotDescription,
    string ManufacturerId,
    Pkcs11TokenInfo? Token);
