using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Security.Cryptography;

static class Program {
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    [STAThread]
    static int Main(string[] args) {
        // Exit code 0 means the disc passed, 1 that it failed, with the reason printed.
        if (args.Length == 2 && args[0] == "--check") {
            string volume;
            string error = Disc.Check(args[1], out volume);
            Console.WriteLine(error != null ? error : "OK: " + Disc.Serial + " (volume " + volume + ")");
            return error == null ? 0 : 1;
        }
        // Set before any request; .NET 4.5 does not enable TLS 1.2 by default. The offline --check
        // path above never needs it.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        if (args.Length == 2 && args[0] == "--check-update") {
            ReleaseUpdate u = ReleaseUpdate.Check(args[1]);
            // Exit code 1 also covers no network and an unparsable installed version.
            if (u == null) { Console.WriteLine("no update"); return 1; }
            Console.WriteLine(u.Pretty + " | " + u.Headline + "\n" + u.Summary
                + "\n" + u.ZipUrl + " " + u.ZipSize + " sha256=" + u.ZipSha256);
            return 0;
        }
        try { SetProcessDPIAware(); } catch { }   // texto claro em DPI alto
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherForm(args));
        return 0;
    }
}

// O que saiu depois desta release, pelas releases do GitHub. Pela tag:
// produção acima de candidato acima de beta acima de alpha, e os números
// mandam dentro do mesmo tipo. Rascunhos não contam.
sealed class ReleaseUpdate {
    const string Repo = "lanrarel/dead-aim-pc-port-public";
    // RDA_GITHUB (ex.: http://127.0.0.1:8765) fica no lugar de github.com e
    // api.github.com; sem ela, o GitHub mesmo.
    static readonly string Host = Environment.GetEnvironmentVariable("RDA_GITHUB");
    static readonly string Releases = (Host ?? "https://github.com") + "/" + Repo + "/releases";
    // Pela API do GitHub, que devolve o texto de cada release e o arquivo
    // que é o port, com tamanho e digest; o atom só entrega a página.
    static readonly string Api = (Host ?? "https://api.github.com") + "/repos/" + Repo
        + "/releases?per_page=30";
    static readonly string TagUrl = Releases + "/tag/";
    static readonly string DownloadUrl = Releases + "/download/";
    // X.Y.Z, com v opcional e, se tiver, alpha/beta/rc e número.
    static readonly Regex TagPattern = new Regex(
        @"\Av?([0-9]+\.[0-9]+\.[0-9]+)(?:-(alpha|beta|rc)(?:[.-]([0-9]+))?)?\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    readonly Version number; readonly int stage, revision;
    readonly string tag;          // como está na página, com o v se tiver
    public string ZipUrl, ZipSha256; public long ZipSize;   // do port; da API
    public string Label { get { return tag.TrimStart('v', 'V'); } }
    public string Url { get { return TagUrl + Uri.EscapeDataString(tag); } }
    public bool CanInstall { get { return ZipUrl != null && ZipSize > 0; } }
    public string Pretty {
        get { return new[] { "alpha ", "beta ", "rc ", "" }[stage] + number
            + (revision > 0 ? "." + revision : ""); }
    }
    public string Headline = "", Summary = "";

    ReleaseUpdate(Version number, int stage, int revision, string tag) {
        this.number = number; this.stage = stage;
        this.revision = revision; this.tag = tag;
    }

    // Uma tag fora do padrão não é nenhum port e não decide nada.
    static ReleaseUpdate Parse(string tag) {
        if (string.IsNullOrEmpty(tag)) return null;
        Match m = TagPattern.Match(tag);
        Version v; int r = 0;
        if (!m.Success || !Version.TryParse(m.Groups[1].Value, out v)
            || m.Groups[3].Success && !int.TryParse(m.Groups[3].Value, out r)) return null;
        // Order alpha 0 < beta 1 < rc 2 < production 3. Pretty indexes its array by this value, so
        // both must change together.
        int s = 3;   // produção é o padrão; candidato é mais que beta
        switch (m.Groups[2].Value.ToLowerInvariant()) {
            case "alpha": s = 0; break;
            case "beta":  s = 1; break;
            case "rc":    s = 2; break;
        }
        return new ReleaseUpdate(v, s, r, tag);
    }
    /// <summary>
    /// Version compares numerically: 1.10.0 beats 1.9.0. 1.2.0-rc.2 is older than 1.2.0 because
    /// stage 2 &lt; 3.
    /// </summary>
    bool IsNewerThan(ReleaseUpdate other) {
        int c = number.CompareTo(other.number);
        if (c != 0) return c > 0;
        if (stage != other.stage) return stage > other.stage;
        return revision > other.revision;
    }

    static ReleaseUpdate Installed(string installedVersion) {
        // "beta 1.2.3" becomes "1.2.3-beta" so it goes through the same tag rules; a string with
        // no space is parsed as a tag.
        int sp = installedVersion.IndexOf(' ');
        return Parse(sp < 0 ? installedVersion : installedVersion.Substring(sp + 1) + "-"
            + installedVersion.Substring(0, sp));
    }

    // Só o que de fato é mais novo que o instalado; todo o resto devolve
    // null.
    internal static ReleaseUpdate FindNewer(string installedVersion, Stream feed) {
        ReleaseUpdate installed = Installed(installedVersion);
        if (installed == null) return null;
        // No resolver and no DTD, so the feed cannot pull in outside entities.
        XmlDocument doc = new XmlDocument { XmlResolver = null };
        // Sem DTD e com limite de tamanho.
        XmlReaderSettings ls = new XmlReaderSettings {
            DtdProcessing = DtdProcessing.Prohibit,
            MaxCharactersInDocument = 2 * 1024 * 1024
        };
        using (XmlReader reader = XmlReader.Create(feed, ls)) doc.Load(reader);
        XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("atom", "http://www.w3.org/2005/Atom");

        // Starting from the installed one means an equal tag never wins; only strictly newer ones
        // replace it.
        ReleaseUpdate newest = installed;
        // Tag é o que a página de fato publica; versão no texto não conta.
        foreach (XmlElement link in
            doc.SelectNodes("/atom:feed/atom:entry/atom:link[@rel='alternate']", ns)) {
            string href = link.GetAttribute("href");
            // Links outside the releases tag path are ignored, whatever they point to.
            if (!href.StartsWith(TagUrl, StringComparison.Ordinal)) continue;
            ReleaseUpdate candidate = Parse(Uri.UnescapeDataString(
                href.Substring(TagUrl.Length)));
            // Só a mais nova, e mais nova que o instalado.
            if (candidate != null && candidate.IsNewerThan(newest)) newest = candidate;
        }
        // Same object means nothing beat the installed version.
        if (ReferenceEquals(newest, installed)) return null;
        // O feed não traz o texto da release: a manchete é só a versão.
        newest.Headline = "Version " + newest.Pretty;
        return newest;
    }

    // A API é quem tem o que instalar: o atom não traz o arquivo.
    static ReleaseUpdate FromApi(ReleaseUpdate current) {
        string body;
        HttpWebRequest hreq = (HttpWebRequest)WebRequest.Create(Api);
        hreq.UserAgent = "dead-aim-pc-port-launcher";
        hreq.Accept = "application/vnd.github+json";
        hreq.AutomaticDecompression = DecompressionMethods.GZip
            | DecompressionMethods.Deflate;
        hreq.Timeout = hreq.ReadWriteTimeout = 6000;
        using (WebResponse hres = hreq.GetResponse())
        using (StreamReader hr = new StreamReader(hres.GetResponseStream(), Encoding.UTF8))
            body = hr.ReadToEnd();
        // A serialização padrão do .NET 4 recusa respostas grandes.
        object[] rels = new System.Web.Script.Serialization.JavaScriptSerializer
            { MaxJsonLength = 16 * 1024 * 1024 }.DeserializeObject(body) as object[];
        if (rels == null) throw new InvalidDataException("unexpected answer from GitHub");

        ReleaseUpdate newest = current;
        foreach (object r in rels) {
            Dictionary<string, object> rel = r as Dictionary<string, object>;
            // Drafts are skipped even when their tag is newer.
            if (rel == null || Flag(rel, "draft")) continue;
            // Tag fora do padrão não decide nada.
            ReleaseUpdate x = Parse(Text(rel, "tag_name"));
            if (x == null || !x.IsNewerThan(newest)) continue;
            x.ReadNotes(Text(rel, "body"));
            // O que se instala é o primeiro .zip da release, baixado do
            // próprio repositório.
            object[] assets = rel.ContainsKey("assets") ? rel["assets"] as object[] : null;
            if (assets != null) foreach (object a in assets) {
                Dictionary<string, object> asset = a as Dictionary<string, object>;
                if (asset == null) continue;
                string zip = Text(asset, "browser_download_url");
                // digest vem do próprio GitHub ("sha256:<64 hex>"), e o
                // download compara antes de desempacotar qualquer coisa.
                string digest = Text(asset, "digest");
                // Only a .zip under this repository's download path qualifies; the first match
                // ends the search.
                if (!Text(asset, "name").EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    || !zip.StartsWith(DownloadUrl, StringComparison.Ordinal)) continue;
                long size;
                // A missing or non-numeric size skips the asset rather than the release.
                try { size = Convert.ToInt64(asset["size"]); }
                catch { continue; }
                x.ZipUrl = zip; x.ZipSize = size;
                // ZipSha256 stays null unless the digest is exactly "sha256:" plus 64 characters.
                if (digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                    && digest.Length == "sha256:".Length + 64)
                    x.ZipSha256 = digest.Substring("sha256:".Length).ToLowerInvariant();
                break;
            }
            // Kept as newest even without a usable .zip; CanInstall then stays false and Run
            // refuses it.
            newest = x;
        }
        return ReferenceEquals(newest, current) ? null : newest;
    }
    static string Text(Dictionary<string, object> d, string key) {
        object o; return d.TryGetValue(key, out o) && o is string ? (string)o : "";
    }
    static bool Flag(Dictionary<string, object> d, string key) {
        object o; return d.TryGetValue(key, out o) && o is bool && (bool)o;
    }

    // A primeira linha "# " do texto da release vira manchete e o primeiro
    // parágrafo da seção "## English" vira resumo; um <!-- launcher: -->
    // no texto da release manda no lugar do resumo.
    void ReadNotes(string body) {
        // "\r" is dropped so CRLF bodies split into clean lines.
        string[] lines = (body ?? "").Replace("\r", "").Split('\n');
        foreach (string l in lines)
            if (l.StartsWith("# ")) { Headline = Clean(l.Substring(2)); break; }
        if (Headline.Length == 0) Headline = "Version " + Pretty;

        Match h = Regex.Match(body ?? "", @"<!--\s*launcher:\s*(.*?)-->",
            RegexOptions.Singleline);
        if (h.Success) { Summary = Clean(h.Groups[1].Value); return; }

        // Without an "## English" heading the summary is the first paragraph of the whole body.
        int start = 0;
        for (int i = 0; i < lines.Length; i++)
            if (lines[i].Trim().Equals("## English", StringComparison.OrdinalIgnoreCase))
                { start = i + 1; break; }
        StringBuilder sb = new StringBuilder();
        for (int i = start; i < lines.Length; i++) {
            string l = lines[i].Trim();
            if (l.Length == 0 || l.StartsWith(">") || l.StartsWith("#") || l.StartsWith("|")
                || l.StartsWith("<") || l.StartsWith("---") || l.StartsWith("**[") || l.StartsWith("![")) {
                // Headings, quotes, tables and badges before the text are skipped; after it they
                // end the paragraph.
                if (sb.Length > 0) break;   // fim do primeiro parágrafo
                continue;                   // cabeçalho vem antes do texto
            }
            sb.Append(l).Append(' ');
        }
        Summary = Clean(sb.ToString());
    }
    // Texto vai parar num label do Windows Forms, onde o que não tem glifo
    // vira um quadradinho: links do GitHub saem inteiros
    // ("[Downloads](https://…)"), negrito vaza asterisco, e a flecha das
    // listas e os emojis das seções caem na fonte.
    static string Clean(string s) {
        // Images go before links: the link pattern would otherwise match the "[alt](url)" inside
        // "![alt](url)" and leave "!alt" in the text.
        s = Regex.Replace(s, @"!\[[^\]]*\]\([^)]*\)", "");    // imagem some
        s = Regex.Replace(s, @"\[([^\]]*)\]\([^)]*\)", "$1");
        // "**" goes first so a bold marker does not become two separate single asterisks.
        s = s.Replace("**", "").Replace("`", "").Replace("*", "");
        StringBuilder keep = new StringBuilder();
        foreach (char c in s) {                               // o que a fonte não tem
            // Removes surrogate halves, variation selectors, zero-width joiners and the
            // symbol/dingbat block U+2600–U+27BF.
            if (char.IsSurrogate(c)) continue;                // vira quadradinho
            if (c >= 0xFE00 && c <= 0xFE0F) continue;
            if (c == 0x200D) continue;
            if (c >= 0x2600 && c <= 0x27BF) continue;
            keep.Append(c);
        }
        // Collapses whatever gaps the removals left.
        return Regex.Replace(keep.ToString(), @"\s+", " ").Trim();
    }

    // Sem rede devolve null: a janela só avisa se deu certo. Primeiro a
    // API; se ela falhar, o feed atom.
    internal static ReleaseUpdate Check(string installedVersion) {
        ReleaseUpdate current = Installed(installedVersion);
        if (current == null) return null;
        // Any API failure falls back to the feed, which never carries an asset, so a release found
        // that way cannot be installed.
        try { return FromApi(current); }
        catch (Exception) { }           // 403/limite/JSON fora: feed como antes
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Releases + ".atom");
            req.UserAgent = "dead-aim-pc-port-launcher";
            req.Accept = "application/atom+xml";
            // The feed is taken only from the exact address; a redirect counts as a failure.
            req.AllowAutoRedirect = false;
            req.AutomaticDecompression = DecompressionMethods.GZip
                | DecompressionMethods.Deflate;
            req.Timeout = req.ReadWriteTimeout = 5000;
            using (WebResponse res = req.GetResponse())
            using (Stream stream = res.GetResponseStream()) {
                return FindNewer(installedVersion, stream);
            }
        } catch (WebException) {            // 404, sem rede
            return null;
        } catch (IOException) {             // leitura interrompida
            return null;
        } catch (XmlException) {            // feed inválido
            return null;
        }
    }
}

