/*
 * Tests the work-file layer: saving and opening packages with WorkPackage, the old ProjectFile
 * format, PackageCache session folders, ProjectImages collecting and finding images,
 * LayoutTemplate, ProjectSnapshot and ErrorLog. Each test instance gets its own temp directory,
 * which Dispose deletes. Image writes small text files used as image content, and Work builds a
 * one-page project from such paths.
 */
using System.IO.Compression;
using Caldaren.Core;

namespace Caldaren.Core.Tests;

/// <summary>Work files (A2, A4, A5), templates (B1, B2), undo snapshots (J1) and the log (M3).</summary>
public sealed class WorkFileTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("caldaren-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    string Image(string name, string content)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Frame i sits at x = 10 * i with brightness 0.1 * i, so every frame differs and a mix-up
    /// shows in the comparisons.
    /// </summary>
    static ProjectData Work(params string[] images) => new()
    {
        Images = [.. images],
        Pages = [new() { Frames = [.. images.Select((p, i) => new ProjectFrame
            { Rect = new(10 * i, 5, 50, 40), Image = p, Look = new ImageLook { Brightness = 0.1 * i } })] }],
    };

    [Fact]
    public void Package_SaveThenOpen_GivesBackTheWorkWithIdenticalImagesStoredOnce()
    {
        var a = Image("a.jpg", "A");
        // b.jpg has the same content as a.jpg, so the save stores 2 images, not 3, and the missing
        // file is only reported.
        var same = Image("b.jpg", "A");
        var other = Image("toinen/a.jpg", "C");
        var missing = Path.Combine(_dir, "poissa.jpg");
        var work = Work(a, same, other, missing);
        work.Pages.Add(new() { Background = 0xFF112233 });
        var path = Path.Combine(_dir, "työ.ark");

        var saved = WorkPackage.Save(path, work);
        Assert.Equal(2, saved.Images);
        Assert.Equal([missing], saved.Missing);
        // Saving leaves the work's own image paths untouched.
        Assert.Equal(a, work.Images[0]);

        var folder = Path.Combine(_dir, "auki");
        // Package images are unpacked into the folder returned by the function.
        var opened = WorkPackage.LoadAny(path, () => folder);
        var frames = opened.Pages[0].Frames;
        Assert.Equal(0xFF112233u, opened.Pages[1].Background);
        Assert.Equal(work.Pages[0].Frames.Select(f => (f.Rect, f.Look)), frames.Select(f => (f.Rect, f.Look)));
        Assert.Equal(Path.Combine(folder, "a.jpg"), frames[0].Image);
        Assert.Equal(frames[0].Image, frames[1].Image);
        // The other a.jpg from a different folder has different content, so it is renamed "a
        // (2).jpg" to avoid the name clash.
        Assert.Equal(Path.Combine(folder, "a (2).jpg"), frames[2].Image);
        Assert.Equal("C", File.ReadAllText(frames[2].Image!));
        // An image that was missing at save time keeps its original path.
        Assert.Equal(missing, frames[3].Image);
        Assert.Equal(frames.Select(f => f.Image), opened.Images);
    }

    /// <summary>
    /// Version 2 marks data written by a newer format; the last two cases expect the newer-version
    /// message for it inside a zip or as a bare file.
    /// </summary>
    const string Newer = """{"Version":2,"Pages":[{}],"Template":{},"Images":[]}""";

    /// <summary>"ZIP" makes a zip archive holding the rest as tyo.json (none when empty).</summary>
    [Theory]
    [InlineData("teksti", "Tiedosto ei ole Caldaren-työ")]
    [InlineData("PK\u0003\u0004roskaa", "Tiedosto ei ole Caldaren-työ")]
    [InlineData("ZIP", "Tiedosto ei ole Caldaren-työ")]
    [InlineData("ZIP" + Newer, "Työ on tallennettu uudemmalla")]
    [InlineData(Newer, "Työ on tallennettu uudemmalla")]
    public void Open_UnknownDamagedOrNewerFile_GivesItsOwnMessage(string content, string message)
    {
        var path = Path.Combine(_dir, "työ.ark");
        if (content.StartsWith("ZIP"))
        {
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            // Every zip case gets a mimetype entry holding WorkPackage.MimeType, written before
            // any data entry.
            using (var writer = new StreamWriter(zip.CreateEntry("mimetype").Open())) writer.Write(WorkPackage.MimeType);
            if (content.Length > 3)
                using (var data = new StreamWriter(zip.CreateEntry("tyo.json").Open())) data.Write(content[3..]);
        }
        else File.WriteAllText(path, content);

        var error = Assert.Throws<InvalidDataException>(() => WorkPackage.LoadAny(path, () => Path.Combine(_dir, "auki")));
        // Only the start of the message is compared, so any added detail is allowed.
        Assert.StartsWith(message, error.Message);
    }

    [Fact]
    public void OldFormat_FindsAnImageThatMovedTogetherWithTheWork()
    {
        var image = Image("vanha/kuvat/k.jpg", "K");
        ProjectFile.Save(Path.Combine(_dir, "vanha", "työ.caldaren"), Work(image));
        Directory.Move(Path.Combine(_dir, "vanha"), Path.Combine(_dir, "uusi"));

        // The folder function throws, so this old-format load must never ask for an unpack folder;
        // the image is found by its place relative to the moved work file.
        var opened = WorkPackage.LoadAny(Path.Combine(_dir, "uusi", "työ.caldaren"), () => throw new InvalidOperationException());

        var moved = Path.Combine(_dir, "uusi", "kuvat", "k.jpg");
        Assert.Equal((moved, moved), (opened.Images[0], opened.Pages[0].Frames[0].Image));
    }

    [Fact]
    public void PackageCache_SessionFolderPerProcess_CleansOnlyOldUnlockedSessions()
    {
        var root = Path.Combine(_dir, "Avoimet");
        using var live = PackageCache.CreateSession(root);
        var ended = PackageCache.CreateSession(root);
        Assert.NotEqual(live.Folder, ended.Folder);
        // The session folder name holds this process id between hyphens.
        Assert.Contains($"-{Environment.ProcessId}-", Path.GetFileName(live.Folder));
        var opened = live.NewFolder();
        Assert.NotEqual(opened, live.NewFolder());
        ended.Dispose();
        Assert.False(Directory.Exists(ended.Folder));

        var orphan = Directory.CreateDirectory(Path.Combine(root, "istunto-vanha")).FullName;
        var recent = Directory.CreateDirectory(Path.Combine(root, "istunto-tuore")).FullName;
        var foreign = Directory.CreateDirectory(Path.Combine(root, "muu")).FullName;
        // At that time the created orphan is OrphanAge plus one day old, while recent is set to be
        // only two days old.
        var later = DateTime.Now + PackageCache.OrphanAge + TimeSpan.FromDays(1);
        Directory.SetLastWriteTime(recent, later.AddDays(-2));

        // Exactly one folder is removed: the old session. The recent session, the folder without
        // the session prefix and the live session's opened folder all remain.
        Assert.Equal(1, PackageCache.CleanOrphans(root, later));
        Assert.False(Directory.Exists(orphan));
        Assert.All([recent, foreign, opened], f => Assert.True(Directory.Exists(f)));
    }

    [Fact]
    public void Collect_CopiesImagesIntoTheWorksFolderAndReportsMissingOnes()
    {
        var a = Image("a/kuva.jpg", "A");
        var b = Image("b/kuva.jpg", "BB");
        var missing = Path.Combine(_dir, "poissa.jpg");
        var work = Work(a, b, missing);
        var project = Path.Combine(_dir, "Häät.ark");

        var result = ProjectImages.Collect(work, project);

        var folder = Path.Combine(_dir, "Häät - kuvat");
        // The images are copied next to the project into a folder named after the project file
        // plus " - kuvat"; two files both named kuva.jpg make the second "kuva (2).jpg".
        Assert.Equal((folder, 2, 0), (result.Folder, result.Copied, result.Kept));
        Assert.Equal([missing], result.Missing);
        Assert.Equal([Path.Combine(folder, "kuva.jpg"), Path.Combine(folder, "kuva (2).jpg"), missing], work.Images);
        // The frames are repointed too: frame 1 now shows the copy with content "BB".
        Assert.Equal("BB", File.ReadAllText(work.Pages[0].Frames[1].Image!));
        // A second collect finds its own earlier copy and does not copy again.
        var again = ProjectImages.Collect(Work(a), project);
        // The earlier copy of a is counted as Kept, so Copied is 0.
        Assert.Equal((0, 1), (again.Copied, again.Kept));
    }

    [Fact]
    public void Find_PicksTheCopyWhoseFoldersMatchTheOriginalTheFurthest()
    {
        Image("varmuus/muut/kuva.jpg", "A");
        var match = Image("varmuus/häät/2025/kuva.jpg", "B");
        // Two copies named kuva.jpg exist under _dir; the one under häät/2025 matches two more of
        // the missing path's folders. The other path has no copy, so it is absent from the result.
        var missing = Path.Combine("C:", "kuvat", "häät", "2025", "kuva.jpg");
        var nowhere = Path.Combine("C:", "kuvat", "poissa.jpg");

        var found = ProjectImages.Find([missing, nowhere], _dir);

        Assert.Equal(new Dictionary<string, string> { [missing] = match }, found);
    }

    [Fact]
    public void Template_SavedEmptiesFramesIntoSlotsKeepsFixedOnes_AndNewWorkLocksThem()
    {
        var logo = Image("logo.png", "L");
        var work = Work(Image("oma.jpg", "O"), logo);
        var own = work.Pages[0].Frames[0];
        (own.QuarterTurns, own.Zoom, own.PanX, own.Crop) = (1, 2, 0.5, new ImageCrop(0.1, 0.1, 0.9, 0.9));
        own.Look = new ImageLook { Brightness = 0.3, Style = ArtStyle.Oil, BorderMm = 2 };
        work.Pages[0].Frames[1].Fixed = true;
        work.Pages[0].Frames.Add(new ProjectFrame { Fixed = true });
        work.Page = 1;
        var path = Path.Combine(_dir, "pohja.arp");

        var saved = WorkPackage.Save(path, LayoutTemplate.FromWork(work), null, default, LayoutTemplate.MimeType);
        // Only the fixed logo is stored; the own photo becomes an empty slot, yet the source work
        // still holds its image.
        Assert.Equal(1, saved.Images);
        Assert.NotNull(own.Image);

        var template = WorkPackage.Load(path, Path.Combine(_dir, "auki"));
        var f = template.Pages[0].Frames;
        // An empty slot loses its image and falls back to default framing, and only BorderMm
        // survives from its look.
        Assert.Equal(((string?)null, true, 0, 1.0, 0.0, ImageCrop.Full), (f[0].Image, f[0].Slot, f[0].QuarterTurns, f[0].Zoom, f[0].PanX, f[0].Crop));
        Assert.Equal(new ImageLook { BorderMm = 2 }, f[0].Look);
        Assert.Equal((true, false, "L"), (f[1].Fixed, f[1].Slot, File.ReadAllText(f[1].Image!)));
        // A frame marked Fixed but with no image becomes a slot rather than a fixed frame.
        Assert.Equal((false, true), (f[2].Fixed, f[2].Slot));
        // The template stores no image list of its own and starts at page 0, though the work was
        // on page 1.
        Assert.Equal((0, 0), (template.Images.Count, template.Page));

        // A new work made from the template locks only the fixed frame.
        Assert.Equal([false, true, false], LayoutTemplate.ForNewWork(template).Pages[0].Frames.Select(x => x.Locked));
    }

    [Fact]
    public void Snapshot_RebuildsTheWork_AndTellsChangedContentApart()
    {
        var work = Work("a.jpg");
        var first = ProjectSnapshot.Create(work);
        // Comparing with the previous snapshot, an unchanged work is equal in content, while a
        // frame zoom or the paper size is a change.
        Assert.True(ProjectSnapshot.Create(work, first).ContentEquals(first));

        work.Pages[0].Frames[0].Zoom = 2;
        var framed = ProjectSnapshot.Create(work, first);
        Assert.False(framed.ContentEquals(first));
        work.Paper = "A3";
        Assert.False(ProjectSnapshot.Create(work, framed).ContentEquals(framed));

        // ToData rebuilds the work to the same JSON; the first snapshot still gives A4 and zoom 1
        // after the work changed, so later edits do not reach it.
        Assert.Equal(ProjectFile.ToJson(work), ProjectFile.ToJson(ProjectSnapshot.Create(work).ToData()));
        Assert.Equal(("A4", 1.0), (first.ToData().Paper, first.ToData().Pages[0].Frames[0].Zoom));
    }

    [Fact]
    public void ErrorLog_RollsOverToTheOldFilePastItsSize()
    {
        // With a 10-byte limit, each write starts over and moves the previous contents to the old
        // file, so after three writes the old file holds only the second entry.
        var log = new ErrorLog(Path.Combine(_dir, "Caldaren", "loki.txt"), "1.0.0", maxBytes: 10);
        Assert.True(log.Write("eka", new IOException("levy täynnä")));
        Assert.Contains("levy täynnä", File.ReadAllText(log.Path));
        log.Write("toka", null);
        log.Write("kolmas", null);

        Assert.Equal(Path.Combine(_dir, "Caldaren", "loki.old.txt"), log.OldPath);
        var old = File.ReadAllText(log.OldPath);
        Assert.Contains("toka", old);
        Assert.DoesNotContain("eka", old);
        Assert.Contains("kolmas", File.ReadAllText(log.Path));
        Assert.DoesNotContain("toka", File.ReadAllText(log.Path));
        // Logging never throws: a path it cannot write gives false.
        Assert.False(new ErrorLog(_dir, "1.0.0").Write("x", null));
    }
}
