using System.Collections.Generic;
using System.Text.Json.Serialization;
using Setup.Core.Federation;
using Setup.Core.Install;
using Setup.Core.Install.StoreAppInstaller;
using Setup.Core.Session;
using Setup.Core.Session.SimpleSession;
using Setup.Core.Webhook;

namespace Setup.Core.Serialization;

// Source-generated metadata for every JSON wire type Setup.Core actually serializes or
// deserializes.
[JsonSerializable(typeof(FrameworkEnvelope<FrameworkReleaseDto>))]
[JsonSerializable(typeof(FrameworkReleaseDto))]
[JsonSerializable(typeof(FrameworkPackageManifest))]
[JsonSerializable(typeof(FrameworkManifestPayloadLayout))]
[JsonSerializable(typeof(FrameworkManifestPayloadEntry))]
[JsonSerializable(typeof(FrameworkVersionMarker))]
[JsonSerializable(typeof(InstallManifest))]
[JsonSerializable(typeof(InstallManifestService))]
[JsonSerializable(typeof(InstallManifestService[]))]
[JsonSerializable(typeof(InstallManifestNginx))]
[JsonSerializable(typeof(InstallManifestIis))]
[JsonSerializable(typeof(InstallManifestPorts))]
[JsonSerializable(typeof(InstallManifestPaths))]
[JsonSerializable(typeof(InstallManifestRegistration))]
[JsonSerializable(typeof(CrpckManifestDto))]
[JsonSerializable(typeof(BaseAppsResponse))]
[JsonSerializable(typeof(InstallGrantDto))]
[JsonSerializable(typeof(InstallRequestDto))]
[JsonSerializable(typeof(InstallRequestWithVersionDto))]
[JsonSerializable(typeof(Envelope<BaseAppsResponse>))]
[JsonSerializable(typeof(Envelope<InstallGrantDto>))]
[JsonSerializable(typeof(SessionData))]
[JsonSerializable(typeof(SessionEnvelope))]
[JsonSerializable(typeof(InstanceRegistrationPayload))]
[JsonSerializable(typeof(FederationRegisterRequest))]
[JsonSerializable(typeof(FederationRegisterResponse))]
[JsonSerializable(typeof(FederationServiceInfo))]
[JsonSerializable(typeof(List<FederationServiceInfo>))]
[JsonSerializable(typeof(FederationIdentityResponse))]
[JsonSerializable(typeof(List<PendingWebhook>))]
[JsonSerializable(typeof(Dictionary<string, System.Text.Json.JsonElement>))]
internal partial class SetupJsonContext : JsonSerializerContext
{
}
