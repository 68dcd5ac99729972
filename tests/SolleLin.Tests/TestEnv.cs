using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace SolleLin.Tests
{
    /// <summary>
    /// One collection for every test class: they share Core's settings, its cache and the patch port, so
    /// they run one at a time, and the temporary folder goes when all have run.
    /// </summary>
    [CollectionDefinition("SolleLin")]
    public class SolleLinCollection : ICollectionFixture<TemporaryFolder> { }

    public sealed class TemporaryFolder : IDisposable
    {
        public void Dispose() { Directory.Delete(TestEnv.Top, true); }
    }

    /// <summary>Shared setup: a private settings and log folder, temporary folders, releases signed with a test key.</summary>
    static class TestEnv
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        public static readonly string PublicKey = Key.ToXmlString(false);
        static readonly BlockingCollection<Action> ui = UiThread();
        public static readonly string Top = Path.Combine(Path.GetTempPath(), "sollelin-test-" + Guid.NewGuid().ToString("N"));

        static TestEnv()
        {
            // Settings, hash cache and game logs go to a fresh folder, before any Core call.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Top, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Top, "data"));
            Core.RetryDelay = 5;
        }

        public static void Init() { }

        /// <summary>
        /// Every window of the tests runs on one STA thread, in turn: Mono posts each await's
        /// continuation to the thread that made the first control.
        /// </summary>
        public static void OnUi(Action action) { ui.Add(action); }

        static BlockingCollection<Action> UiThread()
        {
            BlockingCollection<Action> actions = new BlockingCollection<Action>();
            Thread thread = new Thread(() => { foreach (Action action in actions.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return actions;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Top, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A minimal PE header: 64-bit (AMD64, PE32+) or 32-bit (i386, PE32).</summary>
        public static byte[] Pe(bool x64)
        {
            byte[] data = new byte[512];
            data[0] = (byte)'M'; data[1] = (byte)'Z'; data[60] = 64;
            data[64] = (byte)'P'; data[65] = (byte)'E';
            BitConverter.GetBytes((ushort)(x64 ? 0x8664 : 0x014C)).CopyTo(data, 68);
            BitConverter.GetBytes((ushort)(x64 ? 0x020B : 0x010B)).CopyTo(data, 88);
            return data;
        }

        public static void Write(string root, string relative, byte[] data)
        {
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        /// <summary>The files that make Core.IsGame true, with the given game exe.</summary>
        public static void WriteGame(string root, byte[] exe)
        {
            Write(root, Core.GameExe, exe);
            Write(root, "Resource/harita.bin", Encoding.ASCII.GetBytes("harita"));
            Write(root, "data/ui/FightUINew.json", Encoding.ASCII.GetBytes("{}"));
        }

        public static string Sign(Manifest m)
        {
            m.signature = Convert.ToBase64String(Key.SignData(new UTF8Encoding(false).GetBytes(Core.CanonicalText(m)), "SHA256"));
            return Core.Json.Serialize(m);
        }

        /// <summary>A release folder as the patch server serves it: files/ and a manifest.json signed with the test key.</summary>
        public static string Release(string version, byte[] exe)
        {
            string folder = NewFolder(), files = Path.Combine(folder, "files");
            WriteGame(files, exe);
            byte[] large = new byte[400000];
            new Random(7).NextBytes(large);
            Write(files, "Resource/buyuk dosya.bin", large);
            Manifest m = new Manifest { version = version, files = new[] { Core.GameExe, "Resource/harita.bin", "Resource/buyuk dosya.bin", "data/ui/FightUINew.json" }
                .Select(p => new PatchFile { path = p, size = new FileInfo(Path.Combine(files, p)).Length, sha256 = Core.Hash(Path.Combine(files, p), CancellationToken.None) }).ToArray() };
            File.WriteAllText(Path.Combine(folder, "manifest.json"), Sign(m));
            File.WriteAllText(Path.Combine(files, "surum.txt"), version + "\n");
            File.WriteAllText(Path.Combine(files, "haberler.txt"), "Sezon " + version + " başladı.");
            return folder;
        }

        public static Manifest ServedManifest(string root)
        {
            Assert.Equal("127.0.0.1", Core.Address);
            return Core.ParseManifest(Encoding.UTF8.GetString(Core.GetBytes(Core.PatchUrl + "/manifest.json", 1 << 20, CancellationToken.None)), root, PublicKey);
        }

        public static bool Install(string root, Manifest m, CancellationToken token, Action<string, int> progress = null)
        {
            return Core.ApplyUpdate(root, m, (p, o) => Core.Fetch(p, o, token), progress ?? ((k, n) => { }), token);
        }

        /// <summary>Runs a built exe of the solution and returns its exit code.</summary>
        public static int Run(string exe, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Bin, exe), string.Join(" ", args.Select(Core.Quote))) { UseShellExecute = false };
            using (Process process = Process.Start(info))
            {
                Assert.True(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }
    }

    /// <summary>The stand-in patch server serving a folder, stopped by its id.</summary>
    sealed class PatchServer : IDisposable
    {
        readonly Process process;

        public PatchServer(string folder)
        {
            Assert.Equal("127.0.0.1", Core.Address);
            process = Process.Start(new ProcessStartInfo(Path.Combine(TestEnv.Bin, "PatchServer.exe"), Core.Quote(folder)) { UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }
}
