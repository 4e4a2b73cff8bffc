/*
 * Checks DirectoryIdentity against a real temporary folder. While a stream is open, the file
 * object behind its handle matches the one at the path, and the handle's directory lies within the
 * folder's identity. Once another file is moved over the same name, the path and the open handle
 * name different objects.
 */
using ZenviVia.Core;

namespace ZenviVia.Tests.Core;

public class DirectoryIdentityTests
{
    [Fact]
    public void AnOpenHandleIsThePathUntilTheFileIsSwapped()
    {
        var folder = Directory.CreateTempSubdirectory("zenvivia-identity-").FullName;
        var path = Path.Combine(folder, "transactions.csv");
        File.WriteAllText(path, "Date,Amount\n");
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
        {
            Assert.Equal(DirectoryIdentity.FileObjectOf(path), DirectoryIdentity.FileObjectOf(stream.SafeFileHandle));
            Assert.True(DirectoryIdentity.OpenedReadIsWithin(
                Path.GetDirectoryName(DirectoryIdentity.OpenedFilePath(stream.SafeFileHandle))!,
                DirectoryIdentity.OpenedReadDirectoryIdentity(folder)));

            // Another file moved in under the same name is another object.
            var other = Path.Combine(folder, "other.csv");
            File.WriteAllText(other, "Date,Amount\n");
            // The stream was opened with FileShare.Delete, so the name can be replaced while the
            // handle stays open on the first file.
            File.Move(other, path, overwrite: true);
            Assert.NotEqual(DirectoryIdentity.FileObjectOf(path), DirectoryIdentity.FileObjectOf(stream.SafeFileHandle));
        }
        Assert.Equal(1u, DirectoryIdentity.LinkCountOf(path));
        Directory.Delete(folder, recursive: true);
    }
}
