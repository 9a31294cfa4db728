/*
 * Immutable pairing of an update-check message with a download URL string.
 */
namespace CydaRo.DJConnector.Windows.Models;

public sealed record UpdateCheckResult(string Message, string DownloadUrl);
