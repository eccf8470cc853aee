using System.Text.Json.Serialization;

namespace BellaLor.Updating;

/// <summary>
/// The one shape of the state files, compiled into the app and the updater alike, so what one
/// writes the other reads.
/// </summary>
[JsonSerializable(typeof(UpdaterSnapshot))]
[JsonSerializable(typeof(AppSnapshot))]
[JsonSerializable(typeof(CheckRequest))]
internal sealed partial class UpdateJson : JsonSerializerContext;
