/*
 * Describes to System.Text.Json how to read and write every member of ZenviVia.Core.Invoice, as a
 * 44-entry JsonPropertyInfo array the serializer walks for each invoice. Each entry is built in
 * two steps. First a JsonPropertyInfoValues<T> record holds typed getter and setter delegates, the
 * JSON name, the ignore rule and a lazy attribute lookup. Then
 * JsonMetadataServices.CreatePropertyInfo binds that record to the caller's options. Non-nullable
 * reference members get their nullability flags cleared afterwards. Of the 44 members, 26
 * round-trip, 14 have no setter and are only written, and 4 are ignored outright.
 */
#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS8765 // Nullability of type of parameter doesn't match overridden member (possibly because of nullability attributes).
namespace ZenviVia.Services
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    internal sealed partial class DataServiceDefaultJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the member table for Invoice against one JsonSerializerOptions instance. Each
        /// call allocates fresh JsonPropertyInfo objects, and every one is created with the options
        /// passed in, so the returned array is tied to those options; nothing is cached inside this
        /// method. Each block has one of three shapes: stored with a setter, getter-only, or
        /// ignored with no accessors. A new Invoice member is added by copying a block of the
        /// matching shape, pointing it at the new property and giving it the next free slot.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] InvoicePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Length 44 covers slots 0 through 43, and each is filled exactly once below. A new
            // member needs this number raised along with its slot, and a slot left unfilled would
            // stay null in the array the serializer reads. No entry sets an explicit order value,
            // so slot order is the order in which keys are written: Id first, NeedsDepositMatch
            // last.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[44];
            // Id is a stored string with both getter and setter, so it is written on serialization
            // and assigned on deserialization. IsProperty marks a C# property rather than a field,
            // and public non-virtual access needs no special handling. A null Converter lets the
            // string converter come from the options or this context. The default IgnoreCondition
            // leaves the choice of omitting null or default values to the options'
            // DefaultIgnoreCondition. No JsonInclude attribute and no extension-data dictionary
            // are involved, so Id is an ordinary named key.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // The getter casts the boxed object to Invoice and reads Id through a delegate
                // rather than through reflection; an object of any other type throws
                // InvalidCastException. The setter assigns straight to Id, so any logic in that
                // setter runs during reading. The attribute factory runs only when the attributes
                // are asked for. It searches public and non-public instance members for a property
                // named Id, typed exactly string and taking no index parameters, and returns null
                // if none matches.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).Id,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).Id = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // CreatePropertyInfo turns the description into a JsonPropertyInfo<string> bound to
            // options. With no JsonPropertyName given, the key is PropertyName passed through the
            // options' naming policy: no policy writes "Id", while a camel-case policy writes
            // "id". The default NumberHandling likewise leaves number rules to the options.
            var property0 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Id is declared non-nullable, so both flags are cleared. They only take effect when
            // the options respect nullable annotations. In that case, writing an invoice whose Id
            // is null, or reading {"Id": null}, throws JsonException. With that setting off, a
            // null Id still passes through in both directions.
            property0.IsGetNullable = false;
            // IsSetNullable governs reading only. Clearing it does not make the key required, so a
            // JSON object with no Id key leaves Id at whatever value the Invoice already held.
            property0.IsSetNullable = false;
            // Slot 0, so Id is the first key written for each invoice.
            properties[0] = property0;
            // Kind is another stored non-nullable string. No converter or enum mapping is
            // attached, so whatever text Invoice holds is written, and any string read from JSON
            // is handed to the setter unchanged.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // The attribute lookup matches on name and exact type, so it finds Kind only while
                // Kind is declared as string.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).Kind,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).Kind = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property1 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // The flags are set right after creation, before the entry joins a type's metadata.
            // Once that metadata is in use, the entry is locked and further changes throw
            // InvalidOperationException.
            property1.IsGetNullable = false;
            property1.IsSetNullable = false;
            properties[1] = property1;
            // Number is an int, a value type, so no nullability flags follow its creation: it can
            // never hold null, and a JSON null for it fails on read. With NumberHandling left at
            // its default, it is written as a bare JSON number. A quoted value such as "42" is
            // accepted only if the options allow reading numbers from strings. A number beyond
            // Int32 range, such as 3000000000, fails on read, as does a fraction such as 4.5.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                // The typed getter and setter exchange an int directly with the converter, so the
                // value is not boxed on its way in or out. The attribute lookup asks for a
                // property of exactly type int.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).Number,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).Number = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Number",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("Number", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Value-typed entries are created and stored in one statement because there is no
            // nullability flag to adjust: an int can never be null.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);
            // ClientId, ClientName and ClientDetails are stored non-nullable strings built exactly
            // like Id. Each JSON key matches its C# name. If the JSON uses a different key name,
            // for example after a member is renamed in Invoice, that member is left untouched on
            // read. An unknown key is skipped unless the options disallow unmapped members.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).ClientId,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).ClientId = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ClientId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("ClientId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property3 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            property3.IsGetNullable = false;
            property3.IsSetNullable = false;
            properties[3] = property3;
            // ClientName is the second of the three client strings; its entry differs from
            // ClientId's only in the property it reads and writes.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).ClientName,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).ClientName = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ClientName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("ClientName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property4 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            property4.IsGetNullable = false;
            property4.IsSetNullable = false;
            properties[4] = property4;
            // ClientDetails is a single string member. Any structure inside the text is opaque to
            // the serializer, which writes it as one escaped JSON string and reads it back the
            // same way.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).ClientDetails,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).ClientDetails = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ClientDetails",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("ClientDetails", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property5 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            property5.IsGetNullable = false;
            property5.IsSetNullable = false;
            properties[5] = property5;
            // IssueDate is a stored, non-nullable DateTime, so it is written for every invoice and
            // a JSON null for it fails on read. It is written as ISO 8601 text whose suffix
            // follows the value's Kind: Utc adds Z, Local adds the local offset, and Unspecified
            // adds none. On read, Z gives a Utc value, an offset is converted to local time, and
            // no suffix gives Unspecified.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                // The attribute lookup matches a property typed exactly DateTime; it would not
                // find a DateTime? or DateTimeOffset property of the same name.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).IssueDate,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).IssueDate = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IssueDate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("IssueDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info6);
            // DueDate is a Nullable<DateTime>, so null is a legal value. It is written as
            // "DueDate": null unless the options skip nulls, and a JSON null reads back as null.
            // As a value type it needs no nullability flags, and the date text follows the same
            // ISO 8601 rules as IssueDate.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).DueDate,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).DueDate = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DueDate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("DueDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime?), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Nullable value types are stored straight away: Nullable<DateTime> already allows
            // null, so there is no flag to clear.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime?>(options, info7);
            // Reference repeats the stored non-nullable string pattern. Its two flags are cleared
            // after creation in the same way as Id's.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).Reference,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).Reference = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Reference",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("Reference", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property8 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info8);
            property8.IsGetNullable = false;
            property8.IsSetNullable = false;
            properties[8] = property8;
            // Terms is a stored non-nullable string. Its slot, 9, places it right after Reference
            // in the output.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).Terms,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).Terms = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Terms",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("Terms", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property9 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info9);
            property9.IsGetNullable = false;
            property9.IsSetNullable = false;
            properties[9] = property9;
            // PaymentLink is carried as a plain string. No URI parsing or validation happens at
            // this level, so the text is written and read back character for character, with JSON
            // escaping applied on write.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).PaymentLink,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).PaymentLink = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PaymentLink",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("PaymentLink", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property10 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info10);
            property10.IsGetNullable = false;
            property10.IsSetNullable = false;
            properties[10] = property10;
            // Status is a string rather than an enum, so any text round-trips; the serializer
            // neither rejects nor maps unexpected values.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).Status,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).Status = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property11 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info11);
            property11.IsGetNullable = false;
            property11.IsSetNullable = false;
            properties[11] = property11;
            // PaidDate is another nullable DateTime, so an invoice can hold null here and read it
            // back as null.
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).PaidDate,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).PaidDate = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PaidDate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("PaidDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime?), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime?>(options, info12);
            // TaxLabel is a stored non-nullable string, created and flagged like the other text
            // members.
            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).TaxLabel,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).TaxLabel = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TaxLabel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("TaxLabel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property13 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info13);
            property13.IsGetNullable = false;
            property13.IsSetNullable = false;
            properties[13] = property13;
            // TaxRatePercent is a decimal written as a JSON number and read back through decimal
            // parsing, so 7.5 in JSON becomes exactly 7.5m with no binary rounding. A number
            // beyond decimal's range fails on read. A quoted number such as "7.5" is accepted only
            // if the options' number handling allows reading from strings.
            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).TaxRatePercent,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).TaxRatePercent = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TaxRatePercent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("TaxRatePercent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Stored in slot 14 with no flag step, as for every value-typed member.
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info14);
            // Notes is a stored non-nullable string. Line breaks and quotes in the text are
            // escaped on write and unescaped on read, so they survive the round trip.
            var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).Notes,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).Notes = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Notes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("Notes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property15 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info15);
            property15.IsGetNullable = false;
            property15.IsSetNullable = false;
            properties[15] = property15;
            // ImportedHistoryNotes differs from the other strings: its ignore condition is
            // WhenWritingNull. A null value therefore leaves the key out of the output entirely
            // instead of writing null.
            var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // On read the condition has no effect. A present key is assigned, including an
                // explicit null, and a missing key leaves the property as the Invoice already
                // holds it.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).ImportedHistoryNotes,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).ImportedHistoryNotes = value,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ImportedHistoryNotes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("ImportedHistoryNotes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // No flags are cleared after creation, so even with nullable annotations respected a
            // null here is accepted in both directions.
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info16);
            // CreatedAt is a stored DateTime with a setter, so a value read from JSON overwrites
            // whatever the Invoice held before reading. Its text follows the same ISO 8601 and
            // Kind rules as IssueDate.
            var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).CreatedAt,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).CreatedAt = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CreatedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("CreatedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info17);
            // RecurringTemplateId and RecurringTemplateName are declared non-nullable. When the
            // options respect nullable annotations, an invoice must hold some non-null string in
            // both, or writing it throws JsonException.
            var info18 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).RecurringTemplateId,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).RecurringTemplateId = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RecurringTemplateId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("RecurringTemplateId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property16 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info18);
            property16.IsGetNullable = false;
            property16.IsSetNullable = false;
            properties[18] = property16;
            var info19 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).RecurringTemplateName,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).RecurringTemplateName = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RecurringTemplateName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("RecurringTemplateName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property17 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info19);
            property17.IsGetNullable = false;
            property17.IsSetNullable = false;
            properties[19] = property17;
            // RecurringIssueDate is a nullable DateTime; null is written and read back as null.
            var info20 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).RecurringIssueDate,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).RecurringIssueDate = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RecurringIssueDate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("RecurringIssueDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime?), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[20] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime?>(options, info20);
            // LinkedTransactionId is an int?, so null is a valid value and is written as JSON
            // null. A non-null value must be a whole number within Int32 range: 4.5 or 3000000000
            // in the JSON fails on read.
            var info21 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).LinkedTransactionId,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).LinkedTransactionId = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LinkedTransactionId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("LinkedTransactionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[21] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info21);
            // Lines is a settable List<InvoiceLine>. On write, each element goes through the
            // InvoiceLine metadata obtained from the options. On read, a new list is built from
            // the JSON array and assigned through the setter. Under the default replace handling
            // this replaces the whole list, so existing lines are not merged with incoming ones.
            var info22 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ZenviVia.Core.InvoiceLine>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).Lines,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).Lines = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Lines",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("Lines", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::ZenviVia.Core.InvoiceLine>), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property18 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::ZenviVia.Core.InvoiceLine>>(options, info22);
            // Both flags are cleared. With nullable annotations respected, the invoice must hold a
            // list (possibly empty), and the JSON must carry an array rather than null.
            property18.IsGetNullable = false;
            property18.IsSetNullable = false;
            properties[22] = property18;
            // Payments follows the Lines pattern with InvoicePayment elements. It is rebuilt from
            // the JSON array, assigned as a new list, and flagged non-nullable in both directions.
            var info23 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ZenviVia.Core.InvoicePayment>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).Payments,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).Payments = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Payments",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("Payments", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::ZenviVia.Core.InvoicePayment>), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property19 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::ZenviVia.Core.InvoicePayment>>(options, info23);
            property19.IsGetNullable = false;
            property19.IsSetNullable = false;
            properties[23] = property19;
            var info24 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ZenviVia.Core.InvoiceCredit>>
            {
                // Credits is handled like Payments, with InvoiceCredit elements resolved through
                // the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).Credits,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).Credits = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Credits",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("Credits", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::ZenviVia.Core.InvoiceCredit>), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property20 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::ZenviVia.Core.InvoiceCredit>>(options, info24);
            property20.IsGetNullable = false;
            property20.IsSetNullable = false;
            properties[24] = property20;
            var info25 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ZenviVia.Core.InvoiceAttachment>>
            {
                // Attachments is the fourth stored list. Its elements go through the
                // InvoiceAttachment metadata, and the list is replaced as a whole on read.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).Attachments,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Invoice)obj).Attachments = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Attachments",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("Attachments", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::ZenviVia.Core.InvoiceAttachment>), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property21 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::ZenviVia.Core.InvoiceAttachment>>(options, info25);
            property21.IsGetNullable = false;
            property21.IsSetNullable = false;
            properties[25] = property21;
            // Subtotal begins a run of getter-only members. With Setter null, the value is written
            // from the getter, but any incoming value is skipped. Reading {"Subtotal": 999} leaves
            // Subtotal equal to whatever the getter returns afterwards. When the options ignore
            // read-only properties, these keys are not written either.
            var info26 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).Subtotal,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Subtotal",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("Subtotal", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Getter-only decimals need no nullability step: a value type cannot be null, and
            // there is no setter to flag.
            properties[26] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info26);
            // TaxAmount is written from its getter and skipped on read, like Subtotal.
            var info27 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).TaxAmount,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TaxAmount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("TaxAmount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[27] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info27);
            // Total is getter-only too. The number written is the getter's result at the moment of
            // writing, and a Total in incoming JSON does not change the invoice.
            var info28 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).Total,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Total",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("Total", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[28] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info28);
            // AmountPaid is written from its getter and not read back.
            var info29 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).AmountPaid,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AmountPaid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("AmountPaid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[29] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info29);
            // CreditsTotal is written from its getter and not read back.
            var info30 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).CreditsTotal,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CreditsTotal",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("CreditsTotal", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[30] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info30);
            // Balance is getter-only. Because the written value comes from the getter, a Balance
            // edited in the JSON has no effect on the loaded invoice.
            var info31 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).Balance,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Balance",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("Balance", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[31] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info31);
            // IsFullyPaid, IsSettled, IsInvoice, IsEstimate and IsOverdue are getter-only bools.
            // Each is written as true or false from its getter and skipped on read, so a value
            // stored in JSON never overrides what the getter returns after loading.
            var info32 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).IsFullyPaid,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsFullyPaid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("IsFullyPaid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Bools are written as JSON true or false; number handling does not apply to them.
            properties[32] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info32);
            var info33 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).IsSettled,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsSettled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("IsSettled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[33] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info33);
            var info34 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).IsInvoice,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsInvoice",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("IsInvoice", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[34] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info34);
            var info35 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).IsEstimate,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsEstimate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("IsEstimate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[35] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info35);
            // IsOverdue is taken from the getter at write time, so the written value reflects the
            // invoice at that moment and is not restored on read.
            var info36 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).IsOverdue,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsOverdue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("IsOverdue", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[36] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info36);
            // DeadDepositLinks uses the Always ignore condition. Nothing is ever written under
            // this name, and a matching key in JSON is never applied, which is why the entry
            // carries no getter or setter.
            var info37 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<object>
            {
                // Its type is recorded only as object and its attribute factory returns null, so
                // this entry exposes neither the member's type nor its attributes.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DeadDepositLinks",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => null
            };
            // An ignored entry still occupies a slot and is created against the options like any
            // other.
            properties[37] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<object>(options, info37);
            // HasLiveAggregateLink is also Always ignored and has no accessors. Unlike
            // DeadDepositLinks, it keeps a real attribute lookup for a bool property of that name.
            var info38 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "HasLiveAggregateLink",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("HasLiveAggregateLink", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[38] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info38);
            // DepositLinksUnchecked is ignored the same way: it is never written and never set
            // from JSON.
            var info39 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DepositLinksUnchecked",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("DepositLinksUnchecked", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[39] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info39);
            // HasDeadDepositLink is the last of the four ignored members. Like the others it has
            // no accessors and cannot appear in the output.
            var info40 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "HasDeadDepositLink",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("HasDeadDepositLink", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[40] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info40);
            // IsRecordedAsIncome returns to the getter-only pattern: written from the getter,
            // skipped on read.
            var info41 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).IsRecordedAsIncome,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsRecordedAsIncome",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("IsRecordedAsIncome", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[41] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info41);
            // UnmatchedPayments is a getter-only List<InvoicePayment>, written element by element
            // through the InvoicePayment metadata. Under the default replace handling, a
            // getter-only collection is not filled on read. An array under this key is therefore
            // skipped, and the getter's result stands.
            var info42 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ZenviVia.Core.InvoicePayment>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).UnmatchedPayments,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "UnmatchedPayments",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("UnmatchedPayments", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::ZenviVia.Core.InvoicePayment>), global::System.Array.Empty<global::System.Type>(), null)
            };
            var property42 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::ZenviVia.Core.InvoicePayment>>(options, info42);
            // Only the get-side flag is cleared because there is no setter. With nullable
            // annotations respected, a getter returning null makes writing the invoice throw
            // JsonException.
            property42.IsGetNullable = false;
            properties[42] = property42;
            // NeedsDepositMatch is a getter-only bool and fills slot 43, the last index of the
            // 44-slot array.
            var info43 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Invoice),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Invoice)obj).NeedsDepositMatch,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "NeedsDepositMatch",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Invoice).GetProperty("NeedsDepositMatch", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            // The last entry needs no flag adjustment, so it goes straight into the final slot.
            properties[43] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info43);
            // Every slot is now filled, and the array is returned as built.
            return properties;
        }
    }
}
#pragma warning restore CS8765 // Nullability of type of parameter doesn't match overridden member (possibly because of nullability attributes).
#pragma warning restore CS0219 // Variable is assigned but its value is never used
#pragma warning restore CS0162 // Unreachable code detected
