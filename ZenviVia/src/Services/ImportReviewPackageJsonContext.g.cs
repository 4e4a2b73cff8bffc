#pragma warning disable CS9113 // Parameter is unread.
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
#pragma warning disable SA1601 // Partial elements should be documented

namespace ZenviVia.Services
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.ImportReviewPackage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.ImportReviewPackageEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.ImportReviewCommitReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.ImportReviewCommitReceiptEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.ImportReviewScopedRollbackIntent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.AccountSourceMutationIntent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.AccountSourceMutationIntentEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.AccountStatementRegistry))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.AccountSourceTransactionStateRegistry))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    internal sealed partial class ImportReviewPackageJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic;

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountSourceMutationIntentEnvelope>? _AccountSourceMutationIntentEnvelope;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountSourceTransactionBindingState>? _AccountSourceTransactionBindingState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountSourceTransactionStateRegistry>? _AccountSourceTransactionStateRegistry;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountSourceTransactionStoredRow>? _AccountSourceTransactionStoredRow;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountStatementCoverageRange>? _AccountStatementCoverageRange;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountStatementDifference>? _AccountStatementDifference;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountStatementPeriodRecord>? _AccountStatementPeriodRecord;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountStatementRegistry>? _AccountStatementRegistry;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountStatementRepairRecord>? _AccountStatementRepairRecord;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountStatementStoredActivity>? _AccountStatementStoredActivity;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountStatementStoredVerdict>? _AccountStatementStoredVerdict;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewAccountSummary>? _ImportReviewAccountSummary;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewChangedTransaction>? _ImportReviewChangedTransaction;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewCommitReceipt>? _ImportReviewCommitReceipt;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewCommitReceiptEnvelope>? _ImportReviewCommitReceiptEnvelope;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewCommittedAccount>? _ImportReviewCommittedAccount;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewCommittedBalance>? _ImportReviewCommittedBalance;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewCommittedBinding>? _ImportReviewCommittedBinding;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewCommittedTransaction>? _ImportReviewCommittedTransaction;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewDestinationRef>? _ImportReviewDestinationRef;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewEntityMutation>? _ImportReviewEntityMutation;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewMutationField>? _ImportReviewMutationField;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewPackage>? _ImportReviewPackage;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewPackageEnvelope>? _ImportReviewPackageEnvelope;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewReceiptEntityPlan>? _ImportReviewReceiptEntityPlan;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewReceiptPlan>? _ImportReviewReceiptPlan;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewRevisionSnapshot>? _ImportReviewRevisionSnapshot;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewRollbackAccountIdentity>? _ImportReviewRollbackAccountIdentity;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewRollbackAccountReservation>? _ImportReviewRollbackAccountReservation;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewRollbackBalanceIdentity>? _ImportReviewRollbackBalanceIdentity;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewRollbackBinding>? _ImportReviewRollbackBinding;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewRollbackRecord>? _ImportReviewRollbackRecord;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewRollbackTransactionIdentity>? _ImportReviewRollbackTransactionIdentity;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewRowDecision>? _ImportReviewRowDecision;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewScopedRollbackIntent>? _ImportReviewScopedRollbackIntent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope>? _ImportReviewScopedRollbackIntentEnvelope;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewScopedRollbackResult>? _ImportReviewScopedRollbackResult;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewSourceAccount>? _ImportReviewSourceAccount;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewTargetRevision>? _ImportReviewTargetRevision;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewTransactionMutation>? _ImportReviewTransactionMutation;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.ImportReviewWarning>? _ImportReviewWarning;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ZenviVia.Services.ImportReviewChangedTransaction>>? _IReadOnlyListImportReviewChangedTransaction;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ZenviVia.Services.ImportReviewRollbackRecord>>? _IReadOnlyListImportReviewRollbackRecord;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.AccountSourceMutationFileState>>? _ListAccountSourceMutationFileState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.AccountSourceTransactionBindingState>>? _ListAccountSourceTransactionBindingState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.AccountSourceTransactionStoredRow>>? _ListAccountSourceTransactionStoredRow;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.AccountStatementCoverageRange>>? _ListAccountStatementCoverageRange;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.AccountStatementDifference>>? _ListAccountStatementDifference;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.AccountStatementPeriodRecord>>? _ListAccountStatementPeriodRecord;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.AccountStatementRepairRecord>>? _ListAccountStatementRepairRecord;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.AccountStatementStoredActivity>>? _ListAccountStatementStoredActivity;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewAccountSummary>>? _ListImportReviewAccountSummary;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewChangedTransaction>>? _ListImportReviewChangedTransaction;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewCommittedAccount>>? _ListImportReviewCommittedAccount;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewCommittedBalance>>? _ListImportReviewCommittedBalance;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewCommittedBinding>>? _ListImportReviewCommittedBinding;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewCommittedTransaction>>? _ListImportReviewCommittedTransaction;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewDestinationRef>>? _ListImportReviewDestinationRef;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewEntityMutation>>? _ListImportReviewEntityMutation;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewMutationField>>? _ListImportReviewMutationField;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewReceiptEntityPlan>>? _ListImportReviewReceiptEntityPlan;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewRollbackAccountIdentity>>? _ListImportReviewRollbackAccountIdentity;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewRollbackAccountReservation>>? _ListImportReviewRollbackAccountReservation;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewRollbackBalanceIdentity>>? _ListImportReviewRollbackBalanceIdentity;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewRollbackBinding>>? _ListImportReviewRollbackBinding;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewRollbackRecord>>? _ListImportReviewRollbackRecord;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewRollbackTransactionIdentity>>? _ListImportReviewRollbackTransactionIdentity;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewRowDecision>>? _ListImportReviewRowDecision;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewSourceAccount>>? _ListImportReviewSourceAccount;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewTargetRevision>>? _ListImportReviewTargetRevision;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewTransactionMutation>>? _ListImportReviewTransactionMutation;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewWarning>>? _ListImportReviewWarning;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<int>>? _ListInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>>? _ListString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime>? _DateTime;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?>? _NullableDateTime;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>? _NullableInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>? _Int64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
        {
            get => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>? _NullableBoolean;
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> NullableBoolean
        {
            get => _NullableBoolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> Create_NullableBoolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> jsonTypeInfo))
            {

                global::System.Text.Json.Serialization.JsonConverter? converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal>? _Decimal;
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal> Decimal
        {
            get => _Decimal ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal>)Options.GetTypeInfo(typeof(decimal));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal> Create_Decimal(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<decimal>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<decimal>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DecimalConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountSourceMutationFileState>? _AccountSourceMutationFileState;
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountSourceMutationFileState> AccountSourceMutationFileState
        {
            get => _AccountSourceMutationFileState ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountSourceMutationFileState>)Options.GetTypeInfo(typeof(global::ZenviVia.Services.AccountSourceMutationFileState));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountSourceMutationFileState> Create_AccountSourceMutationFileState(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZenviVia.Services.AccountSourceMutationFileState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountSourceMutationFileState> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZenviVia.Services.AccountSourceMutationFileState>
                {
                    ObjectCreator = static () => new global::ZenviVia.Services.AccountSourceMutationFileState(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AccountSourceMutationFileStatePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZenviVia.Services.AccountSourceMutationFileState).GetConstructor(InstanceMemberBindingFlags, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = AccountSourceMutationFileStateSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ZenviVia.Services.AccountSourceMutationFileState>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AccountSourceMutationFileStatePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceMutationFileState),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Services.AccountSourceMutationFileState)obj).FileName,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceMutationFileState)obj).FileName = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FileName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Services.AccountSourceMutationFileState).GetProperty("FileName", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceMutationFileState),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Services.AccountSourceMutationFileState)obj).BeforeHash,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceMutationFileState)obj).BeforeHash = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "BeforeHash",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Services.AccountSourceMutationFileState).GetProperty("BeforeHash", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceMutationFileState),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Services.AccountSourceMutationFileState)obj).AfterHash,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceMutationFileState)obj).AfterHash = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AfterHash",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Services.AccountSourceMutationFileState).GetProperty("AfterHash", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceMutationFileState),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Services.AccountSourceMutationFileState)obj).AfterText,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceMutationFileState)obj).AfterText = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AfterText",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Services.AccountSourceMutationFileState).GetProperty("AfterText", InstanceMemberBindingFlags, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            return properties;
        }

        private void AccountSourceMutationFileStateSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZenviVia.Services.AccountSourceMutationFileState? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_FileName, value.FileName);
            writer.WriteString(PropName_BeforeHash, value.BeforeHash);
            writer.WriteString(PropName_AfterHash, value.AfterHash);
            writer.WriteString(PropName_AfterText, value.AfterText);
            writer.WriteEndObject();
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountSourceMutationIntent>? _AccountSourceMutationIntent;
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountSourceMutationIntent> AccountSourceMutationIntent
        {
            get => _AccountSourceMutationIntent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountSourceMutationIntent>)Options.GetTypeInfo(typeof(global::ZenviVia.Services.AccountSourceMutationIntent));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountSourceMutationIntent> Create_AccountSourceMutationIntent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZenviVia.Services.AccountSourceMutationIntent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZenviVia.Services.AccountSourceMutationIntent> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZenviVia.Services.AccountSourceMutationIntent>
                {
                    ObjectCreator = static () => new global::ZenviVia.Services.AccountSourceMutationIntent(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AccountSourceMutationIntentPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZenviVia.Services.AccountSourceMutationIntent).GetConstructor(InstanceMemberBindingFlags, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = AccountSourceMutationIntentSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ZenviVia.Services.AccountSourceMutationIntent>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
#pragma warning restore SA1601 // Partial elements should be documented
#pragma warning restore CS9113 // Parameter is unread.
#pragma warning restore CS0162 // Unreachable code
#pragma warning restore CS0219 // Variable is assigned but its value is never used