// Troca o port no lugar: sem interface nem mensagem, roda num fio e o
// formulário lê Phase/Pct/Step; o que dá errado sai como exceção.
sealed class Updater {
    public const string LauncherName = "Resident Evil Dead Aim.exe";
    readonly string root;
    readonly ReleaseUpdate release;
    readonly Func<bool> cancelled;
    /// <summary>
    /// Volatile because the form reads these from another thread.
    /// </summary>
    public volatile int Phase;   // 0 nenhuma · 1 baixando · 2 instalando
    public volatile int Pct;
    public volatile string Step = "";
    public Updater(string root, ReleaseUpdate release, Func<bool> cancelled) {
        this.root = root; this.release = release; this.cancelled = cancelled;
    }
    string Work { get { return Path.Combine(root, ".update"); } }
    // Apaga o que sobrou de uma atualização (download pela metade, backup),
    // tentando de novo enquanto os arquivos estiverem presos.
    public static void Cleanup(string root) {
        string work = Path.Combine(root, ".update");
        // Up to 20 tries, 500 ms apart: about 10 s while files are still held.
        for (int tentativa = 0; tentativa < 20 && Directory.Exists(work); tentativa++) {
            try { Directory.Delete(work, true); break; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            Thread.Sleep(500);
        }
    }

    public void Run() {
        if (!release.CanInstall) throw new InvalidOperationException("This release has no package to install.");
        Directory.CreateDirectory(Work);
        // Space is asked in MB: the package times 4 for zip, staging and backup, plus 64. A 100 MB
        // package needs 464 MB.
        LauncherForm.CheckSpace(root, release.ZipSize * 4 / (1024 * 1024) + 64);
        Phase = 1;
        string zip = Download();
        Phase = 2; Pct = 0;
        string staging = Path.Combine(Work, "staging");
        // A staging folder left by an earlier run is removed so its stale files are not installed.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Unpack(zip, staging);
        if (!File.Exists(Path.Combine(staging, LauncherName))
            || !File.Exists(Path.Combine(staging, "tools", "build.py")))
            throw new InvalidDataException("The downloaded package is incomplete. Try again later.");
        // Jogo aberto prende os arquivos do port: avisa antes de mexer em
        // qualquer coisa.
        if (Process.GetProcessesByName("rda_jogo").Length > 0)
            throw new IOException("Close the game before updating.");
        string buildDir = Path.Combine(root, ".build");
        Directory.CreateDirectory(buildDir);
        using (LauncherForm.AcquireLock(buildDir, "launcher.lock"))
            Install(staging, Path.Combine(Work, "backup-" + DateTime.UtcNow.Ticks));
        // Leftovers are not fatal here; Cleanup clears .update later. The backup is kept.
        try { File.Delete(zip); Directory.Delete(staging, true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        Step = "Restarting";
        Pct = 100;
    }

    string Download() {
        string zip = Path.Combine(Work, "update.zip");
        string part = zip + ".part";
        for (int attempt = 1; ; attempt++) {
            try {
                Step = "Downloading";
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(release.ZipUrl);
                req.UserAgent = "dead-aim-pc-port-launcher";
                req.AllowAutoRedirect = true;   // assets estão em release-assets.githubusercontent.com
                req.Timeout = 20000;            // AutomaticDecompression não: o .zip já é comprimido
                req.ReadWriteTimeout = 30000;
                long got = 0, total = release.ZipSize;
                string digest;
                using (WebResponse res = req.GetResponse())
                using (Stream s = res.GetResponseStream())
                using (FileStream fs = File.Create(part))
                using (SHA256 h = SHA256.Create()) {
                    byte[] buf = new byte[1 << 16]; int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                        if (cancelled()) throw new OperationCanceledException();
                        got += n;
                        // The announced size is a hard ceiling; a longer stream aborts at once
                        // instead of filling the disk.
                        if (got > total) throw new InvalidDataException("the package is larger than announced");
                        fs.Write(buf, 0, n); h.TransformBlock(buf, 0, n, null, 0);
                        // total is above zero because Run checked CanInstall. 50 MB of 200 MB
                        // gives 25.
                        Pct = (int)(100 * got / total);
                        Step = "Downloading  ·  " + Mb(got) + " of " + Mb(total) + " MB";
                    }
                    // An empty final block closes the hash over everything fed in.
                    h.TransformFinalBlock(buf, 0, 0);
                    digest = BitConverter.ToString(h.Hash).Replace("-", "").ToLowerInvariant();
                }
                if (got != total) throw new IOException("the download was cut short");
                // Without a well-formed digest from the API, only the size check above guards the
                // package.
                if (release.ZipSha256 != null && digest != release.ZipSha256)
                    throw new InvalidDataException("the package did not pass the integrity check");
                // update.zip only appears once size and digest have passed; an interrupted
                // download leaves just the .part.
                if (File.Exists(zip)) File.Delete(zip);
                File.Move(part, zip);
                return zip;
            } catch (Exception ex) {
                try { File.Delete(part); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                // Cancelling is never retried. Other failures retry up to 3 attempts, 2.5 s apart,
                // each one restarting from zero because the .part was just deleted.
                if (ex is OperationCanceledException || cancelled()) throw new OperationCanceledException();
                if (attempt >= 3) throw new Exception("Could not download the update ("
                    + ex.Message + "). Check your internet connection and try again.");
                Step = "Connection problem, trying again (" + (attempt + 1) + " of 3)"; Thread.Sleep(2500);
            }
        }
    }
    static string Mb(long bytes) { return (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }
    void Unpack(string zip, string dir) {
        Step = "Unpacking";
        // The trailing separator keeps a sibling like "staging2" from passing the prefix test.
        // Entries that resolve outside the folder (via "..") are skipped without error.
        string full = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
        using (ZipArchive z = ZipFile.OpenRead(zip)) {
            int i = 0, total = Math.Max(1, z.Entries.Count);
            foreach (ZipArchiveEntry e in z.Entries) {
                i++;
                if (cancelled()) throw new OperationCanceledException();
                string dest = Path.GetFullPath(Path.Combine(dir, e.FullName));
                if (!dest.StartsWith(full, StringComparison.OrdinalIgnoreCase)) continue;
                if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(dest); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                e.ExtractToFile(dest, true);
                // Unpacking fills 0–40% and Install fills 40–100% of the same bar.
                Pct = 40 * i / total;
            }
        }
    }
    /// <summary>
    /// Settings, saves, disc images and work folders stay untouched even when the package carries
    /// them.
    /// </summary>
    static bool Protected(string rel) {
        rel = rel.Replace('/', '\\');
        foreach (string p in new[] { ".build\\", ".update\\", ".git\\", "bin\\", "saves\\", "disco\\", "logs\\" })
            if (rel.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (string p in new[] { "config\\rda.ini", "config\\launcher.ini" })
            if (rel.Equals(p, StringComparison.OrdinalIgnoreCase)) return true;
        return rel.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);
    }
    void Install(string staging, string backup) {
        Step = "Installing";
        // Trailing backslash so the Substring below yields a path relative to staging.
        string src = Path.GetFullPath(staging).TrimEnd('\\') + "\\";
        string[] files = Directory.GetFiles(staging, "*", SearchOption.AllDirectories);
        List<KeyValuePair<string, string>> moves = new List<KeyValuePair<string, string>>();
        try {
            for (int i = 0; i < files.Length; i++) {
                Pct = 40 + 60 * (i + 1) / files.Length;
                string rel = files[i].Substring(src.Length);
                if (Protected(rel)) continue;
                string dest = Path.Combine(root, rel);
                string bak = null;
                if (File.Exists(dest)) {
                    // Identical files are neither backed up nor recorded, so rollback never
                    // touches them.
                    if (SameContent(files[i], dest)) continue;
                    bak = Path.Combine(backup, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(bak));
                    // Read-only files would make the Move fail.
                    File.SetAttributes(dest, FileAttributes.Normal);
                    File.Move(dest, bak);
                } else Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Recorded before the copy, so a copy that fails halfway is still deleted and its
                // original restored.
                moves.Add(new KeyValuePair<string, string>(dest, bak));
                File.Copy(files[i], dest);
                File.SetLastWriteTimeUtc(dest, DateTime.UtcNow);
            }
        } catch (Exception ex) {
            // Undone newest first: each new file is deleted and its backup moved back, and a file
            // that was new (no backup) is only deleted. Errors are swallowed so one stuck file
            // does not stop the rest.
            for (int i = moves.Count - 1; i >= 0; i--) {
                try {
                    if (File.Exists(moves[i].Key)) File.Delete(moves[i].Key);
                    if (moves[i].Value != null) File.Move(moves[i].Value, moves[i].Key);
                } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            if (ex is UnauthorizedAccessException)
                throw new Exception("Windows did not allow the port's folder to be changed. Move the port to a folder of your own (not Program Files) and try again.");
            throw new Exception("The update could not be installed, nothing was changed (" + ex.Message + ").");
        }
    }
    // Todo update traz o pacote inteiro: arquivo local igual fica como está.
    static bool SameContent(string a, string b) {
        FileInfo fa = new FileInfo(a), fb = new FileInfo(b);
        if (fa.Length != fb.Length) return false;
        byte[] x = new byte[1 << 16], y = new byte[1 << 16];
        using (FileStream fsa = fa.OpenRead())
        using (FileStream fsb = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
            while (true) {
                int n = fsa.Read(x, 0, x.Length);
                if (n == 0) return true;
                int m = 0;
                // Read may return fewer bytes than asked, so y is filled up to exactly n before
                // comparing.
                while (m < n) { int k = fsb.Read(y, m, n - m); if (k <= 0) return false; m += k; }
                for (int i = 0; i < n; i++) if (x[i] != y[i]) return false;
            }
        }
    }
}

static class Disc {
    // Serial da versão americana, a única que o port aceita.
    public const string Serial = "SLUS_206.69";

    // Devolve a mensagem do motivo ou null se está tudo certo; com disco de
    // outro jogo mostra o BOOT2 que achou lá dentro.
    public static string Check(string path, out string volume) {
        volume = "";
        try {
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                // 64 KB is 32 sectors of 2048 bytes, enough to reach sector 16 read below.
                if (f.Length < 65536) return "This file is too small to be a PS2 disc image.";
                byte[] vd = ReadSector(f, 16);   // Primary Volume Descriptor, em todo ISO 9660
                // Type 1 plus "CD001" marks the primary descriptor in ISO 9660.
                if (vd[0] != 1 || Encoding.ASCII.GetString(vd, 1, 5) != "CD001")
                    return "Not a valid ISO image (no ISO 9660 volume found).";
                volume = Encoding.ASCII.GetString(vd, 40, 32).Trim();
                // Offset 158 holds the root directory's start sector and 166 its length, both
                // little-endian.
                int rootLba = BitConverter.ToInt32(vd, 158);
                int rootLen = BitConverter.ToInt32(vd, 166);
                byte[] cnf = ReadFile(f, rootLba, rootLen, "SYSTEM.CNF");
                if (cnf == null) return "This disc has no SYSTEM.CNF — it does not look like a PS2 game.";
                string text = Encoding.ASCII.GetString(cnf).ToUpperInvariant();
                if (text.IndexOf(Serial) < 0) {
                    string found = "";
                    int b = text.IndexOf("BOOT2");
                    // Takes the BOOT2 line up to its line break, or to the end if it is the last
                    // line.
                    if (b >= 0) { int e = text.IndexOf('\n', b); found = text.Substring(b, (e > b ? e : text.Length) - b).Trim(); }
                    return "Wrong game or region. Expected the USA release (SLUS-20669)" + (found.Length > 0 ? ", found " + found.Replace("BOOT2", "").Trim(' ', '=', '\r') : "") + ".";
                }
                return null;
            }
        } catch (Exception ex) {
            return "Could not read the file: " + ex.Message;
        }
    }
    static byte[] ReadSector(FileStream f, long lba) {
        byte[] buf = new byte[2048];
        f.Seek(lba * 2048, SeekOrigin.Begin);
        int done = 0;
        // A short read at end of file leaves the rest of the buffer as zeros.
        while (done < 2048) { int n = f.Read(buf, done, 2048 - done); if (n <= 0) break; done += n; }
        return buf;
    }
    // Só procura no diretório raiz do ISO 9660.
    static byte[] ReadFile(FileStream f, int dirLba, int dirLen, string name) {
        // Rounds up to whole sectors, at least one, and never reads more than 64.
        int sectors = Math.Max(1, (dirLen + 2047) / 2048);
        for (int s = 0; s < sectors && s < 64; s++) {
            byte[] sec = ReadSector(f, dirLba + s);
            int p = 0;
            while (p < 2048) {
                int len = sec[p];
                // A zero length ends this sector's records; the next record starts in the next
                // sector.
                if (len == 0) break;
                int nlen = sec[p + 32];
                string id = Encoding.ASCII.GetString(sec, p + 33, nlen);
                int semi = id.IndexOf(';');
                // ISO 9660 names end in ";1"; the version is cut before comparing.
                if (semi >= 0) id = id.Substring(0, semi);
                if (string.Equals(id, name, StringComparison.OrdinalIgnoreCase)) {
                    int lba = BitConverter.ToInt32(sec, p + 2);
                    int size = BitConverter.ToInt32(sec, p + 10);
                    // An empty or over-64 KB SYSTEM.CNF counts as not found.
                    if (size <= 0 || size > 65536) return null;
                    byte[] data = new byte[size];
                    f.Seek(lba * 2048L, SeekOrigin.Begin);
                    int got = 0;
                    while (got < size) { int n = f.Read(data, got, size - got); if (n <= 0) break; got += n; }
                    return data;
                }
                p += len;
            }
        }
        return null;
    }
}

// config/rda.ini, que o jogo lê. chave=valor, ';' na frente é comentário, e
// arquivo nosso nunca apanha BOM (o Notepad põe e o leitor guarda o BOM
// colado na primeira chave).
static class Ini {
    static string PathOf(string root) {
        return Path.Combine(root, "config", "rda.ini");
    }
    public static string Get(string root, string key) {
        try {
            foreach (string ln in File.ReadAllLines(PathOf(root), Encoding.UTF8))
                if (ln.StartsWith(key + "=")) return ln.Substring(key.Length + 1).Trim();
        } catch { }
        return null;
    }
    public static void Set(string root, Dictionary<string, string> values) {
        string path = PathOf(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        List<string> lines = new List<string>();
        try { lines.AddRange(File.ReadAllLines(path, Encoding.UTF8)); }
        catch (FileNotFoundException) { }   // primeira vez
        HashSet<string> done = new HashSet<string>();
        for (int i = 0; i < lines.Count; i++)
            foreach (KeyValuePair<string, string> kv in values)
                if (lines[i].StartsWith(kv.Key + "=")) { lines[i] = kv.Key + "=" + kv.Value; done.Add(kv.Key); }
        // The header comment is added only to a new or empty file.
        if (lines.Count == 0) lines.Add("; Resident Evil: Dead AIM by lanrarel — settings (also changed in game with F1)");
        foreach (KeyValuePair<string, string> kv in values)
            if (!done.Contains(kv.Key)) lines.Add(kv.Key + "=" + kv.Value);
        // Grava num temporário e troca de uma vez, para que quem lê o
        // arquivo nunca o ache pela metade.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // GetBytes never writes the UTF-8 preamble, so no BOM reaches the file.
        byte[] all = Encoding.UTF8.GetBytes(string.Join("\r\n", lines.ToArray()) + "\r\n");
        bool ok = false;
        try {
            // From here the temp file exists; ok marks that it must be deleted if anything below
            // throws.
            using (FileStream fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                ok = true;
                fs.Write(all, 0, all.Length);
                fs.Flush(true);
            }
            // File.Replace swaps the whole file at once, so readers see the old or the new one.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            ok = false;
        } finally {
            if (ok) { try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
}
