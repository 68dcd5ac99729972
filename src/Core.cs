/*
 * Keeps a game folder in step with a signed file list from the patch server, checks that the
 * folder holds a runnable 64-bit game, and builds the game's command line and display settings. An
 * update probes the server, tries a version shortcut against a JSON cache, fetches the manifest
 * with retries, then validates and signature-checks it in ParseManifest. ApplyUpdate then compares
 * each listed file by size and a stamp-plus-hash cache entry, and hands any file that differs to
 * Download. Download resumes a side file and moves it into place only after its hash matches. A
 * marker file is written before the first download and deleted only once IsGame succeeds; while it
 * exists, CanLaunch refuses to start the game. Shared state is the resolved server address, held
 * for the life of the process, and the hash cache keyed by full file path plus one version key per
 * game folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SolleLin
{
    /// <summary>Merkezi istemci, yama ve doğrulama hizmetleri.</summary>
    public static class Core
    {
        public const string Server = "game.launcher-host.example";
        public const string FallbackIp = "203.0.113.10";
        /// <summary>
        /// Probe and CreatePatchRequest both use this port; CreatePatchRequest rejects a URL on any
        /// other port.
        /// </summary>
        public const int PatchPort = 6964;
        public const string GameExe = "FireshotX64.exe";
        public const string SetupFile = "SolleLin-Setup.exe";

        /// <summary>
        /// Public RSA key in XML form that Update passes to ParseManifest, which uses it to verify
        /// the manifest signature.
        /// </summary>
        public const string UpdateKey = "<RSAKeyValue><Modulus>8epqoPRuWYS7n6StuJXRzsKaYyynj2T7tV8d5GYyRH8LQhI6rfz4b8hKSQNiGC59m+vJa2LT"
            + "6qIVMk8zcNp0iovhrkJA5deQYxKaBsYuNYy+YSUkQ2ONLIy5c+CI24GOi1K4VU+auCEXIQ0bHp6shyfDKMTV4yJaE1K5+wPNxIUua78YsUEzEI85qcYFIAeN"
            + "tDtv99Sqz4bWEGQF5plUEyeCYAgdwGB5BVjd64TbKa1UzFSBK++QBc0PQBsqH1e7xb5X4ZLf1Hn0a4wT7TCOCi692ZOEcrHnWodP8tuhedZISx+0n7kyBvUb"
            + "aiyk9W/ukA+pfkK/DKW1LI3GBMVhGSq2ZjqqOfTz6LlOMEgB5w1J+FzjIJQv4Alrt3CYk/tPDgZtK+Wxop5CINrradpXomCCNdLKMUR8PzzwCyE+plZ41Rfn"
            + "796I3FxCOgMnAlqks89DrnydQXbRrghDx4iTUh8pCKqLFrYhgVaF+WOtvsyBV6+si8uwDHw4ZzJvGO2t</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public const string RegistrationUrl = "https://launcher-host.example/passport/register.php";
        /// <summary>
        /// Marker kept in the game folder while an update is half applied; ParseManifest rejects a
        /// manifest that lists this name, so the file list can never overwrite or remove it.
        /// </summary>
        public const string PendingUpdateFile = ".sollelin-guncelleme-suruyor.json";
        /// <summary>
        /// Total tries per file in Download, and total tries for the manifest fetch in Update on
        /// the next line.
        /// </summary>
        public const int DownloadAttempts = 5;
        public const int ManifestAttempts = 3;

        static readonly object addressLock = new object();
        static string address;
        /// <summary>
        /// Base wait in milliseconds, multiplied by the attempt number. With 3000, Download waits
        /// 3000, 6000, 9000 and 12000 ms between its five attempts.
        /// </summary>
        internal static int RetryDelay = 3000;

        /// <summary>
        /// Resolves the server name once under a lock and caches the first IPv4 result for the life
        /// of the process. A DNS failure, or a result with no IPv4 address, caches FallbackIp
        /// instead. Both PatchUrl and the host check in CreatePatchRequest read this same cached
        /// value, so they always agree.
        /// </summary>
        public static string Address
        {
            get
            {
                lock (addressLock)
                {
                    if (address != null) return address;
                    string found = null;
                    try
                    {
                        foreach (IPAddress item in Dns.GetHostAddresses(Server))
                        {
                            if (item.AddressFamily == AddressFamily.InterNetwork)
                            {
                                found = item.ToString();
                                break;
                            }
                        }
                    }
                    catch { }
                    address = found ?? FallbackIp;
                    return address;
                }
            }
        }

        public static string PatchUrl
        {
            get { return "http://" + Address + ":" + PatchPort.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Returns a new serializer on each call. The 64 MiB length limit equals the byte limit
        /// Update passes to GetBytes for the manifest.
        /// </summary>
        public static JavaScriptSerializer Json
        {
            get { return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 32 }; }
        }

        static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolleLin"); }
        }

        public static string SettingsFile
        {
            get { return Path.Combine(DataDir, "baslatici64.json"); }
        }

        static string CacheFile
        {
            get { return Path.Combine(DataDir, "ozet-onbellek64.json"); }
        }

        public static string LogDir
        {
            // Game logs go under the local application data folder, while settings and the hash
            // cache go under the roaming one.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIVELOR64"); }
        }

        /// <summary>
        /// UseShellExecute lets the shell open the URL with its default handler, since a URL is not
        /// an executable.
        /// </summary>
        internal static ProcessStartInfo RegistrationStartInfo() =>
            new ProcessStartInfo { FileName = RegistrationUrl, UseShellExecute = true };

        public static void OpenRegistrationPage()
        {
            Process.Start(Core.RegistrationStartInfo());
        }

        /// <summary>
        /// Produces lowercase hex with no separators, e.g. bytes AB 01 become "ab01". Hash results
        /// can be compared directly with manifest hashes, which ParseManifest requires to be
        /// lowercase.
        /// </summary>
        public static string Hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Streams the file in 1 MiB blocks and checks for cancellation before each read, so
        /// hashing a large file can be stopped partway. An empty file still produces the SHA-256 of
        /// no data.
        /// </summary>
        public static string Hash(string file, CancellationToken token)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = File.OpenRead(file))
            {
                byte[] buffer = new byte[1048576];
                for (;;)
                {
                    token.ThrowIfCancellationRequested();
                    int read = input.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                    {
                        break;
                    }
                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>
        /// The name must be 3 to 16 characters from letters, digits, underscore, dot and hyphen.
        /// The password must be non-null, at least 4 characters long and free of whitespace.
        /// </summary>
        public static bool ValidInput(string name, string password)
        {
            return Regex.IsMatch(name ?? "", "^[A-Za-z0-9_.-]{3,16}$") && password != null && password.Length >= 4 && !Regex.IsMatch(password, @"\s");
        }

        /// <summary>
        /// Quotes one argument using Windows command-line escaping. Backslashes are doubled only
        /// when they come before a quote or before the closing quote. Traces: a\"b becomes
        /// "a\\\"b", with three backslashes, and C:\dir\ becomes "C:\dir\\". A backslash before any
        /// other character stays single. A null value throws.
        /// </summary>
        public static string Quote(string value)
        {
            StringBuilder result = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    slashes++;
                    continue;
                }
                if (c == '"')
                {
                    result.Append('\\', slashes * 2 + 1);
                    result.Append(c);
                }
                else
                {
                    result.Append('\\', slashes);
                    result.Append(c);
                }
                slashes = 0;
            }
            result.Append('\\', slashes * 2);
            result.Append('"');
            return result.ToString();
        }

        /// <summary>
        /// The order is significant: the account name and password are positional values right
        /// after the --login address. The Resource folder is passed as both --res and --datadir.
        /// Every element, flags included, goes through Quote.
        /// </summary>
        public static string Arguments(string root, string name, string password, string log)
        {
            string resource = Path.Combine(root, "Resource");
            string[] values = {
                "--res", resource,
                "--datadir", resource,
                "--login", Address,
                name,
                password,
                "--lobbyui",
                "--roommap", "421",
                "--netlog", log
            };
            return string.Join(" ", values.Select(Quote));
        }

        /// <summary>
        /// Creates the log folder if needed, then builds a name from the local time to the second
        /// plus six hex characters of a new GUID, so two launches in the same second get different
        /// files.
        /// </summary>
        public static string NewLogFile()
        {
            Directory.CreateDirectory(LogDir);
            return Path.Combine(LogDir, "oyun-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".log");
        }

        /// <summary>
        /// Accepts a rooted path that is not an existing file and under which SafePath accepts the
        /// game executable name. The folder does not have to exist yet. Any exception, such as
        /// invalid path characters, yields false.
        /// </summary>
        public static bool CanInstall(string root)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(root) && Path.IsPathRooted(root) && !File.Exists(root)
                    && SafePath(root, GameExe).Length > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Beyond CanInstall, requires a Resource folder, a non-empty UI JSON file, and an
        /// executable whose PE header marks it as x64 PE32+.
        /// </summary>
        public static bool IsGame(string root)
        {
            try
            {
                if (!CanInstall(root)) return false;
                if (!Directory.Exists(SafePath(root, "Resource"))) return false;
                string json = SafePath(root, "data/ui/FightUINew.json");
                if (!File.Exists(json) || new FileInfo(json).Length == 0) return false;
                using (FileStream input = File.OpenRead(SafePath(root, GameExe)))
                using (BinaryReader reader = new BinaryReader(input))
                {
                    // Requires at least the 64-byte DOS header and the "MZ" signature (0x5A4D) at
                    // offset 0.
                    if (input.Length < 64 || reader.ReadUInt16() != 0x5A4D) return false;
                    input.Position = 60;
                    // The DOS header field at offset 60 holds the offset of the PE header.
                    int header = reader.ReadInt32();
                    // The upper bound keeps header+26 within the file, so the 4-byte signature,
                    // the 2-byte machine field and the 2-byte magic at header+24 can all be read.
                    if (header < 64 || header > input.Length - 26) return false;
                    input.Position = header;
                    // 0x00004550 is the "PE\0\0" signature and 0x8664 is the x64 machine type.
                    if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x8664) return false;
                    input.Position = header + 24;
                    // 0x020B in the optional header magic marks PE32+, the 64-bit image format.
                    return reader.ReadUInt16() == 0x020B;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// If the path cannot be checked, it reports an update as pending, which makes CanLaunch
        /// refuse rather than start a game folder it cannot vouch for.
        /// </summary>
        public static bool HasPendingUpdate(string root)
        {
            try { return File.Exists(SafePath(root, PendingUpdateFile)); }
            catch { return true; }
        }

        /// <summary>
        /// The pending-update check runs first, so a half-applied update reports "pendingupdate"
        /// even when the folder would pass IsGame.
        /// </summary>
        public static bool CanLaunch(string root, out string reason)
        {
            if (HasPendingUpdate(root))
            {
                reason = "pendingupdate";
                return false;
            }
            if (!IsGame(root))
            {
                reason = "incomplete";
                return false;
            }
            reason = "ready";
            return true;
        }

        /// <summary>
        /// Starts from defaults, and a missing or unreadable settings file keeps them. The saved
        /// game folder is replaced when it is unusable, or when it is not a complete game and
        /// `here` can host one. For example, a blank saved folder with here = C:\Games\X becomes
        /// the full path of here. The language is forced to "en" or "tr", and any size outside
        /// 640x480 to 7680x4320 resets to 1280x720.
        /// </summary>
        public static Preferences Load(string here)
        {
            Preferences result = new Preferences();
            try { result = Json.Deserialize<Preferences>(File.ReadAllText(SettingsFile, Encoding.UTF8)) ?? result; }
            catch { }
            if (!CanInstall(result.GameDir) || (!IsGame(result.GameDir) && CanInstall(here)))
            {
                result.GameDir = CanInstall(here) ? Path.GetFullPath(here) : "";
            }
            if (result.Language != "en") result.Language = "tr";
            if (result.Width < 640 || result.Width > 7680 || result.Height < 480 || result.Height > 4320)
            {
                result.Width = 1280;
                result.Height = 720;
            }
            return result;
        }

        /// <summary>
        /// Creates the settings folder, then writes the JSON without a byte order mark through
        /// AtomicText.
        /// </summary>
        public static void Save(Preferences p)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            AtomicText(SettingsFile, Json.Serialize(p), new UTF8Encoding(false));
        }

        /// <summary>
        /// Writes the whole text to a side file first and only then swaps it in. A reader of `path`
        /// sees either the old or the new content, never a partial write.
        /// </summary>
        public static void AtomicText(string path, string text, Encoding encoding)
        {
            // Bitmeyen indirme tam olmayan düzenli oyun dosyasına dönüşmemeli.
            string temp = path + ".sollelin.tmp";
            File.WriteAllText(temp, text, encoding);
            // File.Replace is called with no backup file and with metadata errors ignored.
            // File.Move is used when there is no existing file to replace.
            if (File.Exists(path)) File.Replace(temp, path, null, true);
            else File.Move(temp, path);
        }

        /// <summary>
        /// Starts an async connect and waits up to `milliseconds` on either the connect or the
        /// cancellation handle. WaitAny returns 0 only when the connect finished first.
        /// Cancellation (index 1) or a timeout yields false instead of throwing. A refused
        /// connection throws inside EndConnect and is caught as false.
        /// </summary>
        public static bool Probe(int port, int milliseconds, CancellationToken token)
        {
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    IAsyncResult result = client.BeginConnect(Address, port, null, null);
                    using (WaitHandle handle = result.AsyncWaitHandle)
                    {
                        int index = WaitHandle.WaitAny(new[] { handle, token.WaitHandle }, milliseconds);
                        if (index != 0) return false;
                        client.EndConnect(result);
                        return client.Connected;
                    }
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Replaces two name patterns, matched case-insensitively with optional whitespace between
        /// their words, by "SOLLELIN". A null input becomes an empty string.
        /// </summary>
        public static string CleanBrand(string text)
        {
            return Regex.Replace(text ?? "", @"fire\s*shot|fatal\s*wars", "SOLLELIN", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Accepts only absolute http URLs whose host equals the resolved Address, whose port is
        /// PatchPort and that carry no user info. Redirects are turned off so a response cannot
        /// move the request to another location, and no proxy is used.
        /// </summary>
        public static HttpWebRequest CreatePatchRequest(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttp
                || !uri.Host.Equals(Address, StringComparison.OrdinalIgnoreCase) || uri.Port != PatchPort
                || !string.IsNullOrEmpty(uri.UserInfo))
            {
                throw new IOException("Untrusted patch endpoint");
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.Proxy = null;
            return request;
        }

        /// <summary>
        /// Reads the whole response into memory and throws once the body would pass `max` bytes.
        /// For example, with max 64 a 65-byte body fails. Cancelling aborts the request through the
        /// registration, and any blocked read then fails.
        /// </summary>
        public static byte[] GetBytes(string url, int max, CancellationToken token)
        {
            HttpWebRequest request = CreatePatchRequest(url);
            request.Timeout = 20000;
            request.ReadWriteTimeout = 60000;
            using (token.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[65536];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    if (output.Length + read > max) throw new IOException("Response limit");
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Uses a short 1.5-second probe so an unreachable server costs little. Any failure,
        /// including a body over 64 KiB, gives an empty string.
        /// </summary>
        public static string News(CancellationToken token)
        {
            if (!Probe(PatchPort, 1500, token)) return "";
            try { return CleanBrand(Encoding.UTF8.GetString(GetBytes(PatchUrl + "/files/haberler.txt", 64 * 1024, token))); }
            catch { return ""; }
        }

        /// <summary>
        /// Maps a manifest-relative path to a full path under root. Colons (drive letters, stream
        /// names), rooted paths and NUL characters are rejected. Each segment must be non-empty,
        /// must not be "." or "..", must not end in a dot or space (Windows drops those), must have
        /// no invalid file-name characters, and must not be a device name even with an extension,
        /// e.g. "nul.txt". Forward and back slashes both separate segments.
        /// </summary>
        public static string SafePath(string root, string relative)
        {
            // Eksik/boş Windows adı paylaşılan kök dizinini silebilecek tehlikeli hedeftir.
            if (string.IsNullOrWhiteSpace(relative) || relative.IndexOf(':') >= 0 || Path.IsPathRooted(relative) || relative.IndexOf('\0') >= 0)
            {
                throw new IOException("Invalid path");
            }
            string[] parts = relative.Replace('\\', '/').Split('/');
            if (parts.Any(x => x.Length == 0 || x == "." || x == ".." || x.EndsWith(".") || x.EndsWith(" ") || x.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Regex.IsMatch(x, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))) throw new IOException("Invalid path");
            // The trailing separator on the root makes the prefix test below exact: C:\game2\x
            // does not pass for root C:\game.
            string rootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(Path.Combine(rootPath, string.Join(Path.DirectorySeparatorChar.ToString(), parts)));
            if (!target.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)) throw new IOException("Outside root");
            return target;
        }

        /// <summary>
        /// Builds the exact text that is signed: a fixed header line, the version line, then one
        /// "path|size|sha256" line per file in manifest order. Reordering files or changing any
        /// field changes the text, so the signature no longer verifies. The signature field itself
        /// is not included.
        /// </summary>
        public static string CanonicalText(Manifest m)
        {
            StringBuilder text = new StringBuilder("PRIVELOR64-UPDATE\n").Append(m.version).Append('\n');
            foreach (PatchFile f in m.files) text.Append(f.path).Append('|').Append(f.size.ToString(CultureInfo.InvariantCulture)).Append('|').Append(f.sha256).Append('\n');
            return text.ToString();
        }

        /// <summary>
        /// Verifies an RSA SHA-256 signature over the UTF-8 canonical text without a byte order
        /// mark. A bad key, bad base64 or a missing signature all yield false instead of throwing.
        /// </summary>
        public static bool SignatureValid(Manifest m, string publicKey)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(publicKey);
                    return rsa.VerifyData(new UTF8Encoding(false).GetBytes(CanonicalText(m)), "SHA256", Convert.FromBase64String(m.signature ?? ""));
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks structure first: a version, between 1 and 200000 files, sizes from 0 up to 32 GiB
        /// (34359738368 = 2^35), and lowercase 64-hex hashes. Each path is then limited to a small
        /// character set, must pass SafePath for this root, must not be the marker file, and must
        /// be unique ignoring case. The signature is checked last, so a malformed manifest fails
        /// with a structural error before any RSA work.
        /// </summary>
        public static Manifest ParseManifest(string text, string root, string publicKey)
        {
            Manifest result = Json.Deserialize<Manifest>(text);
            if (result == null || string.IsNullOrEmpty(result.version) || result.files == null || result.files.Length == 0 || result.files.Length > 200000) throw new IOException("Invalid manifest");
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PatchFile file in result.files)
            {
                if (file == null || file.size < 0 || file.size > 34359738368L || !Regex.IsMatch(file.sha256 ?? "", "^[0-9a-f]{64}$", RegexOptions.CultureInvariant)) throw new IOException("Invalid file");
                if (!Regex.IsMatch(file.path ?? "", "^[A-Za-z0-9_ .()+\\-/]+$", RegexOptions.CultureInvariant)) throw new IOException("Invalid path");
                SafePath(root, file.path);
                if (file.path.Equals(PendingUpdateFile, StringComparison.OrdinalIgnoreCase) || !names.Add(file.path)) throw new IOException("Invalid path");
            }
            if (!SignatureValid(result, publicKey)) throw new IOException("Invalid signature");
            return result;
        }

        /// <summary>
        /// Escapes each path segment separately so the slashes remain separators, e.g. "a b/c+d"
        /// becomes "a%20b/c%2Bd". An offset above zero asks for a byte range to resume. The cancel
        /// registration is kept in the returned Transfer, and on a failed request it is disposed
        /// here before rethrowing.
        /// </summary>
        public static Transfer Fetch(string relative, long offset, CancellationToken token)
        {
            HttpWebRequest request = CreatePatchRequest(PatchUrl + "/files/" + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString)));
            request.Timeout = 10000;
            request.ReadWriteTimeout = 20000;
            if (offset > 0) request.AddRange(offset);
            CancellationTokenRegistration registration = token.Register(request.Abort);
            try
            {
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                return new Transfer { Stream = response.GetResponseStream(), Owner = response, Cancellation = registration, Status = (int)response.StatusCode, Range = response.Headers["Content-Range"] };
            }
            catch
            {
                registration.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Writes a response body into the part file. A 206 reply must cover exactly from `have` to
        /// the last byte; for have=1000 and size=5000 the only accepted header is "bytes
        /// 1000-4999/5000". Any other status except 200 throws.
        /// </summary>
        public static void CopyResponse(Transfer r, string part, long have, long size, Action<long> progress, CancellationToken token)
        {
            bool isPartial = false;
            if (r.Status == 206)
            {
                Match range = Regex.Match(r.Range ?? "", @"^bytes (\d+)-(\d+)/(\d+)$");
                if (!range.Success || long.Parse(range.Groups[1].Value) != have || long.Parse(range.Groups[3].Value) != size || long.Parse(range.Groups[2].Value) != size - 1) throw new IOException("Invalid range");
                isPartial = have > 0;
            }
            else if (r.Status != 200) throw new IOException("HTTP error");
            // A 200 reply, or a 206 starting at zero, holds the whole file, so counting restarts
            // at 0 and FileMode.Create truncates the part file. Only a real resume appends.
            if (!isPartial) have = 0;
            using (FileStream output = new FileStream(part, isPartial ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[131072];
                int read;
                while ((read = r.Stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    // Stops as soon as the server sends more than the manifest size. The check
                    // after the loop also rejects a body that ends early.
                    if (have + read > size) throw new IOException("Oversized response");
                    output.Write(buffer, 0, read);
                    have += read;
                    progress(have);
                }
            }
            if (have != size) throw new IOException("Incomplete download");
        }

        /// <summary>
        /// Full path of the entry executable, or an empty string when it cannot be found, in which
        /// case no target matches it.
        /// </summary>
        static string RunningExe
        {
            get
            {
                try { return Path.GetFullPath(Assembly.GetEntryAssembly().Location); }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Downloads one manifest file into target + ".indiriliyor" and moves it over the target
        /// only after length and hash match. Each attempt first checks the existing part file: one
        /// that is too long, or full-length with the wrong hash, is deleted. Otherwise a shorter
        /// one is resumed from its length. Any failure other than cancellation is retried up to
        /// DownloadAttempts times, with a growing delay that cancellation can cut short.
        /// </summary>
        public static void Download(string root, PatchFile f, Func<string, long, Transfer> fetch, Action<long> progress, CancellationToken token)
        {
            string target = SafePath(root, f.path);
            string part = target + ".indiriliyor";
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            for (int attempt = 1; ; attempt++)
            {
                token.ThrowIfCancellationRequested();
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // Example: size 5000 and a 5000-byte part file whose hash differs means the part
                // is deleted and fetched again from byte 0.
                if (have > f.size || (have == f.size && have > 0 && Hash(part, token) != f.sha256)) { File.Delete(part); have = 0; }
                try
                {
                    // A full-length part that already matched its hash skips the fetch. Zero-byte
                    // files are created locally without a request.
                    if (have < f.size || !File.Exists(part))
                    {
                        if (f.size == 0) File.WriteAllBytes(part, new byte[0]);
                        else using (Transfer response = fetch(f.path, have)) CopyResponse(response, part, have, f.size, progress, token);
                    }
                    // A mismatch deletes the part file so the next attempt starts from 0 instead
                    // of resuming bad data. The throw is handled by the retry catch below.
                    if (new FileInfo(part).Length != f.size || Hash(part, token) != f.sha256) { File.Delete(part); throw new IOException("Hash mismatch"); }
                    token.ThrowIfCancellationRequested();
                    if (File.Exists(target))
                    {
                        // Çalışan başlatıcı kilitli olduğu için yeni dosya hazır olduktan sonra yana alınır.
                        if (target.Equals(RunningExe, StringComparison.OrdinalIgnoreCase))
                        {
                            string old = target + ".eski";
                            if (File.Exists(old)) File.Delete(old);
                            File.Move(target, old);
                            File.Move(part, target);
                        }
                        else
                        {
                            // Read-only is cleared first because File.Delete fails on read-only
                            // files.
                            FileAttributes attributes = File.GetAttributes(target);
                            if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(target, attributes & ~FileAttributes.ReadOnly);
                            File.Delete(target);
                            File.Move(part, target);
                        }
                    }
                    else File.Move(part, target);
                    break;
                }
                catch (OperationCanceledException) { throw; }
                catch
                {
                    if (attempt >= DownloadAttempts) throw;
                    // WaitOne returns true only if cancellation is signalled during the wait,
                    // which turns a retry pause into a cancel.
                    if (token.WaitHandle.WaitOne(RetryDelay * attempt)) throw new OperationCanceledException(token);
                }
            }
        }

        /// <summary>
        /// Any read or parse error gives an empty cache, so every file is hashed again.
        /// </summary>
        static Dictionary<string, string> LoadCache()
        {
            try { return Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(CacheFile, Encoding.UTF8)) ?? new Dictionary<string, string>(); }
            catch { return new Dictionary<string, string>(); }
        }

        /// <summary>
        /// Write errors are swallowed. A lost cache only means files are hashed again on the next
        /// run.
        /// </summary>
        static void SaveCache(Dictionary<string, string> cache)
        {
            try { Directory.CreateDirectory(DataDir); AtomicText(CacheFile, Json.Serialize(cache), new UTF8Encoding(false)); }
            catch { }
        }

        /// <summary>
        /// Length and last-write ticks with a trailing bar. Cache values are this stamp followed
        /// directly by the 64-character hash, so a StartsWith test on the stamp checks whether the
        /// file changed since it was last hashed.
        /// </summary>
        static string Stamp(FileInfo info) =>
            info.Length.ToString(CultureInfo.InvariantCulture) + "|" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|";

        static string VersionKey(string root) => "@surum:" + Path.GetFullPath(root).TrimEnd('\\').ToLowerInvariant();

        public static bool Update(string root, Action<string, int> progress, CancellationToken token)
        {
            return Update(root, progress, token, false);
        }

        /// <summary>
        /// Reports "offline" and returns false without an exception when the port does not answer.
        /// Unless forced, it compares the server's small version text with the cached version for
        /// this folder and skips everything when they match and the folder is a complete game with
        /// no pending marker. Other failures report "updateerror" and return false, while
        /// cancellation always propagates.
        /// </summary>
        public static bool Update(string root, Action<string, int> progress, CancellationToken token, bool force)
        {
            if (!Probe(PatchPort, 3000, token)) { progress("offline", 0); return false; }
            try
            {
                progress("manifest", 0);
                // Tam manifest binlerce küçük dosya denetlediği için sunucu değişmediyse listeye hiç inilmez.
                if (!force)
                {
                    try
                    {
                        // The version text is capped at 64 bytes. Any error in this shortcut only
                        // falls through to the full manifest, unless cancellation was requested.
                        string current = Encoding.ASCII.GetString(GetBytes(PatchUrl + "/files/surum.txt", 64, token)).Trim();
                        string stored;
                        if (current.Length > 0 && LoadCache().TryGetValue(VersionKey(root), out stored) && stored == current
                            && !HasPendingUpdate(root) && IsGame(root))
                        {
                            progress("updated", 100);
                            return true;
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { if (token.IsCancellationRequested) throw new OperationCanceledException(token); }
                }
                byte[] manifestData = null;
                // Up to ManifestAttempts tries with growing delays. The final failure is rethrown
                // and reaches the outer catch as "updateerror".
                for (int attempt = 1; ; attempt++)
                {
                    token.ThrowIfCancellationRequested();
                    try { manifestData = GetBytes(PatchUrl + "/manifest.json", 64 * 1024 * 1024, token); break; }
                    catch (OperationCanceledException) { throw; }
                    catch
                    {
                        if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                        if (attempt >= ManifestAttempts) throw;
                        if (token.WaitHandle.WaitOne(RetryDelay * attempt)) throw new OperationCanceledException(token);
                    }
                }
                Manifest m = ParseManifest(Encoding.UTF8.GetString(manifestData), root, UpdateKey);
                // Aynı sürüm ve hash kaydı kendi büyük dosyasını yeniden okumadan atlanır.
                string cached;
                if (!force
                    && LoadCache().TryGetValue(VersionKey(root), out cached) && cached == m.version
                    && !HasPendingUpdate(root) && IsGame(root))
                {
                    progress("updated", 100);
                    return true;
                }
                // The fetch delegate captures this call's token, so every request ApplyUpdate
                // makes is aborted by the same cancellation.
                return ApplyUpdate(root, m, (p, o) => Fetch(p, o, token), progress, token);
            }
            catch (OperationCanceledException) { throw; }
            catch { progress("updateerror", 0); return false; }
        }

        /// <summary>
        /// Checks cancellation before and after Update, so a caller never gets a true result to
        /// launch with once cancellation has been requested.
        /// </summary>
        public static bool UpdateForPlay(string root, Action<string, int> progress, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            bool ready = Update(root, progress, token);
            token.ThrowIfCancellationRequested();
            return ready;
        }

        /// <summary>
        /// Brings every manifest file in root to its listed hash, reporting progress codes and a
        /// percentage. Returns false on an unusable folder or any non-cancel error. The cache is
        /// saved in the finally block even on failure, so hashes computed so far are not lost.
        /// </summary>
        public static bool ApplyUpdate(string root, Manifest m, Func<string, long, Transfer> fetch, Action<string, int> progress, CancellationToken token)
        {
            if (!CanInstall(root)) { progress("folder", 0); return false; }
            Dictionary<string, string> cache = LoadCache();
            bool changed = false;
            try
            {
                token.ThrowIfCancellationRequested();
                Directory.CreateDirectory(root);
                // Başlatıcı güncellenirken çalışıyorsa önceki yana alma artığı temizlenir.
                try
                {
                    // The length test skips the case where RunningExe is empty and the name would
                    // be just ".eski".
                    string leftover = RunningExe + ".eski";
                    if (leftover.Length > 5 && File.Exists(leftover)) File.Delete(leftover);
                }
                catch { }
                // The minimum of 1 avoids dividing by zero when every listed size is 0.
                long total = Math.Max(1, m.files.Sum(f => f.size));
                long before = 0;
                // Güncelleme başka işlem tarafından okunursa eksik oyun açılamaz.
                string pending = SafePath(root, PendingUpdateFile);
                bool markerWritten = false;
                foreach (PatchFile f in m.files)
                {
                    token.ThrowIfCancellationRequested();
                    // The setup file is never written here but still counts toward progress, so
                    // percentages stay in proportion.
                    if (f.path.Equals(SetupFile, StringComparison.OrdinalIgnoreCase)) { before += f.size; continue; }
                    string target = SafePath(root, f.path);
                    FileInfo info = new FileInfo(target);
                    bool exact = false;
                    // A missing file, or one whose size differs from the manifest, is downloaded
                    // without hashing.
                    if (info.Exists && info.Length == f.size)
                    {
                        // Aynı ad, tarih, saniye ve milisaniye bulunduysa değişmemiş dosya kabul edilir.
                        string stamp = Stamp(info), stored;
                        // A matching stamp trusts the stored hash without reading the file.
                        // Otherwise the file is hashed and the cache entry refreshed.
                        if (cache.TryGetValue(target, out stored) && stored.StartsWith(stamp, StringComparison.Ordinal)) exact = stored.Substring(stamp.Length) == f.sha256;
                        else
                        {
                            progress("checking", (int)(before * 100 / total));
                            string found = Hash(target, token);
                            cache[target] = stamp + found;
                            changed = true;
                            exact = found == f.sha256;
                        }
                    }
                    if (!exact)
                    {
                        // The marker is written once, just before the first download, so an update
                        // that finds every file exact never creates it.
                        if (!markerWritten) { AtomicText(pending, Json.Serialize(new { version = m.version, started = DateTime.UtcNow.ToString("o") }), new UTF8Encoding(false)); markerWritten = true; }
                        long start = before;
                        // Example: total 1000, before 400 and 300 bytes received gives 70. The cap
                        // of 99 keeps 100 for the final "updated" report.
                        Download(root, f, fetch, n => progress("downloading", (int)Math.Min(99, (start + n) * 100 / total)), token);
                        FileInfo downloaded = new FileInfo(target);
                        // Download has already checked the hash, so the new stamp is stored with
                        // the manifest hash and the file is not read again next time.
                        cache[target] = Stamp(downloaded) + f.sha256;
                        changed = true;
                    }
                    before += f.size;
                }
                token.ThrowIfCancellationRequested();
                // If this throws, the marker is left in place, so CanLaunch keeps reporting
                // "pendingupdate" until a later update completes.
                if (!IsGame(root)) throw new IOException("Incomplete 64-bit game installation");
                File.Delete(pending);
                string key = VersionKey(root), old;
                // Recording the version here is what lets Update's shortcuts skip this folder next
                // time.
                if (!cache.TryGetValue(key, out old) || old != m.version) { cache[key] = m.version; changed = true; }
                progress("updated", 100);
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch { progress("updateerror", 0); return false; }
            finally { if (changed) SaveCache(cache); }
        }

        /// <summary>
        /// Fullscreen always fits. A window must have positive sizes no larger than the available
        /// area.
        /// </summary>
        public static bool WindowFits(Preferences p, int availableWidth, int availableHeight) =>
            p.Fullscreen || (p.Width > 0 && p.Height > 0 && p.Width <= availableWidth && p.Height <= availableHeight);

        /// <summary>
        /// Uses CRLF when the text already has it or is empty, otherwise LF. Only the first line
        /// for each of display_mode, width and height is rewritten in place; later duplicates stay
        /// as they are. Trailing blank lines are dropped and missing keys are appended in that
        /// order. Example: "a=1\nwidth=800\n" with fullscreen 1920x1080 gives
        /// "a=1\nwidth=1920\ndisplay_mode=1\nheight=1080\n".
        /// </summary>
        public static string EditIni(string text, Preferences p)
        {
            // Dosyadaki display_mode, width ve height değerlerini oyuna özel düzenli sırada tut.
            string newline = text.Contains("\r\n") || text.Length == 0 ? "\r\n" : "\n";
            List<KeyValuePair<string, string>> wanted = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("display_mode", p.Fullscreen ? "1" : "0"),
                new KeyValuePair<string, string>("width", p.Width.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("height", p.Height.ToString(CultureInfo.InvariantCulture))
            };
            List<string> lines = new List<string>();
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
            {
                int index = line.IndexOf('=');
                // Lines without "=", or starting with it, get an empty key, which never matches a
                // wanted key, so they are kept as they are.
                string key = index > 0 ? line.Substring(0, index).Trim() : "";
                int found = wanted.FindIndex(c => c.Key == key);
                if (found >= 0) { lines.Add(key + "=" + wanted[found].Value); wanted.RemoveAt(found); }
                else lines.Add(line);
            }
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            foreach (KeyValuePair<string, string> c in wanted) lines.Add(c.Key + "=" + c.Value);
            return string.Join(newline, lines) + newline;
        }

        /// <summary>
        /// Reads the game's ini into the preferences. A later line for the same key overrides an
        /// earlier one, and non-integer values are skipped. The mode is used only if it is 0 or 1,
        /// and width and height only as a pair within 640x480 to 7680x4320. A missing file or any
        /// error leaves the preferences unchanged.
        /// </summary>
        public static void ReadGameOptions(Preferences p)
        {
            try
            {
                string path = SafePath(p.GameDir, "ayarlar.ini");
                if (!File.Exists(path)) return;
                int mode = -1, width = 0, height = 0;
                foreach (string line in File.ReadAllLines(path))
                {
                    int index = line.IndexOf('=');
                    if (index <= 0) continue;
                    string key = line.Substring(0, index).Trim();
                    int value;
                    if (!int.TryParse(line.Substring(index + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) continue;
                    if (key == "display_mode") mode = value;
                    else if (key == "width") width = value;
                    else if (key == "height") height = value;
                }
                if (mode == 0 || mode == 1) p.Fullscreen = mode == 1;
                if (width >= 640 && width <= 7680 && height >= 480 && height <= 4320) { p.Width = width; p.Height = height; }
            }
            catch { }
        }

        /// <summary>
        /// An implausible screen size leaves the text untouched. Only an explicit display_mode of 0
        /// on the last such line keeps the window settings; a missing or non-zero mode is rewritten
        /// to fullscreen at the screen size.
        /// </summary>
        public static string DisplayForStart(string text, int screenWidth, int screenHeight)
        {
            if (screenWidth < 640 || screenWidth > 7680 || screenHeight < 480 || screenHeight > 4320) return text;
            // Kullanıcı pencere modunu (display_mode=0) seçtiyse ayar olduğu gibi bırakılır.
            bool found = false, windowed = false;
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
            {
                int index = line.IndexOf('=');
                if (index <= 0 || line.Substring(0, index).Trim() != "display_mode") continue;
                found = true;
                windowed = line.Substring(index + 1).Trim() == "0";
            }
            if (found && windowed) return text;
            return EditIni(text, new Preferences { Fullscreen = true, Width = screenWidth, Height = screenHeight });
        }

        /// <summary>
        /// Writes only when DisplayForStart changed the text, which also means a missing file is
        /// created when the screen size is valid. Read-only is cleared so the atomic replace can
        /// overwrite the file.
        /// </summary>
        public static void PrepareDisplay(string root, int screenWidth, int screenHeight)
        {
            string path = SafePath(root, "ayarlar.ini");
            UTF8Encoding encoding = new UTF8Encoding(false);
            string old = File.Exists(path) ? File.ReadAllText(path, encoding) : "";
            string next = DisplayForStart(old, screenWidth, screenHeight);
            if (next == old) return;
            if (File.Exists(path))
            {
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }
            AtomicText(path, next, encoding);
        }

        /// <summary>
        /// Unlike PrepareDisplay, this always rewrites the file, applying the chosen mode and size
        /// through EditIni and creating the file if it is missing.
        /// </summary>
        public static void SaveGameOptions(Preferences p)
        {
            string path = SafePath(p.GameDir, "ayarlar.ini");
            if (File.Exists(path))
            {
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }
            UTF8Encoding encoding = new UTF8Encoding(false);
            string text = File.Exists(path) ? File.ReadAllText(path, encoding) : "";
            AtomicText(path, EditIni(text, p), encoding);
        }
    }
}
