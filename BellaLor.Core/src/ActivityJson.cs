namespace BellaLor.Core
{
    [System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true)]
    [System.Text.Json.Serialization.JsonSerializableAttribute(typeof(BellaLor.Core.Activity))]
    internal sealed partial class ActivityJson : System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
