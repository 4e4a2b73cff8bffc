/*
 * Immutable records describing a household command (its expected revision, request id, operation
 * and optional field values) and an intent that pairs before and after revisions with file content
 * and optional follow-up writes. In JSON, the command's trailing optional members are dropped
 * while they hold zero or null.
 */
using System.Text.Json.Serialization;
namespace ZenviVia.Services; public sealed record LocalRecordCommand(Guid HouseholdId,string ExpectedRevision,Guid RequestId,string Operation,string DisplayName="",string Kind="",int AccountId=0,string Date="",string Payee="",string Amount="",string Notes="",[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]int TransactionId=0,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]string? Text=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]string? StartLocation=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]string? EndLocation=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]string? Purpose=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]string? Miles=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]int NoteId=0,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]int MileageId=0,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]int ReceiptId=0,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]string? Vendor=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]int CategoryId=0,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]string? SetAsideDigest=null);
/// <summary>
/// As a positional record, it compares equal to another only when File, Content and BeforeRevision
/// all match.
/// </summary>
internal sealed record LocalRecordWrite(string File,string Content,string BeforeRevision);
/// <summary>
/// Then is left out of the JSON when null, so an intent with no follow-up writes serializes only
/// its four strings, while an empty array is still written as [].
/// </summary>
internal sealed record LocalRecordIntent(string BeforeRevision,string AfterRevision,string File,string Content,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]LocalRecordWrite[]? Then=null);
