// Part of the API server stand-in: the accounts and their bearer tokens, kept in memory.
using System.Collections.Concurrent;

namespace Backend;

public class Account
{
    public int Id;
    public string Uuid = Guid.NewGuid().ToString();
    public string Email;
    public string Username;
    public string FirstName;
    public string LastName;
    public string Password;
    // Plan slug granted by a test's own call; null is an unpaid account.
    public string PlanSlug;
    // When the plan was granted; its expiry is counted from here.
    public DateTime PlanGrantedAt;
    // Account-side state (AccountEndpoints): refresh token, 2FA secrets, devices logged in from, payments.
    public string RefreshToken;
    public string TwoFaSecret;
    public string PendingTwoFaSecret;
    public readonly List<Device> Devices = new();
    public readonly List<object> Payments = new();
}

public class Device
{
    public int Id;
    public string Udid;
    public string Model;
    public string OsVersion;
}

public static class Accounts
{
    static int _nextId;
    public static readonly ConcurrentDictionary<string, Account> ByEmail = new(StringComparer.OrdinalIgnoreCase);
    public static readonly ConcurrentDictionary<string, Account> ByAccessToken = new();

    public static Account Add(string email, string username, string password)
    {
        var account = new Account { Id = Interlocked.Increment(ref _nextId), Email = email, Username = username, Password = password };
        return ByEmail.TryAdd(email, account) ? account : null;
    }

    public static Account FindByEmail(string email) =>
        email != null && ByEmail.TryGetValue(email, out var account) ? account : null;

    public static string IssueToken(Account account)
    {
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        ByAccessToken[token] = account;
        return token;
    }

    // The account whose bearer token the request carries, or null.
    public static Account FromRequest(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        return token != null && ByAccessToken.TryGetValue(token, out var account) ? account : null;
    }
}
