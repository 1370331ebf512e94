#nullable enable
#pragma warning disable CS0618 // Suppress warnings about obsolete members in generated code.
#pragma warning disable CS0649 // Suppress warnings about uninitialized fields in partial types.

namespace Setup.Core.Serialization
{
    using System;
    using System.Buffers;
    using System.CodeDom.Compiler;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Provides JSON serialization logic for serializing and deserializing types annotated with <see cref="T:System.Text.Json.Serialization.JsonSerializableAttribute" />.
    /// </summary>
    [JsonSerializable(typeof(global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>))]
    [JsonSerializable(typeof(global::Setup.Core.Install.FrameworkReleaseDto))]
    [JsonSerializable(typeof(global::Setup.Core.Install.FrameworkPackageManifest))]
    [JsonSerializable(typeof(global::Setup.Core.Install.FrameworkManifestPayloadLayout))]
    [JsonSerializable(typeof(global::Setup.Core.Install.FrameworkManifestPayloadEntry))]
    [JsonSerializable(typeof(global::Setup.Core.Install.FrameworkVersionMarker))]
    [JsonSerializable(typeof(global::Setup.Core.Install.InstallManifest))]
    [JsonSerializable(typeof(global::Setup.Core.Install.InstallManifestService))]
    [JsonSerializable(typeof(global::Setup.Core.Install.InstallManifestService[]))]
    [JsonSerializable(typeof(global::Setup.Core.Install.InstallManifestNginx))]
    [JsonSerializable(typeof(global::Setup.Core.Install.InstallManifestIis))]
    [JsonSerializable(typeof(global::Setup.Core.Install.InstallManifestPorts))]
    [JsonSerializable(typeof(global::Setup.Core.Install.InstallManifestPaths))]
    [JsonSerializable(typeof(global::Setup.Core.Install.InstallManifestRegistration))]
    [JsonSerializable(typeof(global::Setup.Core.Install.StoreAppInstaller.CrpckManifestDto))]
    [JsonSerializable(typeof(global::Setup.Core.Install.StoreAppInstaller.BaseAppsResponse))]
    [JsonSerializable(typeof(global::Setup.Core.Install.StoreAppInstaller.InstallGrantDto))]
    [JsonSerializable(typeof(global::Setup.Core.Install.StoreAppInstaller.InstallRequestDto))]
    [JsonSerializable(typeof(global::Setup.Core.Install.StoreAppInstaller.InstallRequestWithVersionDto))]
    [JsonSerializable(typeof(global::Setup.Core.Install.StoreAppInstaller.Envelope<global::Setup.Core.Install.StoreAppInstaller.BaseAppsResponse>))]
    [JsonSerializable(typeof(global::Setup.Core.Install.StoreAppInstaller.Envelope<global::Setup.Core.Install.StoreAppInstaller.InstallGrantDto>))]
    [JsonSerializable(typeof(global::Setup.Core.Session.SessionData))]
    [JsonSerializable(typeof(global::Setup.Core.Session.SimpleSession.SessionEnvelope))]
    [JsonSerializable(typeof(global::Setup.Core.Webhook.InstanceRegistrationPayload))]
    [JsonSerializable(typeof(global::Setup.Core.Federation.FederationRegisterRequest))]
    [JsonSerializable(typeof(global::Setup.Core.Federation.FederationRegisterResponse))]
    [JsonSerializable(typeof(global::Setup.Core.Federation.FederationServiceInfo))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Setup.Core.Federation.FederationServiceInfo>))]
    [JsonSerializable(typeof(global::Setup.Core.Federation.FederationIdentityResponse))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Setup.Core.Webhook.PendingWebhook>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>))]
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    internal partial class SetupJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<bool>? _Boolean;
        private JsonTypeInfo<bool?>? _NullableBoolean;
        private JsonTypeInfo<global::Setup.Core.Federation.FederationIdentityResponse>? _FederationIdentityResponse;
        private JsonTypeInfo<global::Setup.Core.Federation.FederationRegisterRequest>? _FederationRegisterRequest;
        private JsonTypeInfo<global::Setup.Core.Federation.FederationRegisterResponse>? _FederationRegisterResponse;
        private JsonTypeInfo<global::Setup.Core.Federation.FederationServiceInfo>? _FederationServiceInfo;
        private JsonTypeInfo<global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>>? _FrameworkEnvelopeFrameworkReleaseDto;
        private JsonTypeInfo<global::Setup.Core.Install.FrameworkManifestBuildMetadata>? _FrameworkManifestBuildMetadata;
        private JsonTypeInfo<global::Setup.Core.Install.FrameworkManifestChecksum>? _FrameworkManifestChecksum;
        private JsonTypeInfo<global::Setup.Core.Install.FrameworkManifestCompatibility>? _FrameworkManifestCompatibility;
        private JsonTypeInfo<global::Setup.Core.Install.FrameworkManifestNuGetPackage>? _FrameworkManifestNuGetPackage;
        private JsonTypeInfo<global::Setup.Core.Install.FrameworkManifestPayloadEntry>? _FrameworkManifestPayloadEntry;
        private JsonTypeInfo<global::Setup.Core.Install.FrameworkManifestPayloadLayout>? _FrameworkManifestPayloadLayout;
        private JsonTypeInfo<global::Setup.Core.Install.FrameworkPackageManifest>? _FrameworkPackageManifest;
        private JsonTypeInfo<global::Setup.Core.Install.FrameworkReleaseDto>? _FrameworkReleaseDto;
        private JsonTypeInfo<global::Setup.Core.Install.FrameworkVersionMarker>? _FrameworkVersionMarker;
        private JsonTypeInfo<global::Setup.Core.Install.InstallManifest>? _InstallManifest;
        private JsonTypeInfo<global::Setup.Core.Install.InstallManifestIis>? _InstallManifestIis;
        private JsonTypeInfo<global::Setup.Core.Install.InstallManifestNginx>? _InstallManifestNginx;
        private JsonTypeInfo<global::Setup.Core.Install.InstallManifestPaths>? _InstallManifestPaths;
        private JsonTypeInfo<global::Setup.Core.Install.InstallManifestPorts>? _InstallManifestPorts;
        private JsonTypeInfo<global::Setup.Core.Install.InstallManifestRegistration>? _InstallManifestRegistration;
        private JsonTypeInfo<global::Setup.Core.Install.InstallManifestService>? _InstallManifestService;
        private JsonTypeInfo<global::Setup.Core.Install.InstallManifestService[]>? _InstallManifestServiceArray;
        private JsonTypeInfo<global::Setup.Core.Install.StoreAppInstaller.BaseAppDto>? _BaseAppDto;
        private JsonTypeInfo<global::Setup.Core.Install.StoreAppInstaller.BaseAppsResponse>? _BaseAppsResponse;
        private JsonTypeInfo<global::Setup.Core.Install.StoreAppInstaller.ChecksumDto>? _ChecksumDto;
        private JsonTypeInfo<global::Setup.Core.Install.StoreAppInstaller.CrpckManifestDto>? _CrpckManifestDto;
        private JsonTypeInfo<global::Setup.Core.Install.StoreAppInstaller.Envelope<global::Setup.Core.Install.StoreAppInstaller.BaseAppsResponse>>? _EnvelopeBaseAppsResponse;
        private JsonTypeInfo<global::Setup.Core.Install.StoreAppInstaller.Envelope<global::Setup.Core.Install.StoreAppInstaller.InstallGrantDto>>? _EnvelopeInstallGrantDto;
        private JsonTypeInfo<global::Setup.Core.Install.StoreAppInstaller.InstallGrantDto>? _InstallGrantDto;
        private JsonTypeInfo<global::Setup.Core.Install.StoreAppInstaller.InstallRequestDto>? _InstallRequestDto;
        private JsonTypeInfo<global::Setup.Core.Install.StoreAppInstaller.InstallRequestWithVersionDto>? _InstallRequestWithVersionDto;
        private JsonTypeInfo<global::Setup.Core.Session.SessionData>? _SessionData;
        private JsonTypeInfo<global::Setup.Core.Session.SimpleSession.SessionEnvelope>? _SessionEnvelope;
        private JsonTypeInfo<global::Setup.Core.Webhook.InstanceRegistrationPayload>? _InstanceRegistrationPayload;
        private JsonTypeInfo<global::Setup.Core.Webhook.PendingWebhook>? _PendingWebhook;
        private JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, JsonElement>>? _DictionaryStringJsonElement;
        private JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>? _DictionaryStringString;
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Federation.FederationServiceInfo>>? _ListFederationServiceInfo;
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestNuGetPackage>>? _ListFrameworkManifestNuGetPackage;
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestPayloadEntry>>? _ListFrameworkManifestPayloadEntry;
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.StoreAppInstaller.BaseAppDto>>? _ListBaseAppDto;
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Webhook.PendingWebhook>>? _ListPendingWebhook;
        private JsonTypeInfo<global::System.DateTime>? _DateTime;
        private JsonTypeInfo<global::System.DateTime?>? _NullableDateTime;
        private JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
        private JsonTypeInfo<global::System.Guid>? _Guid;
        private JsonTypeInfo<global::System.Text.Json.JsonElement>? _JsonElement;
        private JsonTypeInfo<int>? _Int32;
        private JsonTypeInfo<long>? _Int64;
        private JsonTypeInfo<string>? _String;
        private JsonTypeInfo<string[]>? _StringArray;

        /// <inheritdoc/>
        public JsonTypeInfo<bool> Boolean
        {
            get => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }

        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <inheritdoc/>
        public JsonTypeInfo<bool?> NullableBoolean
        {
            get => _NullableBoolean ??= (JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));
        }

        private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out JsonTypeInfo<bool?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <inheritdoc/>
        public JsonTypeInfo<global::Setup.Core.Federation.FederationIdentityResponse> FederationIdentityResponse
        {
            get => _FederationIdentityResponse ??= (JsonTypeInfo<global::Setup.Core.Federation.FederationIdentityResponse>)Options.GetTypeInfo(typeof(global::Setup.Core.Federation.FederationIdentityResponse));
        }

        private JsonTypeInfo<global::Setup.Core.Federation.FederationIdentityResponse> Create_FederationIdentityResponse(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Setup.Core.Federation.FederationIdentityResponse>(options, out JsonTypeInfo<global::Setup.Core.Federation.FederationIdentityResponse> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Setup.Core.Federation.FederationIdentityResponse> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Setup.Core.Federation.FederationIdentityResponse(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FederationIdentityResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Setup.Core.Federation.FederationIdentityResponse).GetConstructor(InstanceMemberBindingFlags, binder: null, global::System.Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = FederationIdentityResponseSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Setup.Core.Federation.FederationIdentityResponse>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] FederationIdentityResponsePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[7];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Federation.FederationIdentityResponse),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Federation.FederationIdentityResponse)obj).Product,
                Setter = static (obj, value) => ((global::Setup.Core.Federation.FederationIdentityResponse)obj).Product = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Product",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Federation.FederationIdentityResponse).GetProperty("Product", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Federation.FederationIdentityResponse),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Federation.FederationIdentityResponse)obj).Role,
                Setter = static (obj, value) => ((global::Setup.Core.Federation.FederationIdentityResponse)obj).Role = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Role",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Federation.FederationIdentityResponse).GetProperty("Role", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Federation.FederationIdentityResponse),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Federation.FederationIdentityResponse)obj).InstanceName,
                Setter = static (obj, value) => ((global::Setup.Core.Federation.FederationIdentityResponse)obj).InstanceName = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InstanceName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Federation.FederationIdentityResponse).GetProperty("InstanceName", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Federation.FederationIdentityResponse),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Federation.FederationIdentityResponse)obj).InstanceId,
                Setter = static (obj, value) => ((global::Setup.Core.Federation.FederationIdentityResponse)obj).InstanceId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InstanceId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Federation.FederationIdentityResponse).GetProperty("InstanceId", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<Type>(), modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Federation.FederationIdentityResponse),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Federation.FederationIdentityResponse)obj).FrameworkVersion,
                Setter = static (obj, value) => ((global::Setup.Core.Federation.FederationIdentityResponse)obj).FrameworkVersion = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FrameworkVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Federation.FederationIdentityResponse).GetProperty("FrameworkVersion", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<Type>(), modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Federation.FederationIdentityResponse),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Federation.FederationIdentityResponse)obj).ApiVersion,
                Setter = static (obj, value) => ((global::Setup.Core.Federation.FederationIdentityResponse)obj).ApiVersion = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ApiVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Federation.FederationIdentityResponse).GetProperty("ApiVersion", InstanceMemberBindingFlags, binder: null, typeof(int), global::System.Array.Empty<Type>(), modifiers: null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Federation.FederationIdentityResponse),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Federation.FederationIdentityResponse)obj).ManagementUiPort,
                Setter = static (obj, value) => ((global::Setup.Core.Federation.FederationIdentityResponse)obj).ManagementUiPort = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ManagementUiPort",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Federation.FederationIdentityResponse).GetProperty("ManagementUiPort", InstanceMemberBindingFlags, binder: null, typeof(int), global::System.Array.Empty<Type>(), modifiers: null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            return properties;
        }

        private void FederationIdentityResponseSerializeHandler(Utf8JsonWriter writer, global::Setup.Core.Federation.FederationIdentityResponse? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_Product, value.Product);
            writer.WriteString(PropName_Role, value.Role);
            writer.WriteString(PropName_InstanceName, value.InstanceName);
            writer.WriteString(PropName_InstanceId, value.InstanceId);
            writer.WriteString(PropName_FrameworkVersion, value.FrameworkVersion);
            writer.WriteNumber(PropName_ApiVersion, value.ApiVersion);
            writer.WriteNumber(PropName_ManagementUiPort, value.ManagementUiPort);
            writer.WriteEndObject();
        }

        /// <inheritdoc/>
        public JsonTypeInfo<global::Setup.Core.Federation.FederationRegisterRequest> FederationRegisterRequest
        {
            get => _FederationRegisterRequest ??= (JsonTypeInfo<global::Setup.Core.Federation.FederationRegisterRequest>)Options.GetTypeInfo(typeof(global::Setup.Core.Federation.FederationRegisterRequest));
        }
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;
    }
}
#pragma warning restore CS0618
#pragma warning restore CS0649
