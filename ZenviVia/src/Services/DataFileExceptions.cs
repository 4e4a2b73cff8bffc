namespace ZenviVia.Services;

/// <summary>A data file that exists could not be read safely, so nothing was returned for it.</summary>
public class DataFileReadRefusedException : IOException
{
    public DataFileReadRefusedException(string fileName, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        FileName = fileName;
    }

    public string FileName { get; }
}

/// <summary>A file the operation can't go on without is missing from the data folder.</summary>
public sealed class RequiredDataFileMissingException : DataFileReadRefusedException
{
    public RequiredDataFileMissingException(string fileName)
        : base(fileName, $"BrimeMex couldn't find {fileName} in your data folder, so nothing was read.") { }
}

/// <summary>The file changed, was swapped or could not be opened as a plain file while it was read.</summary>
public sealed class UnsafeDataFileReadException : DataFileReadRefusedException
{
    public UnsafeDataFileReadException(string fileName, Exception? innerException)
        : base(fileName, $"BrimeMex couldn't read {fileName} safely: it changed or could not be opened as a plain file while it was read. Try again.", innerException) { }
}

/// <summary>The data is encrypted and the key isn't available, so the read is refused rather than
/// answered with empty or sealed content.</summary>
public class DataEncryptionReadRefusedException : DataFileReadRefusedException
{
    public DataEncryptionReadRefusedException(string fileName, string message) : base(fileName, message) { }
}

public sealed class LockedDataReadRefusedException : DataEncryptionReadRefusedException
{
    public LockedDataReadRefusedException(string fileName)
        : base(fileName, $"Your data is locked, so BrimeMex can't read {fileName}. Unlock your data and try again.") { }
}

public sealed class LockedBinaryReadRefusedException : DataEncryptionReadRefusedException
{
    public LockedBinaryReadRefusedException(string fileName)
        : base(fileName, $"Your data is locked, so BrimeMex can't open {fileName}. Unlock your data and try again.") { }
}

public sealed class SealedTextReadRefusedException : DataEncryptionReadRefusedException
{
    public SealedTextReadRefusedException(string fileName)
        : base(fileName, $"{fileName} is encrypted and your data is locked, so BrimeMex can't read it. Unlock your data and try again.") { }
}

/// <summary>An encrypted file was found while the folder has no encryption marker, so its key
/// can't be known from the folder.</summary>
public sealed class MarkerlessSealedTextReadException : DataEncryptionReadRefusedException
{
    public MarkerlessSealedTextReadException(string fileName)
        : base(fileName, $"{fileName} is encrypted, but this data folder has no encryption record, so BrimeMex won't read it. Restore the folder's encryption record from a backup, or unlock with your recovery key.") { }
}

/// <summary>Turning encryption off has to wait for a file that was moved aside unread; the
/// message says which file and why.</summary>
public sealed class EncryptionTurnOffWaitsForMovedFileException : InvalidOperationException
{
    public EncryptionTurnOffWaitsForMovedFileException(string message) : base(message) { }
}

/// <summary>Turning encryption off failed after some moved-aside copies were already written
/// back as plain files, and they could not be sealed again.</summary>
public sealed class EncryptionTurnOffLeftMovedCopyPlainException : IOException
{
    public EncryptionTurnOffLeftMovedCopyPlainException(IReadOnlyList<string> leftPlain, Exception innerException)
        : base("Turning encryption off stopped, and these moved-aside copies were left as plain files: " +
               string.Join(", ", leftPlain) + ". Turn encryption off again to finish, or turn it back on to seal them.", innerException)
    {
        LeftPlain = leftPlain;
    }

    public IReadOnlyList<string> LeftPlain { get; }
}

/// <summary>A saved tax-organizer section for a year is not readable, so nothing that depends on
/// it is computed or written.</summary>
public sealed class TaxOrganizerUnreadableException : IOException
{
    public TaxOrganizerUnreadableException(int year, string field, string section, Exception innerException)
        : base($"BrimeMex couldn't read your saved {year} {section}. Restore a backup from before the problem, then try again.", innerException)
    {
        Year = year;
        Field = field;
        Section = section;
    }

    public int Year { get; }
    public string Field { get; }
    public string Section { get; }
}
