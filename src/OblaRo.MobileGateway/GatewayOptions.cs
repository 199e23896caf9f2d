/*
 * The ProductEdgeUrl option is bound from the "Gateway" section and defaults to a loopback
 * address.
 */
namespace OblaRo.MobileGateway;

public sealed class GatewayOptions
{
    public string ProductEdgeUrl { get; init; } = "http://127.0.0.1:47831";
}
