/*
 * Checks and installs a release described by an XML manifest that is signed on the server. Check
 * downloads the manifest and its signature and verifies them with the RSA public key given to the
 * constructor. It then compares each listed file under Root by size and SHA-256, and builds a Plan
 * mapping each mismatch to a local copy that already matches, or to null with its size added to
 * the download total. Apply fetches the null entries into a downloads folder named by hash and
 * verifies every entry. Only then does it copy them into Root and write the manifest there, which
 * Current reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Serialization;

namespace Deathlink.Update
{
    [XmlRoot("manifest")]
    public class Manifest
    {
        public string version;
        public int revision;
        public string notes;
        [XmlArrayItem("file")] public List<Part> files = new List<Part>();
    }

    public class Part
    {
        public string path;
        public long size;
        public string sha256;
    }

    public class Plan
    {
        public Manifest manifest;
        /// <summary>
        /// Sum in bytes of the sizes of pending files with no local copy; Apply uses it as the
        /// progress total.
        /// </summary>
        public long download;
        // Each file that is not installed as the manifest says, with the file on this computer
        // that already holds it, or null when it must come from the server.
        public Dictionary<Part, string> pending = new Dictionary<Part, string>();
    }

    public class Result
    {
    }

    public class Updater
    {
        private readonly string server, key;

        public string Root { get; private set; }
        /// <summary>
        /// Receives a status text, a done count and a total. Check passes the file index and file
        /// count, Apply passes bytes fetched and the plan's download total. The first call passes 0
        /// and 0.
        /// </summary>
        public Action<string, long, long> Progress;

        public Updater(string root, string server, string key)
        {
            Root = root;
            this.server = server;
            this.key = key;
        }

        /// <summary>
        /// Seeds are folders that may already hold the files; null or nonexistent entries are
        /// skipped. Throws InvalidDataException on a bad signature and OperationCanceledException
        /// when stopped between files.
        /// </summary>
        public Plan Check(string[] seeds, CancellationToken token)
        {
            Progress?.Invoke("Загружаю описание обновления…", 0, 0);
            byte[] data, signature;
            using (WebClient client = new WebClient())
            {
                data = client.DownloadData(Address("manifest.xml"));
                signature = client.DownloadData(Address("manifest.sig"));
            }
            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(key);
                // The signature covers the exact downloaded bytes, so these are verified before
                // parsing, and the same buffer is then read.
                if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new InvalidDataException("Подпись обновления не подтверждена. Обновление отклонено.");
            }
            Plan plan = new Plan { manifest = Read(new MemoryStream(data)) };
            for (int i = 0; i < plan.manifest.files.Count; i++)
            {
                Part part = plan.manifest.files[i];
                token.ThrowIfCancellationRequested();
                Progress?.Invoke("Проверяю файлы: " + part.path, i, plan.manifest.files.Count);
                if (Matches(Path.Combine(Root, part.path), part)) continue;
                // The kept download is tried before the seed folders, and Find returns the first
                // match or null. Example: a file missing from Root but matching in a seed maps to
                // that seed path and adds nothing to download.
                List<string> candidates = new List<string> { Kept(part) };
                foreach (string seed in seeds)
                    if (seed != null && Directory.Exists(seed)) candidates.Add(Path.Combine(seed, part.path));
                plan.pending[part] = candidates.Find(candidate => Matches(candidate, part));
                if (plan.pending[part] == null) plan.download += part.size;
            }
            return plan;
        }

        /// <summary>
        /// Expects a Plan from Check. Throws on any file that does not match, or on cancellation,
        /// before anything in Root is changed.
        /// </summary>
        public Result Apply(Plan plan, CancellationToken token)
        {
            long done = 0;
            foreach (KeyValuePair<Part, string> item in plan.pending)
            {
                Part part = item.Key;
                token.ThrowIfCancellationRequested();
                Progress?.Invoke("Проверяю файлы: " + part.path, done, plan.download);
                if (item.Value == null)
                {
                    // Kept under its hash until it is installed, so a stopped update finds it on the
                    // next check.
                    Directory.CreateDirectory(Path.GetDirectoryName(Kept(part)));
                    using (WebClient client = new WebClient())
                    using (Stream input = client.OpenRead(Address(part.path)))
                    using (FileStream output = File.Create(Kept(part)))
                    {
                        // Cancellation is checked after each block, so a stop can leave a partial
                        // file under the hash name. Matches rejects it by size or hash on the next
                        // Check, and File.Create overwrites it.
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            done += read;
                            Progress?.Invoke("Загружаю: " + part.path, done, plan.download);
                        }
                    }
                }
                // Seed copies are hashed again here along with downloads, because they may have
                // changed since Check.
                if (!Matches(item.Value ?? Kept(part), part))
                    throw new InvalidDataException("Файл " + part.path + " повреждён: его содержимое не совпадает с обновлением.");
            }
            // Installed only once every file is here and verified, so a stop or a damaged file
            // leaves the current game whole.
            foreach (KeyValuePair<Part, string> item in plan.pending)
            {
                string target = Path.Combine(Root, item.Key.path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(item.Value ?? Kept(item.Key), target, true);
            }
            // The kept copies are removed only after every file has been copied into Root.
            string downloads = Path.Combine(Root, "downloads");
            if (Directory.Exists(downloads)) Directory.Delete(downloads, true);
            // Written last, so Current reports the new manifest only once the files are in place.
            using (FileStream stream = File.Create(Path.Combine(Root, "manifest.xml")))
                new XmlSerializer(typeof(Manifest)).Serialize(stream, plan.manifest);
            return new Result();
        }

        public Manifest Current()
        {
            string path = Path.Combine(Root, "manifest.xml");
            // Null means no update has been applied in Root.
            if (!File.Exists(path)) return null;
            using (FileStream stream = File.OpenRead(path)) return Read(stream);
        }

        public string Executable()
        {
            string path = Path.GetFullPath(Path.Combine(Root, "DEATHLINK.exe"));
            return File.Exists(path) ? path : null;
        }

        public FileStream Lock()
        {
            // FileShare.None makes any second open fail while the returned stream is open. That
            // IOException is rethrown with a message for the user.
            try { return new FileStream(Path.Combine(Root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException e) { throw new IOException("Обновление уже идёт в другом окне лаунчера.", e); }
        }

        private Uri Address(string path)
        {
            // Resolved relative to the server address, which needs a trailing slash for the path
            // to be appended rather than replace its last segment.
            return new Uri(new Uri(server), path);
        }

        private string Kept(Part part)
        {
            // Named only by content hash, so parts with the same hash share one kept file.
            return Path.Combine(Root, "downloads", part.sha256);
        }

        private static Manifest Read(Stream stream)
        {
            return (Manifest)new XmlSerializer(typeof(Manifest)).Deserialize(stream);
        }

        private static bool Matches(string path, Part part)
        {
            // Size is compared first, so a missing or wrongly sized file is rejected without
            // hashing. The hash is compared as hex, ignoring case.
            if (!File.Exists(path) || new FileInfo(path).Length != part.size) return false;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), part.sha256, StringComparison.OrdinalIgnoreCase);
        }
    }
}
