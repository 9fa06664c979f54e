using System.Text.Json.Serialization;

namespace Pelrenia.Results;

/// <summary>
/// Source-generated JSON context of the size-distribution record: one line each, NaN allowed.
/// </summary>
[JsonSourceGenerationOptions(NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(SizeDistributionRecord))]
public sealed partial class SizeDistributionJsonContext : JsonSerializerContext
{
}
