/*
 * Defines data only: a settings type with empty-string defaults and an eight-second lease default,
 * plus immutable records for shared configuration, an access decision and two device requests.
 */
namespace OblaRo.MobileGateway;

public sealed class DeviceAccessOptions
{
    public bool Enabled { get; init; }

    public string SupabaseUrl { get; init; } = "";

    public string SupabasePublishableKey { get; init; } = "";

    public string SiteHostname { get; init; } = "";

    public string GatewaySecret { get; init; } = "";

    public int ApprovalLeaseSeconds { get; init; } = 8;
}

/// <summary>
/// Has no field for the gateway secret or lease length, and reports Configured separately from
/// Enabled.
/// </summary>
public sealed record DeviceAccessPublicConfiguration(
    bool Enabled,
    bool Configured,
    string SupabaseUrl,
    string SupabasePublishableKey,
    string SiteHostname);

public sealed record DeviceAccessDecision(
    Guid DeviceId,
    string RequestCode,
    string Status,
    string SiteName);

public sealed record DeviceProfileRequest(
    string UserName,
    string AccessRole);

public sealed record DeviceRegistrationRequest(
    string DeviceToken);
