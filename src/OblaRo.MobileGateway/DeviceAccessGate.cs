/*
 * Gates web requests behind per-device approval. HandleAsync runs as middleware: it resolves the
 * device cookie to a hash, rewrites that cookie to the canonical persistent handle, and lets the
 * request through if a valid lease cookie is present. Without a lease it asks DeviceAccessService
 * for a decision based on the user agent. "approved" issues a two-minute lease and continues, and
 * any other status renders the waiting page. The endpoint handlers share the same cookie names and
 * checks, and a DeviceAccessUnavailableException becomes a 503 response.
 */
using Microsoft.Extensions.Primitives;

public sealed class DeviceAccessGate
{
    private readonly DeviceAccessService _access;
    private readonly ILogger<DeviceAccessGate> _logger;
    private const string DeviceCookie = "gp_mobile_device";
    private const string LeaseCookie = "gp_mobile_lease";
    /// <summary>
    /// Tells the client which page state was rendered: the decision status, "registration" or
    /// "unavailable".
    /// </summary>
    private const string AccessStateHeader = "X-OblaRo-Mobile-Gateway-Access";

    public DeviceAccessGate(DeviceAccessService access, ILogger<DeviceAccessGate> logger)
    {
        _access = access;
        _logger = logger;
    }

    public async Task HandleAsync(HttpContext context, RequestDelegate next)
    {
        // When the feature is disabled, every request passes untouched, and paths matched by
        // IsPublicGatewayPath are never gated.
        if (!_access.IsEnabled || IsPublicGatewayPath(context.Request.Path))
        {
            await next(context);
            return;
        }

        if (!_access.IsConfigured)
        {
            await WriteUnavailableAsync(context, "Mobile device approval has not been configured.");
            return;
        }

        var cookieValue = context.Request.Cookies[DeviceCookie];
        // A missing or unresolvable device cookie ends here with the registration page, so the
        // request never reaches next.
        if (!_access.TryResolveDeviceHash(cookieValue, out var deviceHash))
        {
            await WriteBootstrapPageAsync(context);
            return;
        }

        // The cookie may hold a different form of the same device, so it is replaced with the
        // canonical handle, kept for 3650 days (about ten years).
        var persistentHandle = _access.CreatePersistentDeviceHandle(deviceHash);
        if (!string.Equals(cookieValue, persistentHandle, StringComparison.Ordinal))
        {
            WriteCookie(context, DeviceCookie, persistentHandle, TimeSpan.FromDays(3650));
        }

        // A lease skips the decision call for the two minutes it lives; it is checked against the
        // same device hash, so another device's lease does not match.
        if (_access.IsValidLease(context.Request.Cookies[LeaseCookie], deviceHash))
        {
            await next(context);
            return;
        }

        DeviceAccessDecision decision;
        try
        {
            // Middleware has no separate token, so the request's abort token cancels the decision
            // call.
            decision = await RequestDecisionAsync(context, deviceHash, context.RequestAborted);
        }
        catch (DeviceAccessUnavailableException ex)
        {
            _logger.LogWarning("Device approval is unavailable: {Message}", ex.Message);
            await WriteUnavailableAsync(context, ex.Message);
            return;
        }

        // The status is compared exactly and case-sensitively; every other status, including an
        // empty one, gets the waiting page.
        if (decision.Status == "approved")
        {
            WriteCookie(context, LeaseCookie, _access.CreateLease(deviceHash), TimeSpan.FromMinutes(2));
            await next(context);
            return;
        }

        await WriteDecisionPageAsync(context, decision, persistentHandle);
    }

    /// <summary>
    /// Unlike HandleAsync, this handler never calls a next step and ignores any existing lease,
    /// always asking for a fresh decision. Both disabled and approved end in a redirect to
    /// /dashboard.
    /// </summary>
    public async Task PageAsync(HttpContext context, CancellationToken cancellationToken)
    {
        if (!_access.IsEnabled)
        {
            context.Response.Redirect("/dashboard");
            return;
        }

        if (!_access.IsConfigured)
        {
            await WriteUnavailableAsync(context, "Mobile device approval has not been configured.");
            return;
        }

        var cookieValue = context.Request.Cookies[DeviceCookie];
        if (!_access.TryResolveDeviceHash(cookieValue, out var deviceHash))
        {
            await WriteBootstrapPageAsync(context);
            return;
        }

        var persistentHandle = _access.CreatePersistentDeviceHandle(deviceHash);
        if (!string.Equals(cookieValue, persistentHandle, StringComparison.Ordinal))
        {
            WriteCookie(context, DeviceCookie, persistentHandle, TimeSpan.FromDays(3650));
        }

        try
        {
            var decision = await RequestDecisionAsync(context, deviceHash, cancellationToken);
            if (decision.Status == "approved")
            {
                WriteCookie(context, LeaseCookie, _access.CreateLease(deviceHash), TimeSpan.FromMinutes(2));
                context.Response.Headers.CacheControl = "no-store";
                context.Response.Redirect("/dashboard");
                return;
            }

            await WriteDecisionPageAsync(context, decision, persistentHandle);
        }
        catch (DeviceAccessUnavailableException ex)
        {
            _logger.LogWarning("Device approval is unavailable: {Message}", ex.Message);
            await WriteUnavailableAsync(context, ex.Message);
        }
    }

