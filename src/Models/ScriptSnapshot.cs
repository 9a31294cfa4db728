/*
 * Immutable pairing of script text with a long revision number.
 */
namespace CydaRo.DJConnector.Windows.Models;

public sealed record ScriptSnapshot(string Text, long Revision);
