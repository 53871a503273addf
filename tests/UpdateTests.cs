/*
 * Tests release discovery and installation against a local release server. Stub starts the
 * ReleaseServer program on a free loopback port, points RDA_GITHUB at it, and lays out releases as
 * folders that hold notes.md and files. The tests check the command output, how ReleaseUpdate
 * picks a release and reads its notes, and how FindNewer compares tags. They also check that
 * Updater installs a package while keeping the user's config, saves and image, and that it refuses
 * a package with a wrong hash or missing entries.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Net.Sockets;
using System.IO.Compression;
using Xunit;

// As releases ficam numa pasta só, que os testes refazem: um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// O substituto do GitHub (stubs/) numa porta livre; RDA_GITHUB aponta para ele antes que
// ReleaseUpdate leia os endereços.
static class Stub {
    /// <summary>
    /// Each subfolder is one release, named by its tag.
    /// </summary>
    internal static readonly string Dir = LauncherTests.TempDir();
    static Stub() {
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the system pick a free port, which is released again for the
        // server.
        free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        Environment.SetEnvironmentVariable("RDA_GITHUB", "http://127.0.0.1:" + port);
        // The server's entry point gets the port and the release folder.
        new Thread(() => typeof(ReleaseServer).Assembly.EntryPoint.Invoke(null, new object[] { new[] { port.ToString(), Dir } })) { IsBackground = true }.Start();
        // Waits up to 50 × 100 ms until the server accepts connections.
        for (int i = 0; i < 50; i++)
            try { new TcpClient("127.0.0.1", port).Close(); break; } catch (SocketException) { Thread.Sleep(100); }
    }
    internal static void Clear() {
        // Removes the releases but keeps Dir itself.
        foreach (string d in Directory.GetDirectories(Dir)) Directory.Delete(d, true);
    }
    // Uma release: o texto e os arquivos; "draft" marca rascunho.
    internal static void Release(string tag, string notes, params string[] files) {
        string d = Path.Combine(Dir, tag);
        Directory.CreateDirectory(d);
        File.WriteAllText(Path.Combine(d, "notes.md"), notes);
        // Names ending in .zip get the full package; any other file, such as the draft marker, is
        // empty.
        foreach (string f in files) File.WriteAllBytes(Path.Combine(d, f), f.EndsWith(".zip") ? Zip() : new byte[0]);
    }
    // O pacote do port; sem nomes, o completo.
    internal static byte[] Zip(params string[] names) {
        // The default includes the user's own files, so the tests can check that installing leaves
        // the existing copies alone.
        if (names.Length == 0) names = new[] { Updater.LauncherName, "tools/build.py", "data/new.txt", "config/rda.ini", "saves/slot1", "game.iso" };
        MemoryStream m = new MemoryStream();
        // The archive must be disposed before ToArray so that its central directory is written.
        using (ZipArchive z = new ZipArchive(m, ZipArchiveMode.Create))
            foreach (string n in names)
                using (StreamWriter w = new StreamWriter(z.CreateEntry(n).Open())) w.Write("new " + n);
        return m.ToArray();
    }
}

public class UpdateTests {
    /// <summary>
    /// Notes with a title, a Portuguese and an English section, an image, bold text and a link; the
    /// expected summary is the English paragraph with the markup stripped.
    /// </summary>
    const string Notes = "# Faster loading\n\n## Português\nMais rápido.\n\n## English\n![badge](b.png)\nLoading is **faster**, see [notes](https://x).\n\nMore.\n";

    [Fact]
    public void CheckUpdateCommandPrintsTheNewestReleaseOrNoUpdate() {
        Stub.Clear();
        Stub.Release("v1.0.5", "", "readme.txt");
        Stub.Release("v1.1.0", Notes, "port.zip");
        // v1.0.5 has no zip and v2.0.0 is a draft, so v1.1.0 is the expected answer.
        Stub.Release("v2.0.0", "", "draft", "port.zip");
        string output, zip = Path.Combine(Stub.Dir, "v1.1.0", "port.zip");
        Assert.Equal(0, LauncherTests.Main(out output, "--check-update", "beta 1.0.0"));
        string sha = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(File.ReadAllBytes(zip))).Replace("-", "").ToLowerInvariant();
        string[] lines = output.Replace("\r", "").Split('\n');
        Assert.Equal(new[] { "1.1.0 | Faster loading", "Loading is faster, see notes." }, lines.Take(2));
        Assert.StartsWith(Environment.GetEnvironmentVariable("RDA_GITHUB") + "/", lines[2]);
        // The third line is the zip URL, its size in bytes and its lower-case SHA-256 in hex.
        Assert.EndsWith("/releases/download/v1.1.0/port.zip " + new FileInfo(zip).Length + " sha256=" + sha, lines[2]);
        Stub.Clear();
        // With no releases the command exits with 1.
        Assert.Equal(1, LauncherTests.Main(out output, "--check-update", "beta 1.0.0"));
        Assert.Equal("no update", output);
    }

    [Fact]
    public void ApiTakesTheFirstZipAndReadsTheReleaseText() {
        Stub.Clear();
        // No title in the notes, so the headline is built from the tag; the quote line is skipped
        // and the paragraph's two lines are joined with a space.
        Stub.Release("v1.2.0-rc.1", "> badge\n\nFirst paragraph\nsecond line.\n\nOther.\n", "readme.txt");
        ReleaseUpdate r = ReleaseUpdate.Check("1.1.0");
        Assert.Equal(new[] { "Version rc 1.2.0.1", "First paragraph second line." }, new[] { r.Headline, r.Summary });
        Assert.False(r.CanInstall);   // sem .zip: achada, mas não instala
        // The launcher comment overrides the summary; a.zip is picked although b.zip is passed
        // first.
        Stub.Release("v1.3.0", "# Big one\n<!-- launcher: Short **note** -->\n## English\nLong text.\n", "b.zip", "a.zip");
        r = ReleaseUpdate.Check("1.1.0");
        Assert.Equal(new[] { "1.3.0", "Big one", "Short note" }, new[] { r.Label, r.Headline, r.Summary });
        Assert.EndsWith("/download/v1.3.0/a.zip", r.ZipUrl);
        Assert.True(r.CanInstall);
    }

    [Fact]
    public void FeedTakesOnlyStrictlyNewerTagsUnderTheTagPath() {
        // Reads the private tag URL prefix, so that the feed links count as tag pages.
        string tagUrl = (string)typeof(ReleaseUpdate).GetField("TagUrl", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Func<string[], Stream> feed = hrefs => new MemoryStream(Encoding.UTF8.GetBytes("<feed xmlns='http://www.w3.org/2005/Atom'>"
            + string.Concat(hrefs.Select(h => "<entry><link rel='alternate' href='" + h + "'/></entry>")) + "</feed>"));
        // The numbers compare numerically: 10 beats 2, so 1.10.0-beta beats both 1.2.0 and
        // 1.2.0-rc.1.
        ReleaseUpdate r = ReleaseUpdate.FindNewer("rc 1.2.0", feed(new[] { tagUrl + "v1.2.0-rc.1", tagUrl + "v1.10.0-beta", tagUrl + "v1.2.0" }));
        Assert.Equal(new[] { "1.10.0-beta", "Version beta 1.10.0" }, new[] { r.Label, r.Headline });
        // An rc of the installed version is not newer, and a tag without the v prefix is not
        // taken.
        Assert.Null(ReleaseUpdate.FindNewer("1.2.0", feed(new[] { tagUrl + "v1.2.0-rc.5", tagUrl + "1.2.0" })));
        Assert.Null(ReleaseUpdate.FindNewer("1.2.0", feed(new[] { "https://example.invalid/releases/tag/v9.0.0" })));
        // An installed version with no numbers yields no release.
        Assert.Null(ReleaseUpdate.FindNewer("nightly", feed(new[] { tagUrl + "v9.0.0" })));
    }

    // O port numa pasta própria, com o que é do usuário.
    static string Port() {
        string root = LauncherTests.TempDir();
        Directory.CreateDirectory(Path.Combine(root, "config")); Directory.CreateDirectory(Path.Combine(root, "saves"));
        // Each user file holds "mine", so the test can tell a kept file from one taken from the
        // package.
        foreach (string f in new[] { "config/rda.ini", "saves/slot1", "game.iso" }) File.WriteAllText(Path.Combine(root, f), "mine");
        return root;
    }

    [Fact]
    public void UpdateInstallsThePackageAroundTheUsersFiles() {
        Stub.Clear();
        Stub.Release("v1.1.0", Notes, "port.zip");
        string root = Port();
        // The cancel function always returns false, so the run is never cancelled.
        new Updater(root, ReleaseUpdate.Check("beta 1.0.0"), () => false).Run();
        Assert.Equal("new tools/build.py", File.ReadAllText(Path.Combine(root, "tools", "build.py")));
        Assert.Equal("new " + Updater.LauncherName, File.ReadAllText(Path.Combine(root, Updater.LauncherName)));
        foreach (string f in new[] { "config/rda.ini", "saves/slot1", "game.iso" }) Assert.Equal("mine", File.ReadAllText(Path.Combine(root, f)));
        Updater.Cleanup(root);
        Assert.False(Directory.Exists(Path.Combine(root, ".update")));
    }

    [Fact]
    public void UpdateRefusesABadPackageAndChangesNothing() {
        Stub.Clear();
        Stub.Release("v1.1.0", Notes, "port.zip");
        string root = Port();
        ReleaseUpdate r = ReleaseUpdate.Check("beta 1.0.0");
        // A wrong expected hash makes the integrity check fail before anything is installed.
        r.ZipSha256 = new string('0', 64);
        Assert.Contains("integrity check", Assert.Throws<Exception>(() => new Updater(root, r, () => false).Run()).Message);
        // A package lacking the other expected entries is rejected with InvalidDataException.
        File.WriteAllBytes(Path.Combine(Stub.Dir, "v1.1.0", "port.zip"), Stub.Zip(Updater.LauncherName, "data/new.txt"));
        Assert.Throws<InvalidDataException>(() => new Updater(root, ReleaseUpdate.Check("beta 1.0.0"), () => false).Run());
        // After both refusals only the user's files and the .update work folder remain.
        Assert.Equal(new[] { "config", "saves", "game.iso", ".update" }.OrderBy(n => n), Directory.GetFileSystemEntries(root).Select(Path.GetFileName).OrderBy(n => n));
    }
}
