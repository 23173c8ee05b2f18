// Stand-in for the update server: publishes an app folder as a release (full package, a patch from
// an earlier release when one is given, and version.json), then serves the folder over HTTP on
// 127.0.0.1 until it is ended.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ComJalvolin.UpdateServer
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 4 && args.Length != 6)
            {
                Console.Error.WriteLine("usage: UpdateServer.exe <wwwDir> <port> <version> <appDir> [<fromVersion> <fromAppDir>]");
                return 2;
            }
            string www = Path.GetFullPath(args[0]);
            string port = args[1];
            string version = args[2];
            string updateDir = Path.Combine(www, "update");
            Directory.CreateDirectory(updateDir);
            string baseUrl = "http://127.0.0.1:" + port + "/update/";

            Dictionary<string, string> files = ListFiles(args[3]);
            string zipName = "COM-JALVOLIN-" + version + ".zip";
            string zipPath = Path.Combine(updateDir, zipName);
            WriteZip(zipPath, files, null);

            var fileEntries = new Dictionary<string, object>();
            foreach (var kv in files)
            {
                fileEntries[kv.Key] = Entry(kv.Value, null);
            }
            var manifest = Entry(zipPath, baseUrl + zipName);
            manifest["version"] = version;
            manifest["notes"] = new[] { "COM-JALVOLIN " + version };
            manifest["files"] = fileEntries;

            if (args.Length == 6)
            {
                // The patch carries what is new or changed since the earlier release, and lists
                // in _patch.json what that release had and this one no longer has.
                Dictionary<string, string> from = ListFiles(args[5]);
                var changed = new Dictionary<string, string>();
                foreach (var kv in files)
                {
                    string old;
                    if (!from.TryGetValue(kv.Key, out old) || Sha256File(old) != Sha256File(kv.Value)) changed[kv.Key] = kv.Value;
                }
                var deletes = new List<string>();
                foreach (string rel in from.Keys)
                {
                    if (!files.ContainsKey(rel)) deletes.Add(rel);
                }
                string patchName = "COM-JALVOLIN-" + args[4] + "-to-" + version + ".zip";
                string patchPath = Path.Combine(updateDir, patchName);
                WriteZip(patchPath, changed, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "delete", deletes } }));
                manifest["patches"] = new Dictionary<string, object> { { args[4], Entry(patchPath, baseUrl + patchName) } };
            }
            File.WriteAllText(Path.Combine(updateDir, "version.json"), new JavaScriptSerializer().Serialize(manifest), new UTF8Encoding(false));

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("serving " + www + " on http://127.0.0.1:" + port + "/ (release " + version + ")");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    string path = Path.Combine(www, Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/'));
                    Console.WriteLine("GET " + ctx.Request.Url.AbsolutePath);
                    if (ctx.Request.HttpMethod != "GET" || !File.Exists(path))
                    {
                        ctx.Response.StatusCode = 404;
                    }
                    else
                    {
                        byte[] body = File.ReadAllBytes(path);
                        ctx.Response.ContentLength64 = body.Length;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    ctx.Response.Close();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("request: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Each file below dir, keyed by its path relative to dir with '/'.
        /// </summary>
        static Dictionary<string, string> ListFiles(string dir)
        {
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var files = new Dictionary<string, string>();
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                files[f.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/')] = f;
            }
            return files;
        }

        static void WriteZip(string zipPath, Dictionary<string, string> files, string patchJson)
        {
            File.Delete(zipPath);
            using (ZipArchive za = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var kv in files)
                {
                    za.CreateEntryFromFile(kv.Value, kv.Key);
                }
                if (patchJson != null)
                {
                    using (var w = new StreamWriter(za.CreateEntry("_patch.json").Open(), new UTF8Encoding(false)))
                    {
                        w.Write(patchJson);
                    }
                }
            }
        }

        static Dictionary<string, object> Entry(string path, string url)
        {
            var e = new Dictionary<string, object>();
            if (url != null) e["url"] = url;
            e["size"] = new FileInfo(path).Length;
            e["sha256"] = Sha256File(path);
            return e;
        }

        static string Sha256File(string path)
        {
            using (var stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
