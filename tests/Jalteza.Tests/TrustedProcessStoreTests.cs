/*
 * Checks that TrustedProcessStore saves paths to disk, reloads them ignoring case and outer
 * spaces, raises Changed only on real changes, and reads a bad file as empty.
 */
using Jalteza.Core;

namespace Jalteza.Tests;

public sealed class TrustedProcessStoreTests : IDisposable
{
    /// <summary>
    /// The unique folder does not exist until the store or the test creates it.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"jalteza-{Guid.NewGuid():N}", "trusted.json");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_file)!, recursive: true);

    [Fact]
    public void TrustIsSavedAndReloadedWhateverTheCaseAndSpaces()
    {
        new TrustedProcessStore(_file).Trust(@"C:\Tools\Agent.exe");

        Assert.True(File.Exists(_file));
        Assert.True(new TrustedProcessStore(_file).IsTrusted(@"  c:\TOOLS\agent.EXE "));
    }

    [Fact]
    public void ChangedComesOncePerRealChangeAndUntrustRemoves()
    {
        var store = new TrustedProcessStore(_file);
        var changes = 0;
        store.Changed += (_, _) => changes++;

        // Trace: the first Trust counts 1, the same path in other case adds nothing, the first
        // Untrust counts 2, and the repeat adds nothing.
        store.Trust(@"C:\Tools\agent.exe");
        store.Trust(@"c:\tools\AGENT.exe");
        store.Untrust(@"C:\Tools\agent.exe");
        store.Untrust(@"C:\Tools\agent.exe");

        Assert.Equal(2, changes);
        Assert.Empty(store.TrustedPaths);
        Assert.False(new TrustedProcessStore(_file).IsTrusted(@"C:\Tools\agent.exe"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void MissingOrMalformedFileGivesAnEmptyList(string? content)
    {
        // Created here because the null case writes no file, and Dispose needs the folder to
        // exist.
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        if (content is not null) File.WriteAllText(_file, content);

        Assert.Empty(new TrustedProcessStore(_file).TrustedPaths);
    }
}