    /// <summary>
    /// JSON polling endpoint: disabled gives 200, unconfigured or unavailable gives 503, and no
    /// device gives 409. Unlike the other handlers, it does not rewrite a non-canonical device
    /// cookie. An approved decision also refreshes the lease cookie.
    /// </summary>
    public async Task<IResult> StatusAsync(HttpContext context, CancellationToken cancellationToken)
    {
        if (!_access.IsEnabled)
            return Results.Json(new { status = "disabled" });
        if (!_access.IsConfigured)
            return Results.Json(new { status = "unavailable", message = "Mobile device approval has not been configured." }, statusCode: 503);

        var cookieValue = context.Request.Cookies[DeviceCookie];
        if (!_access.TryResolveDeviceHash(cookieValue, out var deviceHash))
            return Results.Json(new { status = "unregistered" }, statusCode: 409);

        try
        {
            var decision = await RequestDecisionAsync(context, deviceHash, cancellationToken);
            if (decision.Status == "approved")
            {
                WriteCookie(context, LeaseCookie, _access.CreateLease(deviceHash), TimeSpan.FromMinutes(2));
            }

            context.Response.Headers.CacheControl = "no-store";
            return Results.Json(new { status = decision.Status, request_code = decision.RequestCode, site_name = decision.SiteName });
        }
        catch (DeviceAccessUnavailableException ex)
        {
            return Results.Json(new { status = "unavailable", message = ex.Message }, statusCode: 503);
        }
    }

    /// <summary>
    /// The delete options use Path "/" to match the path WriteCookie sets, since a cookie written
    /// under one path is not removed by a delete for another.
    /// </summary>
    public IResult Reset(HttpContext context)
    {
        context.Response.Cookies.Delete(DeviceCookie, new CookieOptions { Path = "/" });
        context.Response.Cookies.Delete(LeaseCookie, new CookieOptions { Path = "/" });
        return Results.Json(new { ok = true });
    }

    /// <summary>
    /// The device token comes from the request body rather than a cookie, and the cookie is always
    /// rewritten with the canonical handle, which is also returned.
    /// </summary>
    public IResult Register(HttpContext context, DeviceRegistrationRequest registration)
    {
        if (!_access.IsEnabled || !_access.IsConfigured)
            return Results.Json(new { message = "Mobile device approval has not been configured." }, statusCode: 503);

        if (!_access.TryResolveDeviceHash(registration.DeviceToken, out var deviceHash))
            return Results.BadRequest(new { message = "The permanent device identifier is invalid." });

        var persistentHandle = _access.CreatePersistentDeviceHandle(deviceHash);
        WriteCookie(context, DeviceCookie, persistentHandle, TimeSpan.FromDays(3650));
        context.Response.Headers.CacheControl = "no-store";
        return Results.Json(new { ok = true, handle = persistentHandle });
    }

    /// <summary>
    /// This handler is not checked against IsEnabled or IsConfigured. It returns 401 when the
    /// cookie does not resolve, and otherwise returns the canonical handle, rewriting the cookie if
    /// it differed.
    /// </summary>
    public IResult Identity(HttpContext context)
    {
        var cookieValue = context.Request.Cookies[DeviceCookie];
        if (!_access.TryResolveDeviceHash(cookieValue, out var deviceHash))
            return Results.Json(new { message = "This browser does not have a registered device identity." }, statusCode: 401);

        var persistentHandle = _access.CreatePersistentDeviceHandle(deviceHash);
        if (!string.Equals(cookieValue, persistentHandle, StringComparison.Ordinal))
            WriteCookie(context, DeviceCookie, persistentHandle, TimeSpan.FromDays(3650));

        context.Response.Headers.CacheControl = "no-store";
        return Results.Json(new { deviceToken = persistentHandle });
    }

