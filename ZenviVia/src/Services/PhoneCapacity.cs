namespace ZenviVia.Services;

/// <summary>The phone-side stores that have a fixed capacity.</summary>
public enum PhoneCapacityLimit
{
    Notes,
    Mileage,
    Receipts,
    Accounts,
    Categories,
    RecordFile,
    AccountantPack,
    Backup
}

/// <summary>Thrown when a phone-side write would pass one of the phone's capacities; the message says how to make room.</summary>
public sealed class PhoneCapacityException : InvalidOperationException
{
    public PhoneCapacityException(PhoneCapacityLimit limit, string message) : base(message)
    {
        Limit = limit;
    }

    public PhoneCapacityLimit Limit { get; }
}
