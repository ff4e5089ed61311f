// Part of the API server stand-in: account, VPN, billing and 2FA endpoints.
namespace Backend;

public static class AccountEndpoints
{
    public static void MapAccountEndpoints(this WebApplication app)
    {
    }
}
