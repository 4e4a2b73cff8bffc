namespace ZenviVia.Services;

/// <summary>How many records of one kind the phone holds, against the most it can hold.</summary>
public sealed record PhoneCapacityCount(int Used, int Limit);

/// <summary>The stored size of one phone record file, against the most that file can hold.</summary>
public sealed record PhoneCapacityFile(string Name, long Bytes, long Limit);