    public async Task<IResult> ProfileAsync(HttpContext context, DeviceProfileRequest profile, CancellationToken cancellationToken)
    {
        if (!_access.IsEnabled || !_access.IsConfigured)
            return Results.Json(new { message = "Mobile device approval has not been configured." }, statusCode: 503);

        // The device is identified only by the cookie, never by the body, so a profile can only be
        // submitted for this browser's own device.
        var cookieValue = context.Request.Cookies[DeviceCookie];
        if (!_access.TryResolveDeviceHash(cookieValue, out var deviceHash))
            return Results.BadRequest(new { message = "This device request is no longer available. Reload the page and try again." });

        // Null fields become empty strings, so a missing user name fails the length check instead
        // of throwing.
        var userName = (profile.UserName ?? "").Trim();
        // Lowercasing makes the role match case-insensitive, for example " Store_Administrator "
        // becomes "store_administrator" and is accepted.
        var accessRole = (profile.AccessRole ?? "").Trim().ToLowerInvariant();
        if (userName.Length is < 1 or > 120)
            return Results.BadRequest(new { message = "Enter a user name between 1 and 120 characters." });
        if (accessRole is not ("owner" or "store_administrator" or "user"))
            return Results.BadRequest(new { message = "Select Owner, Store Administrator, or User." });

        try
        {
            await _access.SubmitProfileAsync(deviceHash, userName, accessRole, cancellationToken);
            context.Response.Headers.CacheControl = "no-store";
            return Results.Json(new { ok = true });
        }
        catch (DeviceAccessUnavailableException ex)
        {
            return Results.Json(new { message = ex.Message }, statusCode: 503);
        }
    }

    /// <summary>
    /// The user agent is cut to its first 512 characters before it is described and sent, so a
    /// 600-character header passes only 512. A missing header becomes an empty string.
    /// </summary>
    private async Task<DeviceAccessDecision> RequestDecisionAsync(HttpContext context, string deviceHash, CancellationToken cancellationToken)
    {
        var userAgent = context.Request.Headers.UserAgent.ToString();
        if (userAgent.Length > 512) userAgent = userAgent[..512];
        var device = DeviceAccessService.DescribeDevice(userAgent);
        return await _access.RequestAsync(deviceHash, device.DeviceName, device.Platform, userAgent, cancellationToken);
    }

    private static void WriteCookie(HttpContext context, string name, string value, TimeSpan lifetime)
    {
        // Requests behind a proxy may arrive as plain HTTP, so only the first entry of each
        // X-Forwarded-Proto value is checked. For example, "https, http" counts as HTTPS.
        var forwardedHttps = context.Request.Headers["X-Forwarded-Proto"]
            .Any(value => value?.Split(',')[0].Trim().Equals("https", StringComparison.OrdinalIgnoreCase) == true);
        // HttpOnly keeps scripts from reading the cookie, Strict keeps it off cross-site requests,
        // and IsEssential stops a consent policy from dropping it.
        context.Response.Cookies.Append(name, value, new CookieOptions
        {
            HttpOnly = true,
            Secure = context.Request.IsHttps || forwardedHttps,
            SameSite = SameSiteMode.Strict,
            IsEssential = true,
            Path = "/",
            MaxAge = lifetime
        });
    }

    /// <summary>
    /// StartsWithSegments matches whole segments only, so "/gateway" covers "/gateway/x" but not
    /// "/gateway-health", which is why that path is listed separately; "/sw.js" matches that exact
    /// path and anything beneath it.
    /// </summary>
    private static bool IsPublicGatewayPath(PathString path) =>
        path.StartsWithSegments("/gateway-health", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/gateway", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/_gateway", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/sw.js", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The page is served with status 200, so clients must read the access-state header to tell
    /// waiting from approved content. The persistent handle is passed into the page.
    /// </summary>
    private static async Task WriteDecisionPageAsync(HttpContext context, DeviceAccessDecision decision, string persistentDeviceHandle)
    {
        context.Response.StatusCode = StatusCodes.Status200OK;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers[AccessStateHeader] = decision.Status;
        await context.Response.WriteAsync(DeviceAccessPages.Waiting(decision, persistentDeviceHandle), context.RequestAborted);
    }

    /// <summary>
    /// Sent when no device identity resolves; the page comes from DeviceAccessPages.RegisterDevice.
    /// </summary>
    private static async Task WriteBootstrapPageAsync(HttpContext context)
    {
        context.Response.StatusCode = StatusCodes.Status200OK;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers[AccessStateHeader] = "registration";
        await context.Response.WriteAsync(DeviceAccessPages.RegisterDevice(), context.RequestAborted);
    }

    /// <summary>
    /// Returns 503 with no-store, so neither proxies nor the browser keep the error page once
    /// approval becomes available.
    /// </summary>
    private static async Task WriteUnavailableAsync(HttpContext context, string message)
    {
        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers[AccessStateHeader] = "unavailable";
        await context.Response.WriteAsync(DeviceAccessPages.Unavailable(message), context.RequestAborted);
    }
}
