namespace Pelrenia.Results
{
    /// <summary>
    /// Source-generated JSON serialization context.
    ///
    /// Optimized for:
    /// - strict unknown-field rejection
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
        NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
        UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pelrenia.Results.SizeOverlayRequest))]
    public sealed partial class SizeOverlayRequestJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
