/*
 * Tests the disc check, the command line, the ini file, the lock, the space check and the window's
 * startup. Iso writes a small ISO 9660 image to a temp file, Main runs the program's entry point
 * by reflection and captures what it prints, and TempDir gives each test a fresh folder. The
 * window test relies on Stub, the release server set up in the update tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using Xunit;

public class LauncherTests {
    // Imagem ISO 9660 mínima: descritor no setor 16, raiz no 18, o arquivo no 20.
    static string Iso(string cnf, string file = "SYSTEM.CNF", string magic = "CD001", int bytes = 34 * 2048) {
        // Sectors are 2048 bytes; the default of 34 sectors leaves room past the file at sector
        // 20.
        byte[] img = new byte[bytes];
        // A smaller size yields an image of zeros only, which the checks reject as too small.
        if (bytes > 21 * 2048) {
            int vd = 16 * 2048, dir = 18 * 2048;
            byte[] name = Encoding.ASCII.GetBytes(file + ";1"), data = Encoding.ASCII.GetBytes(cnf);
            // Descriptor type 1 and the standard identifier; passing another magic breaks the
            // identifier on purpose.
            img[vd] = 1; Encoding.ASCII.GetBytes(magic).CopyTo(img, vd + 1);
            // The 32-byte volume identifier, padded with spaces; the checks report it as TESTDISC.
            Encoding.ASCII.GetBytes("TESTDISC".PadRight(32)).CopyTo(img, vd + 40);
            // The root directory record sits at offset 156 of the descriptor: its sector number is
            // at 158 and its length at 166. BitConverter writes little-endian, which matches these
            // fields on x86.
            BitConverter.GetBytes(18).CopyTo(img, vd + 158); BitConverter.GetBytes(2048).CopyTo(img, vd + 166);
            // Record length, name length at 32 and name at 33; "SYSTEM.CNF;1" is 12 bytes, which
            // gives a record length of 46.
            img[dir] = (byte)(34 + name.Length); img[dir + 32] = (byte)name.Length; name.CopyTo(img, dir + 33);
            BitConverter.GetBytes(20).CopyTo(img, dir + 2); BitConverter.GetBytes(data.Length).CopyTo(img, dir + 10);
            data.CopyTo(img, 20 * 2048);
        }
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, img);
        return path;
    }
    /// <summary>
    /// A boot line with the serial that Disc.Check accepts; the check command prints it back.
    /// </summary>
    const string Good = "BOOT2 = cdrom0:\\SLUS_206.69;1\r\nVER = 1.00\r\n";

    // Main como o usuário chama, com o que ele imprime.
    internal static int Main(out string printed, params string[] args) {
        TextWriter was = Console.Out; StringWriter w = new StringWriter();
        Console.SetOut(w);
        // Invokes the assembly's Main with args wrapped as its single argument; finally restores
        // Console.Out even when Main throws.
        try { return (int)typeof(Disc).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
        finally { Console.SetOut(was); printed = w.ToString().Trim(); }
    }

    internal static string TempDir() {
        string d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public void CheckCommandPrintsTheSerialOrTheReason() {
        string output;
        // Exit code 0 with the serial and volume for a valid image, and 1 with the reason
        // otherwise.
        Assert.Equal(0, Main(out output, "--check", Iso(Good)));
        Assert.Equal("OK: SLUS_206.69 (volume TESTDISC)", output);
        Assert.Equal(1, Main(out output, "--check", Iso("", bytes: 1000)));
        Assert.Equal("This file is too small to be a PS2 disc image.", output);
    }

    [Fact]
    public void DiscCheckGivesEachReason() {
        string volume;
        // The message quotes the boot path in upper case next to the expected serial.
        Assert.Equal("Wrong game or region. Expected the USA release (SLUS-20669), found CDROM0:\\SLES_123.45;1.",
            Disc.Check(Iso("BOOT2 = cdrom0:\\SLES_123.45;1\r\nVER = 1.00\r\n"), out volume));
        Assert.Contains("no ISO 9660", Disc.Check(Iso(Good, magic: "CD002"), out volume));
        Assert.Contains("no SYSTEM.CNF", Disc.Check(Iso(Good, file: "README.TXT"), out volume));
        // A path in a fresh, empty folder, so the file cannot exist.
        Assert.StartsWith("Could not read the file", Disc.Check(Path.Combine(TempDir(), "none.iso"), out volume));
    }

    [Fact]
    public void IniStartsWithTheHeaderAndReplacesKeysInPlace() {
        string root = TempDir(), path = Path.Combine(root, "config", "rda.ini");
        Ini.Set(root, new Dictionary<string, string> { { "iso", "a.iso" } });
        string[] lines = File.ReadAllLines(path);
        // The first byte is ';', so the file starts with the header comment and has no UTF-8 byte
        // order mark.
        Assert.Equal((byte)';', File.ReadAllBytes(path)[0]);   // sem BOM
        Assert.Equal(new[] { "iso=a.iso" }, lines.Skip(1));
        // A file with user lines, to check that only the iso value changes and the order stays.
        File.WriteAllText(path, "; mine\r\nwidth=640\r\niso=a.iso\r\nvsync=1\r\n");
        Ini.Set(root, new Dictionary<string, string> { { "iso", "b.iso" } });
        Assert.Equal(new[] { "; mine", "width=640", "iso=b.iso", "vsync=1" }, File.ReadAllLines(path));
        Assert.Equal("b.iso", Ini.Get(root, "iso"));
        Assert.Null(Ini.Get(root, "missing"));
    }

    [Fact]
    public void LockRefusesASecondHolderUntilReleased() {
        string dir = TempDir();
        using (LauncherForm.AcquireLock(dir, "launcher.lock"))
            Assert.Contains("busy", Assert.Throws<IOException>(() => LauncherForm.AcquireLock(dir, "launcher.lock")).Message);
        // After release, the lock can be taken again.
        LauncherForm.AcquireLock(dir, "launcher.lock").Dispose();
    }

    [Fact]
    public void SpaceCheckRefusesWhatTheDriveCannotHold() {
        string root = TempDir();
        LauncherForm.CheckSpace(root, 1);
        // long.MaxValue / 2 MB is more than any drive holds, so this must throw.
        Assert.Contains("Not enough free disk space", Assert.Throws<IOException>(() => LauncherForm.CheckSpace(root, long.MaxValue / 2)).Message);
    }

    [Fact]
    public void WindowClearsTheLastUpdateShowsTheNoticeAndKeepsTheChosenDisc() {
        Stub.Clear();
        Stub.Release("v1.1.0", "# Faster loading\n\nIt loads faster.\n", "port.zip");
        string root = AppDomain.CurrentDomain.BaseDirectory, iso = Iso(Good);
        // The window uses the real application folder; deleting the ini makes it start with no
        // disc chosen.
        File.Delete(Path.Combine(root, "config", "rda.ini"));
        // A leftover work folder, which the window's startup Cleanup must remove.
        Directory.CreateDirectory(Path.Combine(root, ".update", "staging"));
        using (LauncherForm form = new LauncherForm(new string[0])) {
            form.Show();
            Control[] all = form.Controls.Cast<Control>().ToArray();
            // Waits up to 150 × 100 ms = 15 s for the release notice. DoEvents pumps the queued
            // BeginInvoke calls; the text is Headline and Summary joined by a newline.
            for (int i = 0; i < 150 && !all.Any(c => c.Visible && c.Text == "Faster loading\nIt loads faster."); i++) {
                Application.DoEvents(); Thread.Sleep(100);
            }
            Assert.Contains(all, c => c is Button && c.Text == "Update" && c.Visible && c.Enabled);
            Assert.False(Directory.Exists(Path.Combine(root, ".update")));
            Assert.Contains(all, c => c.Text == "No disc image chosen.");
            form.UseDisc(iso);
            Assert.Equal(iso, Ini.Get(root, "iso"));
            Assert.Contains(all, c => c.Text == "Disc image: " + iso + " (volume TESTDISC)");
        }
        // A new window reads the saved path in its constructor, without being shown.
        using (LauncherForm again = new LauncherForm(new string[0]))
            Assert.Contains(again.Controls.Cast<Control>(), c => c.Text == "Disc image: " + iso);
    }
}
