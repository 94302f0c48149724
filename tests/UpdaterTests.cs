/*
 * Tests Updater against a temporary folder that holds an install root and a server folder reached
 * through a file URI. Release writes files into the server folder and a manifest signed with a
 * given key. Updater builds an Updater that verifies with signer's public half. Each test instance
 * gets its own folder from the constructor, and Dispose deletes it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Xunit;

namespace Deathlink.Update.Tests
{
    public class UpdaterTests : IDisposable
    {
        // Stands in for the maker's key pair, whose private half is not here.
        private static readonly RSACryptoServiceProvider signer = new RSACryptoServiceProvider(1024);
        /// <summary>
        /// A random name per instance, so tests never share files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string root, server;

        public UpdaterTests()
        {
            root = Directory.CreateDirectory(Path.Combine(folder, "root")).FullName;
            server = Directory.CreateDirectory(Path.Combine(folder, "server")).FullName;
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // Writes the files into the server folder and signs a manifest that lists them.
        private void Release(RSA key, params string[] pathsAndContents)
        {
            Manifest manifest = new Manifest { version = "1.1", revision = 2, notes = "Новое" };
            // Arguments alternate path and content, so the array length must be even.
            for (int i = 0; i < pathsAndContents.Length; i += 2)
            {
                byte[] content = Encoding.UTF8.GetBytes(pathsAndContents[i + 1]);
                string file = Path.Combine(server, pathsAndContents[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, content);
                manifest.files.Add(new Part { path = pathsAndContents[i], size = content.Length,
                    sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(content)).Replace("-", "") });
            }
            using (MemoryStream stream = new MemoryStream())
            {
                new XmlSerializer(typeof(Manifest)).Serialize(stream, manifest);
                File.WriteAllBytes(Path.Combine(server, "manifest.xml"), stream.ToArray());
                // The signature covers the same bytes written as manifest.xml, which are the bytes
                // Check verifies.
                File.WriteAllBytes(Path.Combine(server, "manifest.sig"),
                    key.SignData(stream.ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        private Updater Updater()
        {
            // The trailing slash keeps Address appending names inside the server folder.
            // ToXmlString(false) exports only the public key.
            return new Updater(root, new Uri(server + "/").AbsoluteUri, signer.ToXmlString(false));
        }

        [Fact]
        public void CheckCountsOnlyMissingFilesAndApplyInstallsThem()
        {
            // current.pak already sits in root, seeded.pak in the seed folder, and the executable
            // and new.pak only on the server. So download is 4 + 12 = 16 bytes.
            Release(signer, "DEATHLINK.exe", "game", "data/current.pak", "same", "data/seeded.pak", "seed", "data/new.pak", "twelve bytes");
            Directory.CreateDirectory(Path.Combine(root, "data"));
            File.WriteAllText(Path.Combine(root, "data/current.pak"), "same");
            string seed = Path.Combine(folder, "seed");
            Directory.CreateDirectory(Path.Combine(seed, "data"));
            File.WriteAllText(Path.Combine(seed, "data/seeded.pak"), "seed");
            Updater updater = Updater();

            // The null entry checks that null seeds are skipped.
            Plan plan = updater.Check(new string[] { null, seed }, CancellationToken.None);
            Assert.Equal("1.1", plan.manifest.version);
            Assert.Equal("game".Length + "twelve bytes".Length, plan.download);
            // Check alone leaves root unchanged.
            Assert.Null(updater.Executable());

            updater.Apply(plan, CancellationToken.None);
            Assert.Equal(2, updater.Current().revision);
            Assert.Equal(Path.Combine(root, "DEATHLINK.exe"), updater.Executable());
            Assert.Equal("seed", File.ReadAllText(Path.Combine(root, "data/seeded.pak")));
            // After Apply every file matches, so a second check has nothing to fetch.
            Assert.Equal(0, updater.Check(new string[] { null }, CancellationToken.None).download);
        }

        [Fact]
        public void ManifestSignedByAnotherKeyIsRefused()
        {
            // A fresh key signs the manifest, so verification with signer's public key fails.
            Release(new RSACryptoServiceProvider(1024), "DEATHLINK.exe", "game");
            Assert.Throws<InvalidDataException>(() => Updater().Check(new string[] { null }, CancellationToken.None));
        }

        [Fact]
        public void FileThatDoesNotMatchItsHashIsNotInstalled()
        {
            Release(signer, "DEATHLINK.exe", "game");
            // The served file is replaced after signing with content of the same length. It passes
            // the size test and is refused by the hash.
            File.WriteAllText(Path.Combine(server, "DEATHLINK.exe"), "evil");
            Updater updater = Updater();
            Plan plan = updater.Check(new string[] { null }, CancellationToken.None);
            Assert.Throws<InvalidDataException>(() => updater.Apply(plan, CancellationToken.None));
            // Neither the executable nor manifest.xml reached root.
            Assert.Null(updater.Executable());
            Assert.Null(updater.Current());
        }

        [Fact]
        public void StoppedApplyKeepsCompletedDownloads()
        {
            Release(signer, "first.pak", "first", "second.pak", "second");
            Updater updater = Updater();
            Plan plan = updater.Check(new string[] { null }, CancellationToken.None);
            CancellationTokenSource cancellation = new CancellationTokenSource();
            // Stops the update once the first file has come in whole.
            updater.Progress = (text, done, total) => { if (done == "first".Length) cancellation.Cancel(); };
            Assert.Throws<OperationCanceledException>(() => updater.Apply(plan, cancellation.Token));

            // With it gone from the server, the second run can only take it from the kept
            // download.
            File.Delete(Path.Combine(server, "first.pak"));
            updater.Progress = null;
            plan = updater.Check(new string[] { null }, CancellationToken.None);
            // Only second.pak counts, since first.pak matches its kept copy.
            Assert.Equal("second".Length, plan.download);
            updater.Apply(plan, CancellationToken.None);
            Assert.Equal("first", File.ReadAllText(Path.Combine(root, "first.pak")));
        }

        [Fact]
        public void PlayWithoutAnInstalledGameThrows()
        {
            // The fresh root holds no DEATHLINK.exe.
            Assert.Throws<FileNotFoundException>(() => Program.Play(Updater()));
        }
    }
}
