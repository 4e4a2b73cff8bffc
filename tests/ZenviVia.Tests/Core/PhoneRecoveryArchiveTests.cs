/*
 * Seals a recovery archive under a random key, then opens it. The metadata comes back equal, the
 * schema version reads 3, the member saved with false reports not present, and the attachment
 * keeps its file name. Opening under another random key throws a CryptographicException.
 */
using System.Security.Cryptography;
using ZenviVia.Core;

namespace ZenviVia.Tests.Core;

public class PhoneRecoveryArchiveTests
{
    [Fact]
    public void AnArchiveOpensOnlyUnderItsRecoveryKey()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var metadata = new PhoneRecoveryMetadata(Guid.NewGuid(), Guid.NewGuid(), 1_700_000_000_000, "records-1", "capture-1");
        var archive = PhoneRecoveryArchive.SealWithPlanning(metadata,
            [new PhoneRecoveryMember(PhoneRecoveryFile.Transactions, true, "Date,Amount\n"u8.ToArray()),
             new PhoneRecoveryMember(PhoneRecoveryFile.Accounts, false, [])],
            [], [new PhoneRecoveryMember(PhoneRecoveryFile.Categories, true, "Name\nFood\n"u8.ToArray())],
            [new PhoneRecoveryAttachment(7, "receipts/7.png", [1, 2, 3])], key);

        // The opened contents are disposable, so every read of them is made inside this using
        // block.
        using (var contents = PhoneRecoveryArchive.Open(archive, key))
        {
            Assert.Equal(metadata, contents.Metadata);
            Assert.Equal(3, contents.SchemaVersion);
            Assert.Equal("Date,Amount\n"u8.ToArray(), contents.GetContent(PhoneRecoveryFile.Transactions).ToArray());
            Assert.False(contents.IsPresent(PhoneRecoveryFile.Accounts));
            Assert.Equal("receipts/7.png", contents.AttachmentFileName(0));
        }
        Assert.ThrowsAny<CryptographicException>(() => PhoneRecoveryArchive.Open(archive, RandomNumberGenerator.GetBytes(32)));
    }
}
