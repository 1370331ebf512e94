using System.Text.Json.Serialization;

namespace Setup.Core.Services.Idm;

// Source-generated metadata for the revocation list that IdmKeyRefreshClient reads.
[JsonSerializable(typeof(IdmRevocationResponse))]
internal partial class IdmRevocationJsonContext : JsonSerializerContext
{
}
