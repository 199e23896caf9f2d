/*
 * Hosts the gateway as a Windows service. DeviceAccessGate middleware sees each request first,
 * then the app serves a health endpoint and the /gateway/device routes and forwards every other
 * path to the product edge through ProductEdgeProxy. Options come from the Gateway and
 * DeviceAccess sections that the installer writes into appsettings.json.
 */
using OblaRo.MobileGateway;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseWindowsService();
builder.Services.Configure<GatewayOptions>(builder.Configuration.GetSection("Gateway"));
builder.Services.Configure<DeviceAccessOptions>(builder.Configuration.GetSection("DeviceAccess"));
// Each browser's own cookies and redirects pass through: the edge client keeps none and follows none.
builder.Services.AddHttpClient("product-edge")
    .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false });
// The Supabase client used for device access has a 10 s timeout per request.
builder.Services.AddHttpClient("supabase-device-access", client => client.Timeout = TimeSpan.FromSeconds(10));
builder.Services.AddSingleton<DeviceAccessService>();
builder.Services.AddSingleton<DeviceAccessGate>();
builder.Services.AddSingleton<ProductEdgeProxy>();

var app = builder.Build();
// Middleware added here runs before any mapped endpoint handler, so HandleAsync sees every
// request.
app.Use(app.Services.GetRequiredService<DeviceAccessGate>().HandleAsync);

// InstallerEngine.VerifyStatus reads productEdgeReady, deviceAccessEnabled and
// deviceAccessConfigured from this JSON by those exact names.
app.MapGet("/gateway-health", async (ProductEdgeProxy proxy, DeviceAccessService access, CancellationToken cancellationToken) => Results.Json(new
{
    gateway = "ok",
    productEdgeReady = await proxy.IsProductEdgeReadyAsync(cancellationToken),
    deviceAccessEnabled = access.IsEnabled,
    deviceAccessConfigured = access.IsConfigured
}));

var device = app.MapGroup("/gateway/device");
device.MapGet("", (DeviceAccessGate gate, HttpContext context) => gate.PageAsync(context, context.RequestAborted));
device.MapGet("/status", (DeviceAccessGate gate, HttpContext context) => gate.StatusAsync(context, context.RequestAborted));
device.MapPost("/register", (DeviceAccessGate gate, HttpContext context, DeviceRegistrationRequest registration) => gate.Register(context, registration));
device.MapGet("/identity", (DeviceAccessGate gate, HttpContext context) => gate.Identity(context));
device.MapPost("/profile", (DeviceAccessGate gate, HttpContext context, DeviceProfileRequest profile) => gate.ProfileAsync(context, profile, context.RequestAborted));
device.MapPost("/reset", (DeviceAccessGate gate, HttpContext context) => gate.Reset(context));
device.MapGet("/config", (DeviceAccessService access) => access.PublicConfiguration);
app.MapGet("/_gateway/client.js", () => Results.Text(DeviceAccessPages.ClientScript, "text/javascript"));

// Catch-all routes have the lowest precedence, so the explicit routes above win and everything
// else goes to the product edge.
app.Map("{**path}", (ProductEdgeProxy proxy, HttpContext context) => proxy.ForwardAsync(context));

app.Run();
