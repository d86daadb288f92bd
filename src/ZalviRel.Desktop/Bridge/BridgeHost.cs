/*
 * Runs an embedded ASP.NET Core host on the loopback address, trying each port of the configured
 * range until Kestrel binds one. StartAsync and StopAsync take a one-slot semaphore, so the app
 * and its port are always set and cleared together. Build composes the host for each attempt: this
 * assembly's controllers plus VerifyController, the shared singletons, and this instance as
 * IBridgeService. One middleware, GuardAndRecordAsync, sits in front of the controllers. It
 * applies CORS and a per-key rate limit everywhere except under /dev, and it always writes an
 * audit entry, even when a request is answered early or throws.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalviRel.Desktop.Bridge.Webhook;
using ZalviRel.Server.AspNetCore.Controllers;
using ZalviRel.Server.AspNetCore.Pades;

namespace ZalviRel.Desktop.Bridge;

/// <summary>
/// The bridge's loopback web host: Kestrel on 127.0.0.1 at the first free port of
/// <see cref="BridgeOptions.PortRange"/>, serving the Bridge controllers. Requests get CORS for
/// exactly the allowed origins (read live from the options) and the rate limit; <c>/dev/*</c> is
/// same-origin and outside both. Every request is recorded in the audit log.
/// </summary>
public sealed class BridgeHost : IBridgeService, IAsyncDisposable
{
    private readonly BridgeOptions _options;
    private readonly WebhookQueue _webhookQueue;
    private readonly BridgeAuditService _audit;
    private readonly Action<IServiceCollection>? _configureServices;
    private readonly BridgeRateLimiter _limiter;
    /// <summary>
    /// A separate budget for /v1/tokens/sign-hash, so hash signing and ordinary calls never use up
    /// each other's allowance. It takes HashRateLimitPerMinute with the limiter's own default
    /// window.
    /// </summary>
    private readonly BridgeRateLimiter _hashLimiter;
    /// <summary>
    /// Serializes start and stop, so overlapping calls cannot build two hosts or dispose one that
    /// is still starting.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Non-null exactly while a started host exists; IsRunning and Port follow it.
    /// </summary>
    private WebApplication? _app;

    public BridgeHost(
        BridgeOptions options,
        WebhookQueue webhookQueue,
        BridgeAuditService audit,
        Action<IServiceCollection>? configureServices = null)
    {
        _options = options;
        _webhookQueue = webhookQueue;
        _audit = audit;
        _configureServices = configureServices;
        // The limiters are created once per BridgeHost, not per Build, so their counts carry over
        // when the host is stopped and started again.
        _limiter = new BridgeRateLimiter(options.RateLimitPerMinute, options.RateLimitWindow);
        _hashLimiter = new BridgeRateLimiter(options.HashRateLimitPerMinute);
    }

    public bool IsRunning => _app is not null;

    public int? Port { get; private set; }

    /// <summary>Binds the first free port of the range; does nothing while running.</summary>
    public async Task StartAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_app is not null) return;
            // Holds the latest bind failure, which becomes the inner exception if no port works.
            IOException? last = null;
            foreach (var port in _options.PortRange)
            {
                // Every port gets a freshly built host, because Build fixes the listen address
                // when it configures Kestrel.
                var app = Build(port);
                try
                {
                    await app.StartAsync().ConfigureAwait(false);
                    (_app, Port) = (app, port);
                    return;
                }
                catch (IOException ex)
                {
                    // Port taken: Kestrel's AddressInUseException is an IOException.
                    last = ex;
                    // The failed host is disposed before the next port is tried, so nothing from a
                    // failed attempt stays alive.
                    await app.DisposeAsync().ConfigureAwait(false);
                }
            }
            // With an empty range the loop never runs, so this throws with a null inner exception.
            throw new IOException("Bridge: no free port in " + string.Join(", ", _options.PortRange), last);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_app is null) return;
            await _app.StopAsync().ConfigureAwait(false);
            await _app.DisposeAsync().ConfigureAwait(false);
            (_app, Port) = (null, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private WebApplication Build(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        // This assembly's controllers and, of the server library's, only its VerifyController
        // (POST /v1/verify, with ZalviRel.Server.AspNetCore.Pades's PAdES verification), as the developer page says.
        builder.Services.AddControllers().ConfigureApplicationPartManager(m =>
        {
            // Clearing the default parts leaves only the two parts added below, so no other
            // controllers are routable.
            m.ApplicationParts.Clear();
            m.ApplicationParts.Add(new AssemblyPart(typeof(BridgeHost).Assembly));
            m.ApplicationParts.Add(new TypesPart(typeof(VerifyController)));
        });
        builder.Services.AddZalviRelPadesVerification();
        builder.Services.AddSingleton(_options);
        builder.Services.AddSingleton(_webhookQueue);
        builder.Services.AddSingleton(_audit);
        // Controllers that ask for IBridgeService receive this same instance, the one that owns
        // the running app.
        builder.Services.AddSingleton<IBridgeService>(this);
        // The desktop owns the process: the host leaves SIGTERM/Ctrl+C to it (no console lifetime).
        builder.Services.AddSingleton<IHostLifetime, EmbeddedLifetime>();
        // The caller's hook runs after all registrations above, so it can add to them or replace
        // them.
        _configureServices?.Invoke(builder.Services);

        var app = builder.Build();
        // Registered before MapControllers, so preflights and rate-limited requests are answered
        // without reaching a controller.
        app.Use(GuardAndRecordAsync);
        app.MapControllers();
        return app;
    }

    private async Task GuardAndRecordAsync(HttpContext ctx, RequestDelegate next)
    {
        var sw = Stopwatch.StartNew();
        var request = ctx.Request;
        var origin = request.Headers.Origin.ToString();
        try
        {
            // When ApplyCorsAndLimitAsync returns false, the response is already written and the
            // pipeline stops here; the finally block still records it.
            if (!request.Path.StartsWithSegments("/dev") && !await ApplyCorsAndLimitAsync(ctx, origin).ConfigureAwait(false))
                return;
            await next(ctx).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, early answer and exception alike; the status logged is whatever the
            // response holds at that moment, and a null path is logged as an empty string.
            _audit.Record(new BridgeAuditEntry(DateTimeOffset.Now, request.Method, request.Path.Value ?? "",
                origin, ctx.Response.StatusCode, sw.ElapsedMilliseconds));
        }
    }

    /// <summary>An application part holding the given controller types only.</summary>
    private sealed class TypesPart(params Type[] types) : ApplicationPart, IApplicationPartTypeProvider
    {
        public override string Name => "BridgeHostedControllers";

        public IEnumerable<TypeInfo> Types => types.Select(t => t.GetTypeInfo());
    }

    private sealed class EmbeddedLifetime : IHostLifetime
    {
        /// <summary>
        /// Both methods complete at once, so starting the host waits on no console signal and
        /// stopping adds nothing.
        /// </summary>
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>False when the request has been answered here (preflight or 429).</summary>
    private async Task<bool> ApplyCorsAndLimitAsync(HttpContext ctx, string origin)
    {
        var request = ctx.Request;
        var response = ctx.Response;
        // An exact origin match, ignoring case, gets CORS headers. A request with no Origin or an
        // unlisted one gets none and goes on to the limiter; an unlisted OPTIONS request is not
        // answered here.
        if (origin.Length > 0 && _options.AllowedOrigins.Any(o => string.Equals(o, origin, StringComparison.OrdinalIgnoreCase)))
        {
            response.Headers.AccessControlAllowOrigin = origin;
            // The allow-origin header varies with the request's Origin, so caches must keep the
            // responses apart.
            response.Headers.Vary = "Origin";
            if (HttpMethods.IsOptions(request.Method))
            {
                response.Headers.AccessControlAllowMethods = "GET, POST, OPTIONS";
                // Echoes whatever headers the preflight asked for, so any header the browser
                // requested is allowed.
                response.Headers.AccessControlAllowHeaders = request.Headers.AccessControlRequestHeaders;
                response.StatusCode = StatusCodes.Status204NoContent;
                return false;
            }
        }

        // StartsWithSegments matches /v1/tokens/sign-hash and its sub-paths but not
        // /v1/tokens/sign-hashes, which uses the general limiter.
        var limiter = request.Path.StartsWithSegments("/v1/tokens/sign-hash") ? _hashLimiter : _limiter;
        // The bucket key is the Origin when present, else the remote IP. Requests with neither all
        // share the empty-string bucket.
        var key = origin.Length > 0 ? origin : ctx.Connection.RemoteIpAddress?.ToString() ?? "";
        if (limiter.TryAcquire(key, out var retryAfter))
            return true;

        response.StatusCode = StatusCodes.Status429TooManyRequests;
        // The same retry value goes into the Retry-After header and into the JSON body's
        // retryAfterSeconds.
        response.Headers.RetryAfter = retryAfter.ToString();
        await response.WriteAsJsonAsync(new { error = "rate_limited", retryAfterSeconds = retryAfter }).ConfigureAwait(false);
        return false;
    }
}
