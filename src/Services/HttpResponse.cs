/*
 * Builds a raw HTTP/1.1 response from a status line, fixed no-cache headers and a byte body. Json
 * serializes any value to camelCase UTF-8 JSON.
 */
using System.Text;
using System.Text.Json;

namespace CydaRo.DJConnector.Windows.Services;

internal sealed record HttpResponse(int Status, string Reason, string ContentType, byte[] Body)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public byte[] Encode()
    {
        // Content-Length uses Body's byte count, which UTF-8 text may not match in characters.
        var header = $"HTTP/1.1 {Status} {Reason}\r\nContent-Type: {ContentType}\r\nContent-Length: {Body.Length}\r\nCache-Control: no-cache, no-store, must-revalidate\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n";
        return Encoding.UTF8.GetBytes(header).Concat(Body).ToArray();
    }

    /// <summary>
    /// Unlisted codes, such as 500, get the reason "Error".
    /// </summary>
    public static HttpResponse Json(int status, object value) => new(
        status,
        status switch { 200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found", _ => "Error" },
        "application/json; charset=utf-8",
        JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions));
}
