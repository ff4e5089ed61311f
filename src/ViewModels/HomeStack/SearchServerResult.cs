/*
 * Wraps a server entry as an immutable search-result row, copying its id, country and city. It
 * also derives a flag image path from the country name. A null server gives empty text and no
 * flag.
 */
using System;
using System.Linq;
using Obdavex.Model;

namespace Obdavex.ViewModels.HomeStack;

public class SearchServerResult
{
    public SearchServerResult(ServerInfo server)
    {
        ServerIpId = server != null ? server.IpID : string.Empty;
        CountryName = server != null ? server.CountryName : string.Empty;
        ServerCity = server != null ? server.ServerCity : string.Empty;
        FlagImagePath = BuildFlagImagePath(server?.CountryName);
    }

    public string ServerIpId { get; }
    public string CountryName { get; }
    public string ServerCity { get; }
    public string FlagImagePath { get; }
    public bool HasServerCity => !string.IsNullOrWhiteSpace(ServerCity);

    private static string BuildFlagImagePath(string countryName)
    {
        if (string.IsNullOrWhiteSpace(countryName))
            return null;

        // Lower-cases the name and turns every non-letter, non-digit into '_'.
        string normalized = new string(
            countryName
                .Trim()
                .ToLowerInvariant()
                .Select(character => char.IsLetterOrDigit(character) ? character : '_')
                .ToArray()
        );

        // Collapses runs of underscores and trims them from the ends, so "Bosnia & Herzegovina"
        // becomes "bosnia_herzegovina". A name made only of symbols ends up with no flag.
        while (normalized.IndexOf("__", StringComparison.Ordinal) >= 0)
            normalized = normalized.Replace("__", "_");

        normalized = normalized.Trim('_');
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        return $"/Resources/Flags/flag_{normalized}.png";
    }
}
