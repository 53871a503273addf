// Stand-in for GitHub's releases (API, atom feed and downloads), not GitHub itself: it answers
// only what ReleaseUpdate and Updater ask, on loopback, for tests and tries on this machine
// (RDA_GITHUB points the launcher at it). Uso: mono Releases.exe PORTA PASTA. Cada subpasta da
// PASTA é uma release com o nome da tag: notes.md é o texto, um arquivo "draft" marca rascunho e
// o resto são os assets. Tudo é lido da pasta a cada pedido.
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

static class ReleaseServer {
    static void Main(string[] args) {
        string dir = Path.GetFullPath(args[1]);
        HttpListener l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        l.Start();
        Console.WriteLine("Serving the releases in " + dir + " at http://127.0.0.1:" + args[0]);
        while (true) {
            HttpListenerContext c = l.GetContext();
            try { Answer(c, dir); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); c.Response.StatusCode = 500; }
            c.Response.Close();
        }
    }

    static void Answer(HttpListenerContext c, string dir) {
        // {owner}/{repo}/..., ou repos/{owner}/{repo}/releases na API
        string[] p = c.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        bool api = p[0] == "repos";
        string repo = "http://" + c.Request.Url.Authority + "/" + string.Join("/", p.Skip(api ? 1 : 0).Take(2));
        string[] tags = Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(Path.GetFileName).OrderBy(t => t, StringComparer.Ordinal).ToArray() : new string[0];
        byte[] body = null;
        if (api && p.Length == 4 && p[3] == "releases")
            body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(tags.Select(t => new Dictionary<string, object> {
                { "tag_name", t }, { "draft", File.Exists(Path.Combine(dir, t, "draft")) },
                { "body", File.Exists(Path.Combine(dir, t, "notes.md")) ? File.ReadAllText(Path.Combine(dir, t, "notes.md")) : "" },
                { "assets", Assets(dir, t).Select(f => new Dictionary<string, object> {
                    { "name", Path.GetFileName(f) }, { "size", new FileInfo(f).Length }, { "digest", "sha256:" + Sha256(f) },
                    { "browser_download_url", repo + "/releases/download/" + Uri.EscapeDataString(t) + "/" + Uri.EscapeDataString(Path.GetFileName(f)) }
                }).ToArray() }
            }).ToArray()));
        else if (!api && p.Length == 3 && p[2] == "releases.atom") {
            XNamespace a = "http://www.w3.org/2005/Atom";
            body = Encoding.UTF8.GetBytes(new XElement(a + "feed", new XElement(a + "title", "Releases"),
                tags.Where(t => !File.Exists(Path.Combine(dir, t, "draft"))).Select(t => new XElement(a + "entry",
                    new XElement(a + "title", t), new XElement(a + "link", new XAttribute("rel", "alternate"),
                        new XAttribute("href", repo + "/releases/tag/" + Uri.EscapeDataString(t)))))).ToString());
        } else if (!api && p.Length == 6 && p[2] == "releases" && p[3] == "download") {
            string f = Assets(dir, p[4]).FirstOrDefault(x => Path.GetFileName(x) == p[5]);
            if (f != null) body = File.ReadAllBytes(f);
        }
        if (body == null) { c.Response.StatusCode = 404; return; }
        c.Response.ContentLength64 = body.Length;
        c.Response.OutputStream.Write(body, 0, body.Length);
    }

    // Os arquivos da release, menos o texto e a marca de rascunho.
    static IEnumerable<string> Assets(string dir, string tag) {
        string d = Path.Combine(dir, tag);
        if (!Directory.Exists(d)) return new string[0];
        return Directory.GetFiles(d).Where(f => Path.GetFileName(f) != "notes.md" && Path.GetFileName(f) != "draft")
            .OrderBy(f => f, StringComparer.Ordinal);
    }

    static string Sha256(string file) {
        using (SHA256 h = SHA256.Create()) using (FileStream s = File.OpenRead(file))
            return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    }
}
