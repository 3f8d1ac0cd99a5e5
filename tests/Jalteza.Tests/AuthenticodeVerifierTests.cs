/*
 * Checks that AuthenticodeVerifier gives a fresh answer per call for a path: a missing file reads
 * as access denied, and a file later written there does not.
 */
using Jalteza.Capture.Windows;

namespace Jalteza.Tests;

public sealed class AuthenticodeVerifierTests
{
    [Fact]
    public void FileReplacedAtTheSamePathIsCheckedAgain()
    {
        var path = Path.Combine(Path.GetTempPath(), $"jalteza-{Guid.NewGuid():N}.exe");
        try
        {
            Assert.True(AuthenticodeVerifier.Verify(path).AccessDenied);

            File.WriteAllText(path, "MZ");
            Assert.False(AuthenticodeVerifier.Verify(path).AccessDenied);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
