/*
 * Produces, as strings, the HTML pages shown to a browser whose device has not yet been let
 * through, plus a client script that Program.cs serves at /_gateway/client.js. Every page goes
 * through Page, which declares the shared localStorage key and a post helper before the page's own
 * script runs. The stored value is a device token before registration and the handle returned by
 * /gateway/device/register afterwards. The pages talk back only to the /gateway/device routes.
 */
using System.Net;
using System.Text.Json;

namespace OblaRo.MobileGateway;

public static class DeviceAccessPages
{
    // The browser keeps its device identity under this key; the pages and the client script share it.
    private const string StorageKey = "oblaro-mobile-gateway-device";

    /// <summary>
    /// In this $$ raw string only {{...}} interpolates, so single JavaScript braces stay literal.
    /// The script fetches the device identity once and stores its token. It then wraps fetch and
    /// XMLHttpRequest so that any response carrying the access header reloads the page, letting the
    /// gate show its page instead.
    /// </summary>
    public const string ClientScript = $$"""
        (() => {
          const key = '{{StorageKey}}';
          const reloadWhenGated = headerValue => { if (headerValue) location.reload(); };
          const nativeFetch = window.fetch.bind(window);
          nativeFetch('/gateway/device/identity', { credentials: 'same-origin', cache: 'no-store' })
            .then(response => response.ok ? response.json() : null)
            .then(identity => { if (identity && identity.deviceToken) localStorage.setItem(key, identity.deviceToken); })
            .catch(() => {});
          window.fetch = async (...args) => {
            const response = await nativeFetch(...args);
            reloadWhenGated(response.headers.get('X-OblaRo-Mobile-Gateway-Access'));
            return response;
          };
          const send = XMLHttpRequest.prototype.send;
          XMLHttpRequest.prototype.send = function (...args) {
            this.addEventListener('load', () => reloadWhenGated(this.getResponseHeader('X-OblaRo-Mobile-Gateway-Access')));
            return send.apply(this, args);
          };
        })();
        """;

    /// <summary>
    /// CreateDeviceToken runs on every render, but its token is only used when the browser has
    /// nothing stored. A successful registration replaces the stored token with the returned handle
    /// and reloads.
    /// </summary>
    public static string RegisterDevice() => Page(
        "Registering this device",
        "<p id=\"message\">Registering this browser for mobile access...</p>",
        $$"""
        (async () => {
          const token = localStorage.getItem(key) || {{Script(DeviceAccessService.CreateDeviceToken())}};
          try {
            const response = await post('/gateway/device/register', { deviceToken: token });
            const body = await response.json();
            if (!response.ok) throw new Error(body.message || 'This browser could not be registered.');
            localStorage.setItem(key, body.handle);
            location.reload();
          } catch (error) {
            document.getElementById('message').textContent = error.message;
          }
        })();
        """);

    /// <summary>
    /// Shows the request code, a profile form and a reset button. It stores persistentDeviceHandle
    /// on load so the browser keeps the current handle.
    /// </summary>
    public static string Waiting(DeviceAccessDecision decision, string persistentDeviceHandle)
    {
        // Any status other than "pending" is shown as refused.
        var meaning = decision.Status == "pending"
            ? "Waiting for the owner's approval. Give the owner the request code above."
            : "Access from this device has been refused.";
        // The page polls status every 4 s. "approved" goes to /dashboard, and any status different
        // from the embedded decision.Status reloads, so a pending page turns into the refused page
        // by itself.
        return Page(
            decision.SiteName,
            $"""
            <p>Request code</p>
            <p class="code">{Html(decision.RequestCode)}</p>
            <p>{Html(meaning)}</p>
            <form id="profile">
              <label>User name <input name="userName" maxlength="120" required></label>
              <label>Role <select name="accessRole">
                <option value="owner">Owner</option>
                <option value="store_administrator">Store Administrator</option>
                <option value="user">User</option>
              </select></label>
              <button>Send to the owner</button>
              <p id="profile-message"></p>
            </form>
            <button id="reset" class="secondary">Forget this device</button>
            """,
            $$"""
            localStorage.setItem(key, {{Script(persistentDeviceHandle)}});
            document.getElementById('profile').addEventListener('submit', async event => {
              event.preventDefault();
              const form = new FormData(event.target);
              const response = await post('/gateway/device/profile', { userName: form.get('userName'), accessRole: form.get('accessRole') });
              const body = await response.json().catch(() => ({}));
              document.getElementById('profile-message').textContent = response.ok ? 'Sent to the owner.' : body.message || 'The details could not be sent.';
            });
            document.getElementById('reset').addEventListener('click', async () => {
              await post('/gateway/device/reset', {});
              localStorage.removeItem(key);
              location.href = '/gateway/device';
            });
            setInterval(async () => {
              const response = await fetch('/gateway/device/status', { credentials: 'same-origin', cache: 'no-store' });
              const body = await response.json().catch(() => ({}));
              if (body.status === 'approved') location.href = '/dashboard';
              else if (body.status && body.status !== {{Script(decision.Status)}}) location.reload();
            }, 4000);
            """);
    }

    public static string Unavailable(string message) => Page(
        "Mobile access is unavailable",
        $"<p>{Html(message)}</p><button onclick=\"location.reload()\">Try again</button>",
        "");

    /// <summary>
    /// Only the title is HTML-encoded here. Body and script are inserted as given, so callers
    /// encode their own values with Html or Script. The key and post declarations come before the
    /// page script because every script relies on them.
    /// </summary>
    private static string Page(string title, string body, string script) => $$"""
        <!doctype html>
        <html lang="en">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>{{Html(title)}}</title>
        <style>
          body { font-family: system-ui, sans-serif; margin: 0 auto; max-width: 28rem; padding: 2rem 1.25rem; color: #081430; }
          .code { font-size: 2rem; font-weight: bold; letter-spacing: .2rem; }
          label, input, select, button { display: block; width: 100%; margin: .5rem 0; font-size: 1rem; }
          button { padding: .75rem; border: 0; border-radius: .5rem; background: #1c4ee8; color: #fff; }
          button.secondary { background: #e8efff; color: #1747b4; }
        </style>
        </head>
        <body>
        <h1>{{Html(title)}}</h1>
        {{body}}
        <script>
        const key = '{{StorageKey}}';
        const post = (url, body) => fetch(url, { method: 'POST', credentials: 'same-origin', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) });
        {{script}}
        </script>
        </body>
        </html>
        """;

    /// <summary>
    /// Encodes text for HTML element content and quoted attributes.
    /// </summary>
    private static string Html(string value) => WebUtility.HtmlEncode(value);

    // JSON string literal; the default encoder escapes <, > and & so it cannot close the script element.
    private static string Script(string value) => JsonSerializer.Serialize(value);
}
