/*
 * Provides System.Text.Json metadata and direct-write serializers for a pending webhook record and
 * for several dictionary and list shapes, as one part of a partial JsonSerializerContext that also
 * acts as a type-info resolver. Each public type-info property caches the first result of
 * Options.GetTypeInfo for its type. The Create_ methods build collection metadata: they either
 * take a converter registered on the options, or pair an object creator used when reading with a
 * handler used when writing. Write handlers nest: each list handler loops over its elements and
 * calls the per-element handler, and the pending webhook handler calls the payload handler, so a
 * whole list is written in one pass over the writer. The pending webhook property array serves the
 * slower metadata-driven path.
 */
#pragma warning disable CS0108
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS1591
#nullable enable

namespace Setup.Core.Serialization;

#nullable enable
internal partial class SetupJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds metadata for the three members of PendingWebhook in a fixed slot order: Payload, then
    /// Attempt, then NextAt. Each entry carries static getter and setter lambdas that cast the
    /// boxed object to PendingWebhook, so no reflection is needed to read or write values. This
    /// path is used when a direct-write handler cannot be applied, and whenever JSON is read into a
    /// new PendingWebhook. The options are passed in so that each JsonPropertyInfo is bound to the
    /// same naming policy and converters as the caller.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PendingWebhookPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The length of 3 must equal the number of slots filled below. A member added to
        // PendingWebhook needs a longer array and a new slot here; without them the metadata path
        // neither reads nor writes that member.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
        
        // Describes Payload, whose type is InstanceRegistrationPayload. Converter is null, so the
        // options choose the converter for that type. JsonPropertyName is null, so the JSON name
        // comes from PropertyName after any naming policy on the options is applied.
        // AttributeProviderFactory looks the property up by name, type and an empty index list
        // only when attributes are asked for, which keeps reflection off the normal path.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Setup.Core.Webhook.InstanceRegistrationPayload>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Setup.Core.Webhook.PendingWebhook),
            Converter = null,
            Getter = static obj => ((global::Setup.Core.Webhook.PendingWebhook)obj).Payload,
            Setter = static (obj, value) => ((global::Setup.Core.Webhook.PendingWebhook)obj).Payload = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Payload",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Setup.Core.Webhook.PendingWebhook).GetProperty("Payload", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Setup.Core.Webhook.InstanceRegistrationPayload), global::System.Array.Empty<global::System.Type>(), null)
        };

        // CreatePropertyInfo turns the plain description into a JsonPropertyInfo tied to these
        // options. Until this call the values are only data and take no part in serialization.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Only Payload is a reference type, so only it is marked as non-nullable for both get and
        // set. When the options respect nullable annotations, the library can then reject a null
        // Payload on write or on read; Attempt and NextAt are value types and need no such flag.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // Describes Attempt as an int. NumberHandling is null, so the setting on the options
        // applies; with AllowReadingFromString, for example, a JSON string "3" would be read as
        // the number 3 through this setter.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Setup.Core.Webhook.PendingWebhook),
            Converter = null,
            Getter = static obj => ((global::Setup.Core.Webhook.PendingWebhook)obj).Attempt,
            Setter = static (obj, value) => ((global::Setup.Core.Webhook.PendingWebhook)obj).Attempt = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Attempt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Setup.Core.Webhook.PendingWebhook).GetProperty("Attempt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
        };

        // Attempt gets no nullability flags because an int can never hold null.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

        // Describes NextAt as a DateTimeOffset. It has no custom converter, so the options'
        // default DateTimeOffset handling parses the JSON string, and the offset is kept in the
        // value that is set.
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Setup.Core.Webhook.PendingWebhook),
            Converter = null,
            Getter = static obj => ((global::Setup.Core.Webhook.PendingWebhook)obj).NextAt,
            Setter = static (obj, value) => ((global::Setup.Core.Webhook.PendingWebhook)obj).NextAt = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "NextAt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Setup.Core.Webhook.PendingWebhook).GetProperty("NextAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null)
        };

        // The last slot is filled. The slot index decides the order in which the metadata path
        // writes the members.
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

        // The caller owns the returned array; it is built fresh on each call and is not cached
        // here.
        return properties;
    }

    /// <summary>
    /// Writes a PendingWebhook straight to the writer without going through property metadata, in
    /// the same member order as the metadata path. The payload is written as a nested value through
    /// its own handler, so the output is one object that contains the payload's JSON under the
    /// first property name.
    /// </summary>
    private void PendingWebhookSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Setup.Core.Webhook.PendingWebhook? value)
    {
        // A null record, such as a null entry inside a pending webhook list, becomes a JSON null
        // and not an empty object. The writer stays valid for the next array element.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Only the property name is written here. The payload handler must then write exactly one
        // JSON value, or the writer is left with a name that has no value.
        writer.WritePropertyName(PropName_Payload);
        InstanceRegistrationPayloadSerializeHandler(writer, value.Payload);
        // Attempt is written as a JSON number with no quotes; a value of 2 appears as 2, not "2".
        writer.WriteNumber(PropName_Attempt, value.Attempt);
        // The Utf8JsonWriter overload for DateTimeOffset writes an ISO 8601 string that includes
        // the offset, so the offset survives a round trip through NextAt.
        writer.WriteString(PropName_NextAt, value.NextAt);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Type info for string-keyed dictionaries of raw JsonElement values. The ??= stores the first
    /// resolved instance, and later reads return the cached one without a second lookup.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> DictionaryStringJsonElement
    {
        get => _DictionaryStringJsonElement ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>));
    }

    /// <summary>
    /// Returns the type info for Dictionary&lt;string, JsonElement&gt;. A converter registered on
    /// the options for this exact type takes precedence. Otherwise the method builds dictionary
    /// metadata whose creator makes an empty dictionary for reading and whose write handler is the
    /// method below.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> Create_DictionaryStringJsonElement(global::System.Text.Json.JsonSerializerOptions options)
    {
        // TryGetTypeInfoForRuntimeCustomConverter returns true when the options carry a converter
        // for the type. In that case the built-in metadata below is skipped entirely.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>()
            {
                // ObjectCreator gives the reader a fresh, empty dictionary to fill with each
                // property it parses.
                ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>(),
                SerializeHandler = DictionaryStringJsonElementSerializeHandler
            };

            // CreateDictionaryInfo takes string as the key type and JsonElement as the value type,
            // which tells the library how to read keys and values when it deserializes.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>, string, global::System.Text.Json.JsonElement>(options, objectInfo);
            // A null NumberHandling means the collection follows the setting on the options.
            jsonTypeInfo.NumberHandling = null;
        }

        // Both branches end here, so a converter-backed type info is also marked as coming from
        // this context. The options use that mark to tie the metadata back to its resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes each entry as a property of one JSON object. For example, a dictionary with key "a"
    /// holding the element 1 becomes {"a":1}, and an empty dictionary becomes {}.
    /// </summary>
    private void DictionaryStringJsonElementSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        // Entries are written in the dictionary's enumeration order. A Dictionary cannot hold
        // duplicate keys, so the object never repeats a name.
        foreach (global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.JsonElement> entry in value)
        {
            // The key is written exactly as stored; no dictionary key naming policy is applied on
            // this path.
            writer.WritePropertyName(entry.Key);
            // Each value goes through the context's JsonElement type info, which writes the
            // element's JSON as it stands, whether it is an object, an array or a primitive.
            global::System.Text.Json.JsonSerializer.Serialize(writer, entry.Value, JsonElement);
        }

        writer.WriteEndObject();
    }
    /// <summary>
    /// Cached type info for Dictionary&lt;string, string&gt;, filled on first access in the same
    /// way as the other properties.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> DictionaryStringString
    {
        get => _DictionaryStringString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, string>));
    }

    /// <summary>
    /// Builds dictionary metadata for string-to-string maps unless the options supply a converter
    /// for that type. Either way the result is marked as belonging to this context.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> Create_DictionaryStringString(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>>()
            {
                ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, string>(),
                SerializeHandler = DictionaryStringStringSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, string>, string, string>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes a string map as a flat JSON object; for example, a key "k" with the value "v" becomes
    /// {"k":"v"}.
    /// </summary>
    private void DictionaryStringStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, string>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        foreach (global::System.Collections.Generic.KeyValuePair<string, string> entry in value)
        {
            // Utf8JsonWriter.WriteString writes a JSON null for a null value, so an entry whose
            // value is null appears as "k":null instead of being dropped.
            writer.WriteString(entry.Key, entry.Value);
        }

        writer.WriteEndObject();
    }
    /// <summary>
    /// Cached type info for lists of FederationServiceInfo. The cast is valid because GetTypeInfo
    /// is asked for exactly this list type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Federation.FederationServiceInfo>> ListFederationServiceInfo
    {
        get => _ListFederationServiceInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Federation.FederationServiceInfo>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Setup.Core.Federation.FederationServiceInfo>));
    }

    /// <summary>
    /// Builds list metadata for FederationServiceInfo. CreateListInfo uses the creator to start
    /// with an empty list when reading and appends the items as they are parsed.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Federation.FederationServiceInfo>> Create_ListFederationServiceInfo(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Setup.Core.Federation.FederationServiceInfo>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Federation.FederationServiceInfo>> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Setup.Core.Federation.FederationServiceInfo>>()
            {
                ObjectCreator = static () => new global::System.Collections.Generic.List<global::Setup.Core.Federation.FederationServiceInfo>(),
                SerializeHandler = ListFederationServiceInfoSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Setup.Core.Federation.FederationServiceInfo>, global::Setup.Core.Federation.FederationServiceInfo>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes the list as a JSON array with one element per item, in index order. An empty list
    /// becomes [], and a null list becomes null.
    /// </summary>
    private void ListFederationServiceInfoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Setup.Core.Federation.FederationServiceInfo>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();

        // The loop indexes by Count rather than using an enumerator, so it reads Count on every
        // step. Changing the list while it is being written alters what gets written.
        for (int i = 0; i < value.Count; i++)
        {
            FederationServiceInfoSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }
    /// <summary>
    /// Cached type info for lists of FrameworkManifestNuGetPackage.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestNuGetPackage>> ListFrameworkManifestNuGetPackage
    {
        get => _ListFrameworkManifestNuGetPackage ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestNuGetPackage>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestNuGetPackage>));
    }

    /// <summary>
    /// Prefers a converter on the options for this list type. Otherwise it builds list metadata
    /// whose write side is the handler below.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestNuGetPackage>> Create_ListFrameworkManifestNuGetPackage(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestNuGetPackage>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestNuGetPackage>> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestNuGetPackage>>()
            {
                ObjectCreator = static () => new global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestNuGetPackage>(),
                SerializeHandler = ListFrameworkManifestNuGetPackageSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestNuGetPackage>, global::Setup.Core.Install.FrameworkManifestNuGetPackage>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes a JSON array with each package written by its element handler. A null list becomes a
    /// JSON null, not an empty array.
    /// </summary>
    private void ListFrameworkManifestNuGetPackageSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestNuGetPackage>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();

        for (int i = 0; i < value.Count; i++)
        {
            FrameworkManifestNuGetPackageSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }
    /// <summary>
    /// Cached type info for lists of FrameworkManifestPayloadEntry.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestPayloadEntry>> ListFrameworkManifestPayloadEntry
    {
        get => _ListFrameworkManifestPayloadEntry ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestPayloadEntry>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestPayloadEntry>));
    }

    /// <summary>
    /// Builds list metadata for FrameworkManifestPayloadEntry. NumberHandling is left to the
    /// options and the resolver mark is set on both branches.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestPayloadEntry>> Create_ListFrameworkManifestPayloadEntry(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestPayloadEntry>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestPayloadEntry>> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestPayloadEntry>>()
            {
                ObjectCreator = static () => new global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestPayloadEntry>(),
                SerializeHandler = ListFrameworkManifestPayloadEntrySerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestPayloadEntry>, global::Setup.Core.Install.FrameworkManifestPayloadEntry>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes every entry in index order inside one array; two entries produce an array of two
    /// values.
    /// </summary>
    private void ListFrameworkManifestPayloadEntrySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Setup.Core.Install.FrameworkManifestPayloadEntry>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();

        for (int i = 0; i < value.Count; i++)
        {
            FrameworkManifestPayloadEntrySerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }
    /// <summary>
    /// Cached type info for lists of StoreAppInstaller.BaseAppDto.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.StoreAppInstaller.BaseAppDto>> ListBaseAppDto
    {
        get => _ListBaseAppDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.StoreAppInstaller.BaseAppDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Setup.Core.Install.StoreAppInstaller.BaseAppDto>));
    }

    /// <summary>
    /// Builds list metadata for BaseAppDto lists, or returns the converter-backed info when the
    /// options register one for this list type.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.StoreAppInstaller.BaseAppDto>> Create_ListBaseAppDto(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Setup.Core.Install.StoreAppInstaller.BaseAppDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.StoreAppInstaller.BaseAppDto>> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Setup.Core.Install.StoreAppInstaller.BaseAppDto>>()
            {
                ObjectCreator = static () => new global::System.Collections.Generic.List<global::Setup.Core.Install.StoreAppInstaller.BaseAppDto>(),
                SerializeHandler = ListBaseAppDtoSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Setup.Core.Install.StoreAppInstaller.BaseAppDto>, global::Setup.Core.Install.StoreAppInstaller.BaseAppDto>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes the list as an array and hands each item to BaseAppDtoSerializeHandler, which writes
    /// one JSON value per item.
    /// </summary>
    private void ListBaseAppDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Setup.Core.Install.StoreAppInstaller.BaseAppDto>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();

        for (int i = 0; i < value.Count; i++)
        {
            BaseAppDtoSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }
    /// <summary>
    /// Cached type info for lists of PendingWebhook, the shape used to hold several pending records
    /// in one JSON array.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Webhook.PendingWebhook>> ListPendingWebhook
    {
        get => _ListPendingWebhook ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Webhook.PendingWebhook>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Setup.Core.Webhook.PendingWebhook>));
    }

    /// <summary>
    /// Builds list metadata for PendingWebhook lists. On read the library fills a new list and
    /// creates each element from the PendingWebhook metadata, which includes the property array
    /// built above.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Webhook.PendingWebhook>> Create_ListPendingWebhook(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Setup.Core.Webhook.PendingWebhook>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Setup.Core.Webhook.PendingWebhook>> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Setup.Core.Webhook.PendingWebhook>>()
            {
                ObjectCreator = static () => new global::System.Collections.Generic.List<global::Setup.Core.Webhook.PendingWebhook>(),
                SerializeHandler = ListPendingWebhookSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Setup.Core.Webhook.PendingWebhook>, global::Setup.Core.Webhook.PendingWebhook>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes pending records as an array. For example, a list holding one record and then a null
    /// produces an array of that record's object followed by null, because the element handler
    /// writes null itself.
    /// </summary>
    private void ListPendingWebhookSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Setup.Core.Webhook.PendingWebhook>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();

        for (int i = 0; i < value.Count; i++)
        {
            PendingWebhookSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }
    /// <summary>
    /// Cached type info for DateTime, resolved through the options on first access like the
    /// collection properties.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> DateTime
    {
        get => _DateTime ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime>)Options.GetTypeInfo(typeof(global::System.DateTime));
    }
}
