/*
 * Tests the recovery store on a fresh temp folder. A session writes a project copy, and it becomes
 * claimable as an orphan only once that session is disposed. A claim holds the copy so it is
 * offered once, and Discard removes it. Dispose deletes the whole folder after each test.
 */
namespace Caldaren.Core.Tests;

public class RecoveryStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "caldaren-palautus-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void CopyIsClaimedByTheNextSessionOnlyOnceItsOwnSessionLetsGo()
    {
        var crashed = RecoveryStore.CreateSession(_root);
        crashed.Write(new ProjectData { Pages = [new()], BleedMm = 3 }, @"C:\Kuvat\joulu.ark");
        using var next = RecoveryStore.CreateSession(_root);
        // The writing session is still open, so its copy is not offered.
        Assert.Empty(RecoveryStore.ClaimOrphans(_root));

        crashed.Dispose();
        var orphan = Assert.Single(RecoveryStore.ClaimOrphans(_root));
        Assert.Equal(@"C:\Kuvat\joulu.ark", orphan.OriginalPath);
        Assert.Equal(3, ProjectFile.Load(orphan.ProjectPath).BleedMm);
        // Held by this claim now, so it is not offered twice.
        Assert.Empty(RecoveryStore.ClaimOrphans(_root));

        orphan.Discard();
        Assert.Empty(RecoveryStore.ClaimOrphans(_root));
        // The one folder left belongs to the still-open session next.
        Assert.Single(Directory.GetDirectories(_root));
    }

    [Fact]
    public void SessionThatLeftNoCopyIsNotOfferedAndItsFolderGoes()
    {
        var ended = RecoveryStore.CreateSession(_root);
        ended.Write(new ProjectData { Pages = [new()] }, null);
        // Deleting before Dispose leaves nothing to recover, and the session's folder goes too.
        ended.Delete();
        ended.Dispose();

        Assert.Empty(RecoveryStore.ClaimOrphans(_root));
        Assert.Empty(Directory.GetDirectories(_root));
    }
}
