/*
 * Declares the request and result shapes for a Schedule C business consultation and registers them
 * with a source-generated System.Text.Json context. That context writes camelCase property names
 * and disallows unmapped members, so a payload carrying any property these records don't declare
 * fails to deserialize instead of being silently dropped.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.Data;
using ZenviVia.FinanceCore;
#pragma warning disable CS1591

namespace ZenviVia.Services;

/// <summary>Strict schedule C/income-producing consultation inputs; this is not advice.</summary>
public sealed record PhoneBusinessIdentityInput(
    string BusinessName = "",
    string BusinessDescription = "",
    string PrincipalBusinessCode = "",
    string AccountingMethod = "",
    int? StartYear = null);

/// <summary>Map-driven schedule-C organizer input; unmapped fields are rejected.</summary>
public sealed record PhoneBusinessOrganizerInput(
    Dictionary<string, string>? Values = null,
    Dictionary<string, bool>? EvidenceConfirmed = null,
    Dictionary<string, int>? BookAmounts = null,
    bool AttestReferrer = false);

/// <summary>
/// Top-level request: household, tax year, expected revision and request id are always required,
/// while identity, organizer and designate account id are optional and default to null.
/// </summary>
public sealed record PhoneBusinessCommand(
    Guid HouseholdId,
    int TaxYear,
    string ExpectedRevision,
    Guid RequestId,
    PhoneBusinessIdentityInput? Identity = null,
    PhoneBusinessOrganizerInput? Organizer = null,
    int? DesignateAccountId = null);

/// <summary>
/// Result shape serialized through the same context; StartYear is a plain int here, unlike the
/// nullable input, and the missing-information and data-accessed entries are read-only lists.
/// </summary>
public sealed record PhoneBusinessPreparation(
    TaxSupportRecommendationStatus Status,
    string Title,
    string Summary,
    string BusinessBasis,
    string BusinessName,
    string BusinessDescription,
    string PrincipalBusinessCode,
    string AccountingMethod,
    int StartYear,
    IReadOnlyList<string> MissingInformation,
    IReadOnlyList<string> DataAccessed,
    PhoneBusinessQualityEvaluation QualityEvaluation);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(PhoneBusinessCommand))]
[JsonSerializable(typeof(PhoneBusinessPreparation))]
public sealed partial class PhoneBusinessJsonContext : JsonSerializerContext;
