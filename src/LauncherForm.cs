/*
 * Runs the launcher window, plus two static helpers used around updates. On load, a background
 * thread removes what an earlier update left behind and asks ReleaseUpdate for a newer release; a
 * hit is marshalled back through Ui and shown by ShowRelease. Choosing an image runs Disc.Check
 * and saves an accepted path to the ini under root. Install runs an Updater on another thread
 * while a timer polls its Phase, Pct and Step, and a shared volatile flag carries Cancel or window
 * closing to it. On success it starts the launcher found in root and closes this window.
 */
using System;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;

// A janela: versão no título, o disco escolhido em config/rda.ini e, se
// houver, o aviso da release nova com o botão que instala.
sealed class LauncherForm : Form {
    /// <summary>
    /// Shown in the title and handed to ReleaseUpdate.Check as the installed version; a label, a
    /// space and then the numbers.
    /// </summary>
    const string Version = "beta 1.0.0";   // a instalada, no formato de ReleaseUpdate.Check
    /// <summary>
    /// The ini, the .update work folder and the launcher started after an update all resolve under
    /// this folder.
    /// </summary>
    readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    readonly Label disc = new Label(), news = new Label(), step = new Label();
    readonly LinkLabel link = new LinkLabel();
    readonly Button choose = new Button(), update = new Button(), cancel = new Button();
    readonly ProgressBar bar = new ProgressBar();
    /// <summary>
    /// Ticks on the UI thread, so it can touch the bar directly; it runs only while Busy(true) is
    /// in effect.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
    ReleaseUpdate release; Updater updater;
    /// <summary>
    /// Written on the UI thread and read on the updater's thread through the lambda built in
    /// Install, so each write must be seen across threads.
    /// </summary>
    volatile bool cancelled;

    public LauncherForm(string[] args) {
        Text = "Launcher " + Version;
        ClientSize = new Size(480, 250);
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        disc.SetBounds(12, 12, 456, 34); choose.SetBounds(12, 50, 160, 28);
        news.SetBounds(12, 92, 456, 62); link.SetBounds(12, 160, 340, 20); update.SetBounds(368, 156, 100, 28);
        bar.SetBounds(12, 194, 340, 22); cancel.SetBounds(368, 192, 100, 28); step.SetBounds(12, 222, 456, 20);
        choose.Text = "Choose disc image…"; update.Text = "Update"; cancel.Text = "Cancel";
        Controls.AddRange(new Control[] { disc, choose, news, link, update, bar, cancel, step });
        // These stay hidden until ShowRelease has a release to show.
        news.Visible = link.Visible = update.Visible = false;
        // Hides the progress row and stops the timer before any update runs.
        Busy(false);
        // Ini.Get returns null when the key is absent, which leads to the "No disc image chosen."
        // text.
        string iso = Ini.Get(root, "iso");
        disc.Text = string.IsNullOrEmpty(iso) ? "No disc image chosen." : "Disc image: " + iso;

        choose.Click += delegate {
            using (OpenFileDialog d = new OpenFileDialog { Filter = "PS2 disc image (*.iso)|*.iso" })
                if (d.ShowDialog(this) == DialogResult.OK) UseDisc(d.FileName);
        };
        // The link is visible only after ShowRelease has set release, so release is set whenever
        // this runs.
        link.LinkClicked += delegate { Process.Start(release.Url); };
        update.Click += delegate { Install(); };
        cancel.Click += delegate { cancelled = true; };
        // Closing during an install signals the worker to stop; its later Ui call on the closed
        // window is swallowed.
        FormClosing += delegate { cancelled = true; };
        timer.Tick += delegate {
            Updater u = updater;
            // Nothing to show until Install sets updater; it is cleared again when the run ends.
            if (u == null) return;
            // Phase 0: nada medido ainda
            bar.Style = u.Phase == 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            // The bar keeps its default 0 to 100 range, so Pct must stay in it or setting Value
            // throws.
            bar.Value = u.Pct; step.Text = u.Step;
        };
        // Limpa o que a atualização anterior deixou e só então procura release nova.
        Load += delegate {
            // Cleanup runs before Check, so leftovers are gone before a new release can be
            // installed; the background flag lets the process exit while the network call is still
            // pending.
            new Thread(() => {
                Updater.Cleanup(root);
                ReleaseUpdate r = ReleaseUpdate.Check(Version);
                // Controls may only be touched on the UI thread, so the result goes through Ui.
                if (r != null) Ui(delegate { ShowRelease(r); });   // sem novidade ou sem rede: nada aparece
            }) { IsBackground = true }.Start();
        };
    }

    void ShowRelease(ReleaseUpdate r) {
        release = r;
        news.Text = r.Headline + "\n" + r.Summary; link.Text = r.Label;
        news.Visible = link.Visible = update.Visible = true;
        // A release without a zip is still announced, but the button stays disabled.
        update.Enabled = r.CanInstall;
    }

    // Disco aprovado vai para config/rda.ini; reprovado só mostra o motivo.
    internal void UseDisc(string path) {
        // Disc.Check returns null on success with the volume name in volume, or otherwise a
        // message for the user.
        string volume, error = Disc.Check(path, out volume);
        if (error != null) { MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Only the iso key is replaced; the other lines of the ini stay as they are.
        Ini.Set(root, new Dictionary<string, string> { { "iso", path } });
        disc.Text = "Disc image: " + path + " (volume " + volume + ")";
    }

    void Install() {
        // Reset, so that a Cancel from an earlier run does not stop this one.
        cancelled = false;
        // The lambda reads the field on each call, so a later Cancel click reaches the running
        // updater.
        Updater u = updater = new Updater(root, release, () => cancelled);
        Busy(true);
        new Thread(() => {
            Exception error = null;
            // Any failure is caught here and reported on the UI thread instead of ending the
            // process.
            try { u.Run(); } catch (Exception ex) { error = ex; }
            Ui(delegate {
                updater = null; Busy(false);
                // After a cancel no message is shown; any other failure shows its message.
                if (error == null) { Process.Start(Path.Combine(root, Updater.LauncherName)); Close(); }
                else if (!(error is OperationCanceledException))
                    MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            });
        }) { IsBackground = true }.Start();
    }

    void Busy(bool on) {
        choose.Enabled = update.Enabled = !on;
        bar.Visible = cancel.Visible = step.Visible = timer.Enabled = on;
        // Runs on both calls, so each install starts with an empty bar and step text.
        bar.Value = 0; step.Text = "";
    }

    void Ui(MethodInvoker m) {
        // BeginInvoke throws InvalidOperationException once the window handle is gone.
        try { BeginInvoke(m); } catch (InvalidOperationException) { }   // janela já fechada
    }

    // Espaço livre no disco de root, em MB.
    public static void CheckSpace(string root, long megabytes) {
        // Integer division rounds down to whole MB; for example, 1.9 MB free counts as 1, so a
        // request for 2 MB fails.
        long free = new DriveInfo(root).AvailableFreeSpace / (1024 * 1024);
        if (free < megabytes)
            throw new IOException("Not enough free disk space: the update needs " + megabytes
                + " MB and the drive has " + free + " MB free.");
    }

    // Um só launcher mexe no port por vez; Dispose solta.
    public static IDisposable AcquireLock(string dir, string name) {
        // FileShare.None makes the open exclusive, so a second holder gets an IOException. The
        // returned stream is the lock, and disposing it releases the lock.
        try { return new FileStream(Path.Combine(dir, name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new IOException("The launcher is busy in another window. Close it and try again."); }
    }
}
