/*
 * Serves one self-contained HTML page from the bridge's own host so a developer can call the
 * bridge endpoints by hand from a browser. Index is the only action. It reads App.DeveloperMode on
 * each request and then either returns 404 or writes the HtmlContent constant as UTF-8 HTML. All
 * interaction lives in the page's inline script, which sends fetch calls with relative paths, so
 * they go back to whatever origin served the page. The C# side keeps no state, and a PIN typed
 * into the page is used only as a field in the JSON bodies the script posts.
 */
using Microsoft.AspNetCore.Mvc;

namespace ZalviRel.Desktop.Bridge.Controllers;

// Geliştirici test playground'u — köprünün kendisinden serve edilen interaktif
// HTML. Aynı origin (/dev/playground) → CORS allow-list
// denemesi gerekmiyor, fetch()'ler doğrudan köprünün /api/* uçlarına gidiyor.
//
// Anonim, kasıtlı: sadece same-origin testi için. Üretimde tarayıcı çağrıları
// portal origin'inden gelir ve CORS allow-list devreye girer — bu sayfa
// production akışında kullanılmaz.
//
// Üretim ön-koşulu: DeveloperMode kapalıyken tamamen 404 döndür.
//
// Asla PIN'i loglamaz, hiçbir yere kaydetmiyor — yalnızca in-memory bilgi.
[ApiController]
public sealed class DevPlaygroundController : ControllerBase
{
    /// <summary>
    /// The page's script links each section by an id convention. call(label, ...) looks up 'meta' +
    /// label and 'out' + label, so label 'SignHash' needs both metaSignHash and outSignHash. A
    /// missing id makes the meta.textContent line throw before the try block is reached. Response
    /// bodies are read as text, parsed as JSON when possible, and otherwise shown raw. The output
    /// box gets the class 'status-' plus the hundreds digit, so 204 gives status-2xx and 409 gives
    /// status-4xx. No status-3xx rule exists, so a 3xx response gets no colored border.
    /// </summary>
    private const string HtmlContent = """
<!doctype html>
<html lang="tr">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>ZalviRel Bridge — Geliştirici Test</title>
  <style>
    :root {
      --bg: #0f1115; --fg: #e8eaed; --muted: #9aa0a6; --line: #2a2d33;
      --accent: #d34d27; --ok: #2fa765; --warn: #d9a441; --err: #e15554;
      --pre-bg: #14171c;
    }
    * { box-sizing: border-box; }
    body { margin: 0; padding: 24px 32px; font-family: ui-sans-serif, system-ui, "Inter", sans-serif;
           background: var(--bg); color: var(--fg); line-height: 1.5; }
    h1 { font-size: 22px; margin: 0 0 4px; letter-spacing: -0.02em; }
    .lead { color: var(--muted); margin: 0 0 20px; max-width: 72ch; font-size: 14px; }
    .note { color: var(--muted); font-size: 12.5px; max-width: 72ch; margin: 0 0 24px;
            border-left: 2px solid var(--line); padding-left: 12px; }
    section { border: 1px solid var(--line); border-radius: 8px; padding: 16px 20px;
              margin-bottom: 16px; background: rgba(255,255,255,0.02); }
    section h2 { font-size: 14px; font-weight: 600; margin: 0 0 6px;
                 text-transform: uppercase; letter-spacing: 0.06em; color: var(--accent); }
    section .desc { color: var(--muted); font-size: 12.5px; margin: 0 0 12px; }
    .grid { display: grid; grid-template-columns: 200px 1fr; gap: 8px 12px; margin-bottom: 12px; align-items: center; }
    .grid label { margin: 0; }
    .controls { display: flex; flex-wrap: wrap; gap: 8px; align-items: center; margin-bottom: 12px; }
    button { background: var(--fg); color: var(--bg); border: 0; padding: 6px 14px;
             border-radius: 6px; font: inherit; font-weight: 500; cursor: pointer; font-size: 13px; }
    button:hover { background: var(--accent); color: white; }
    input, textarea, select { width: 100%; background: var(--pre-bg); color: var(--fg); border: 1px solid var(--line);
              border-radius: 6px; padding: 6px 10px; font: inherit; font-size: 13px; }
    textarea { min-height: 64px; font-family: ui-monospace, "Cascadia Code", monospace; }
    pre { background: var(--pre-bg); border: 1px solid var(--line); border-radius: 6px;
          padding: 12px; margin: 0; overflow-x: auto; font-family: ui-monospace, "Cascadia Code", monospace;
          font-size: 12.5px; color: var(--fg); white-space: pre-wrap; word-break: break-word;
          min-height: 1.5em; }
    .status-2xx { border-left: 3px solid var(--ok); }
    .status-4xx { border-left: 3px solid var(--warn); }
    .status-5xx { border-left: 3px solid var(--err); }
    .meta { color: var(--muted); font-size: 12px;
            font-family: ui-monospace, "Cascadia Code", monospace; }
    label { display: block; color: var(--muted); font-size: 12px; }
    .warn-tag { color: var(--warn); font-weight: 400; text-transform: none; letter-spacing: 0; font-size: 12px; }
    footer { color: var(--muted); font-size: 12px; margin-top: 24px;
             padding-top: 16px; border-top: 1px solid var(--line); }
    code { color: var(--fg); }
  </style>
</head>
<body>
  <h1>ZalviRel Bridge · Geliştirici Test</h1>
  <p class="lead">Sayfa köprünün kendisinden (loopback) serve edilir → aynı origin. CORS allow-list ve rate-limit bu <code>/dev/*</code> sayfasını kapsamaz, fetch'ler doğrudan çalışır. Üretimde tarayıcı sayfası <code>https://sign.dorsafen.tr</code>'den çağrılır ve CORS allow-list + rate-limit uygulanır.</p>
  <p class="note">Tek-uygulama (ZalviRel Desktop) köprüsünün güncel yüzeyi. PIN alanları maskeli (<code>type=password</code>, <code>autocomplete=off</code>) ve hiçbir yere kaydedilmez. <strong>İmza ve sertifika uçları gerçek PKCS#11 token'ı ile konuşur</strong> — takılı bir e-imza token'ı gerektirir; PIN denemeleri sınırlıdır.</p>

  <section>
    <h2>GET /api/status</h2>
    <p class="desc">Liveness + sürüm/port + CORS allow-list. Yan etkisiz; token'a dokunmaz.</p>
    <div class="controls">
      <button id="btnStatus">Çalıştır</button>
      <span class="meta" id="metaStatus"></span>
    </div>
    <pre id="outStatus"></pre>
  </section>

  <section>
    <h2>GET /api/whoami</h2>
    <p class="desc">Origin echo — çağıran origin allow-list'te mi. (Bu same-origin sayfada Origin başlığı gitmez; asıl kullanım <code>sign.dorsafen.tr</code>'den.)</p>
    <div class="controls">
      <button id="btnWhoami">Çalıştır</button>
      <span class="meta" id="metaWhoami"></span>
    </div>
    <pre id="outWhoami"></pre>
  </section>

  <section>
    <h2>GET /v1/tokens</h2>
    <p class="desc">Kurulu PKCS#11 sürücülerini + takılı token'ları keşfeder. PIN gerekmez. <code>driverPath</code> ve <code>slotId</code> aşağıdaki uçlara buradan alınır.</p>
    <div class="controls">
      <button id="btnTokens">Çalıştır</button>
      <span class="meta" id="metaTokens"></span>
    </div>
    <pre id="outTokens"></pre>
  </section>

  <section>
    <h2>POST /v1/tokens/certificates</h2>
    <p class="desc">Seçili token'daki imza sertifikalarını listeler. PIN gerektirir (token'da doğrulanır). Dönen <code>ckaId</code> imza ucunda kullanılır.</p>
    <div class="grid">
      <label for="certDriver">driverPath</label>
      <input id="certDriver" placeholder="/v1/tokens çıktısındaki path">
      <label for="certSlot">slotId</label>
      <input id="certSlot" type="number" placeholder="0">
      <label for="certPin">pin</label>
      <input id="certPin" type="password" autocomplete="off" placeholder="••••">
    </div>
    <div class="controls">
      <button id="btnCerts">Sertifikaları getir</button>
      <span class="meta" id="metaCerts"></span>
    </div>
    <pre id="outCerts"></pre>
  </section>

  <section>
    <h2>POST /v1/tokens/sign-hash</h2>
    <p class="desc">Hash-only imza yardımcısı: sunucunun hazırladığı <code>dataToSign</code> baytları üzerinde ham PKCS#1 imza üretir (belge token'a inmez). Portal USB-token akışının çekirdeği.</p>
    <div class="grid">
      <label for="shDriver">driverPath</label>
      <input id="shDriver" placeholder="/v1/tokens path">
      <label for="shSlot">slotId</label>
      <input id="shSlot" type="number" placeholder="0">
      <label for="shPin">pin</label>
      <input id="shPin" type="password" autocomplete="off" placeholder="••••">
      <label for="shCka">ckaId</label>
      <input id="shCka" placeholder="/certificates çıktısındaki ckaId (hex)">
      <label for="shData">dataToSignBase64</label>
      <textarea id="shData" placeholder="sunucu /v1/sign/hash/prepare çıktısı (base64)"></textarea>
      <label for="shDigest">digestAlgorithm</label>
      <select id="shDigest">
        <option>SHA256</option><option>SHA384</option><option>SHA512</option>
      </select>
    </div>
    <div class="controls">
      <button id="btnSignHash">İmzala (hash-only)</button>
      <span class="meta" id="metaSignHash"></span>
    </div>
    <pre id="outSignHash"></pre>
  </section>

  <section>
    <h2>POST /v1/redirect/sign <span class="warn-tag">— Desktop PIN penceresi açar</span></h2>
    <p class="desc">Redirect-session (ADR-0006) yerel aktivasyonu. Köprü, oturumun belgesini sunucudan kendisi çeker ve <strong>Desktop'ta sertifika/PIN penceresi</strong> açar (PIN bu isteğin gövdesinde GİTMEZ). Gerçek, imzalanabilir bir <code>sessionId</code> gerektirir; çağrı kullanıcı PIN girene kadar bekler.</p>
    <div class="grid">
      <label for="rsSession">sessionId</label>
      <input id="rsSession" placeholder="redirect-session id">
      <label for="rsServer">serverBaseUrl</label>
      <input id="rsServer" value="https://api.sign.dorsafen.tr">
    </div>
    <div class="controls">
      <button id="btnRedirect">Oturumu imzala</button>
      <span class="meta" id="metaRedirect"></span>
    </div>
    <pre id="outRedirect"></pre>
  </section>

  <section>
    <h2>POST /v1/verify</h2>
    <p class="desc">İmzalı belge doğrulama (CAdES/PAdES/XAdES). Köprüde de barınır — anonim, same-origin. Ayrık imza için <code>detachedSignature</code> alanını da doldur.</p>
    <div class="grid">
      <label for="vContent">content (base64)</label>
      <textarea id="vContent" placeholder="imzalı CMS/PDF ya da (ayrık ise) orijinal belge, base64"></textarea>
      <label for="vDetached">detachedSignature</label>
      <textarea id="vDetached" placeholder="opsiyonel — ayrık .p7s imzası, base64"></textarea>
    </div>
    <div class="controls">
      <button id="btnVerify">Doğrula</button>
      <span class="meta" id="metaVerify"></span>
    </div>
    <pre id="outVerify"></pre>
  </section>

  <footer>Bridge sürümü: <span id="version">—</span> · Endpoint: <span id="origin"></span> · Portal: <code>https://sign.dorsafen.tr</code></footer>

  <script>
    document.getElementById('origin').textContent = window.location.origin;

    async function call(label, url, opts) {
      const meta = document.getElementById('meta' + label);
      const out  = document.getElementById('out'  + label);
      meta.textContent = '…';
      out.className = '';
      const t0 = performance.now();
      try {
        const r = await fetch(url, opts || {});
        const dt = (performance.now() - t0).toFixed(0);
        const text = await r.text();
        let body;
        try { body = JSON.parse(text); } catch { body = text; }
        out.className = 'status-' + Math.floor(r.status / 100) + 'xx';
        meta.textContent = r.status + ' · ' + dt + ' ms';
        out.textContent = typeof body === 'string' ? body : JSON.stringify(body, null, 2);
        return { status: r.status, body };
      } catch (e) {
        meta.textContent = 'hata';
        out.className = 'status-5xx';
        out.textContent = String(e);
        return null;
      }
    }

    const val = id => document.getElementById(id).value.trim();
    const jsonPost = obj => ({
      method: 'POST',
      headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify(obj),
    });

    document.getElementById('btnStatus').onclick = async () => {
      const r = await call('Status', '/api/status');
      if (r && r.body && r.body.version) document.getElementById('version').textContent = r.body.version;
    };
    document.getElementById('btnWhoami').onclick = () => call('Whoami', '/api/whoami');
    document.getElementById('btnTokens').onclick = () => call('Tokens', '/v1/tokens');

    document.getElementById('btnCerts').onclick = () => call('Certs', '/v1/tokens/certificates', jsonPost({
      driverPath: val('certDriver'),
      slotId: Number(val('certSlot')) || 0,
      pin: document.getElementById('certPin').value,
    }));

    document.getElementById('btnSignHash').onclick = () => call('SignHash', '/v1/tokens/sign-hash', jsonPost({
      driverPath: val('shDriver'),
      slotId: Number(val('shSlot')) || 0,
      pin: document.getElementById('shPin').value,
      ckaId: val('shCka'),
      dataToSignBase64: val('shData'),
      digestAlgorithm: val('shDigest'),
    }));

    document.getElementById('btnRedirect').onclick = () => call('Redirect', '/v1/redirect/sign', jsonPost({
      sessionId: val('rsSession'),
      serverBaseUrl: val('rsServer'),
    }));

    document.getElementById('btnVerify').onclick = () => {
      const detached = val('vDetached');
      const body = { content: val('vContent') };
      if (detached) body.detachedSignature = detached;
      return call('Verify', '/v1/verify', jsonPost(body));
    };

    // Sayfa açılışında status + token listesini çek — geliştirici için warm-up.
    document.getElementById('btnStatus').click();
    document.getElementById('btnTokens').click();
  </script>
</body>
</html>
""";

    /// <summary>
    /// The template starts with '/', so ASP.NET Core treats it as an absolute route and the page
    /// sits at exactly /dev/playground. Its fetch calls to /api/status, /v1/tokens and the others
    /// therefore resolve against the same host and port. When the page loads, the script clicks the
    /// status and tokens buttons once, so opening it sends two GET requests right away. A fetch
    /// that rejects shows 'hata', takes the 5xx style and makes call return null, which is why the
    /// status handler checks r before reading body.version for the footer.
    /// </summary>
    [HttpGet("/dev/playground")]
    public IActionResult Index()
    {
        // The flag is read inside the action rather than stored, so each request sees its value at
        // that moment. While it is false, neither the form nor the script that posts PINs to the
        // token endpoints is sent.
        if (!App.DeveloperMode)
        {
            // NotFound() with no argument produces a 404 with an empty body.
            return NotFound();
        }

        // The content type names UTF-8 explicitly because the markup holds Turkish characters such
        // as ğ and ş. The raw string literal's closing quotes sit at column zero, so no leading
        // whitespace is stripped from the HTML lines. The string is a constant, so every request
        // gets the same bytes and nothing from the request is echoed into the page.
        return Content(HtmlContent, "text/html; charset=utf-8");
    }
}
