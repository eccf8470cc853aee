using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaLor.Updater;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Api.Ask))]
[JsonSerializable(typeof(Api.Answer))]
[JsonSerializable(typeof(Api.Outcome))]
[JsonSerializable(typeof(Api.Crash))]
internal sealed partial class UpdaterJson : JsonSerializerContext;
