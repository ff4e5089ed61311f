// Part of the API server stand-in: vault endpoints, from in-memory state per account.
namespace Backend;

public static class VaultEndpoints
{
    public static void MapVaultEndpoints(this WebApplication app)
    {
    }
}
