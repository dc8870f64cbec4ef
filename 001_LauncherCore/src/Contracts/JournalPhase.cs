/*
 * Phases of the journal, written to JSON by name rather than number.
 */
using System.Text.Json.Serialization;

namespace Launcher.Core.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<JournalPhase>))]
public enum JournalPhase
{
    Prepared,
    RollbackCaptured,
    Applying,
    Verified,
    Committed
}
