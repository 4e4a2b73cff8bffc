/*
 * Holds the six columns of one schedule_c_mapping row as a record.
 */
namespace ZenviVia.Services;

public sealed record ScheduleCMappingDto(
    int CategoryId,
    string ScheduleCLine,
    string LineLabel,
    string Section,
    string CategoryName,
    string Notes);
