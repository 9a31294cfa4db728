/*
 * Holds a parsed HTTP request and reads its bearer token and JSON body.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace CydaRo.DJConnector.Windows.Services;

internal sealed record HttpRequest(string Method, string Path, Dictionary<string, string> Headers, byte[] Body)
{
    /// <summary>
    /// Yields the token only when the Authorization header splits into exactly two parts with a
    /// case-insensitive "Bearer" scheme, so "bearer abc" gives "abc" and a bare "Bearer" gives
    /// null.
    /// </summary>
    public string? BearerToken =>
        Headers.TryGetValue("Authorization", out var value) &&
        value.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries) is [var scheme, var token] &&
        scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase)
            ? token
            : null;

    /// <summary>
    /// Uses web defaults (camelCase names) and throws JsonException on an empty or malformed body.
    /// </summary>
    public T? ReadJson<T>() => JsonSerializer.Deserialize<T>(Body, new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    });
}
