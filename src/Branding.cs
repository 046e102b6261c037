using System.Security.Principal;
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Win32;
using System.Text;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.ComponentModel;
namespace WorkRunner;
internal static class Branding
{
    public const bool Desktop = false;
    public static string Version => Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
    // Transition safety for a signed fleet: existing legacy client identities
    // remain authoritative until an intentional migration. A fresh install no
    // longer inherits the provider/customer product name in its data path.
    public static string PortableState(string scope)
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string legacy = Path.Combine(local, "Melretra", "WorkRunner", scope),
            branded = Path.Combine(local, "PrideNia", "WorkRunner", scope);
        if (Directory.Exists(legacy) && Directory.Exists(branded))
            throw new Exception("Both legacy and PrideNia state exist; inspect identities before launch.");
        return Directory.Exists(legacy) ? legacy : branded;
    }
}
// Operator-entered, in-memory, per-live-mode credentials. Scripts receive
// only the names they request.
internal sealed class CredentialStore
{
    readonly Dictionary<string, string> values = new(StringComparer.Ordinal);
    readonly object gate = new();
    public static bool ValidName(string name) => System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Z][A-Z0-9_]{0,47}$");
    public void Set(string name, string value)
    {
        if (!ValidName(name) || value.Length == 0 || value.Length > 8192 || value.Contains('\0')) throw new ArgumentException("Имя: A–Z, цифры и _. Значение: 1–8192 символов.");
        lock (gate) values[name] = value;
    }
    public string[] Names() { lock (gate) return [.. values.Keys.Order()]; }
    public void Clear() { lock (gate) values.Clear(); }
    public Dictionary<string, string> Select(IEnumerable<string> names)
    {
        lock (gate)
        {
            var result = new Dictionary<string, string>();
            foreach (string name in names) if (!ValidName(name) || !values.TryGetValue(name, out string? value)) throw new Exception("Requested local credential is unavailable: " + name);
            else result[name] = value;
            return result;
        }
    }
}
internal sealed class CredentialDialog : Form
{
    public CredentialDialog(CredentialStore store)
    {
        Text = "Доступы · только текущий сеанс"; Width = 570; Height = 340; Font = new Font("Segoe UI", 10); StartPosition = FormStartPosition.CenterScreen;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
        var guidance = new Label { Width = 515, Height = 70, Text = "Введите имя (например AD_USER, AD_PASSWORD) и значение. Скрипт получает только запрошенные имена. При закрытии воркера доступы забываются. Доверенный скрипт может использовать и передавать введённые данные." };
        var names = new Label { Width = 515, Height = 32 }; void Refresh() => names.Text = "В памяти: " + string.Join(", ", store.Names());
        var name = new TextBox { Width = 510, PlaceholderText = "Имя: AD_PASSWORD" };
        var value = new TextBox { Width = 510, PlaceholderText = "Значение", UseSystemPasswordChar = true };
        var save = new Button { Width = 510, Height = 34, Text = "Добавить / заменить" }; save.Click += (_, _) =>
        {
            try { store.Set(name.Text.Trim(), value.Text); value.Clear(); name.Clear(); Refresh(); }
            catch (ArgumentException ex) { MessageBox.Show(this, ex.Message, "Проверьте ввод"); }
        };
        var clear = new Button { Width = 510, Height = 34, Text = "Забыть все доступы" }; clear.Click += (_, _) => { store.Clear(); value.Clear(); Refresh(); };
        panel.Controls.AddRange([guidance, names, name, value, save, clear]); Controls.Add(panel); Refresh();
        FormClosed += (_, _) => value.Clear();
    }
}
internal static class CredentialTransportTest
{
    // Disposable script-boundary proof.
    public static int Run()
    {
        string dir = Path.Combine(Path.GetTempPath(), "workrunner-credential-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var store = new CredentialStore(); store.Set("TEST_TOKEN", "nonsecret-transport-sentinel");
            try { store.Select(["MISSING"]); return 2; } catch (Exception) { }
            string script = Path.Combine(dir, "check.ps1"), stdout = Path.Combine(dir, "out"), stderr = Path.Combine(dir, "err");
            File.WriteAllText(script, "if ($env:WORKRUNNER_CRED_TEST_TOKEN -cne 'nonsecret-transport-sentinel') { exit 3 }; exit 0");
            using (var child = new ChildJob(script, dir, stdout, stderr, store.Select(["TEST_TOKEN"])))
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(15);
                while (child.ExitCode == null && DateTime.UtcNow < deadline) Thread.Sleep(100);
                if (child.ExitCode != 0) return 4;
            }
            store.Clear();
            return store.Names().Length == 0 ? 0 : 5;
        }
        finally { Directory.Delete(dir, true); }
    }
}
internal static class Crypto
{
    static readonly byte[] Context = Encoding.UTF8.GetBytes("WorkRunner-v1");
    public static string B64(byte[] bytes) => Convert.ToBase64String(bytes);
    public static byte[] UnB64(string value) => Convert.FromBase64String(value);
    public static RSA Public(string value) { var rsa = RSA.Create(); rsa.ImportSubjectPublicKeyInfo(UnB64(value), out _); return rsa; }
    public static string Sign(RSA key, byte[] bytes) => B64(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    static byte[] EnvelopeBytes(JsonObject envelope) => Encoding.UTF8.GetBytes($"WorkRunner-v1\n{envelope["key"]}\n{envelope["nonce"]}\n{envelope["cipher"]}");
    public static JsonObject Pack(JsonObject payload, RSA recipient, RSA signer)
    {
        byte[] key = RandomNumberGenerator.GetBytes(32), nonce = RandomNumberGenerator.GetBytes(12), data = Encoding.UTF8.GetBytes(payload.ToJsonString());
        byte[] cipher = new byte[data.Length], tag = new byte[16];
        using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, data, cipher, tag, Context);
        var envelope = new JsonObject { ["key"] = B64(recipient.Encrypt(key, RSAEncryptionPadding.OaepSHA256)), ["nonce"] = B64(nonce), ["cipher"] = B64([.. cipher, .. tag]) };
        envelope["signature"] = Sign(signer, EnvelopeBytes(envelope));
        CryptographicOperations.ZeroMemory(key);
        return envelope;
    }
    public static JsonObject Unpack(JsonObject envelope, RSA recipient, RSA sender)
    {
        if (!sender.VerifyData(EnvelopeBytes(envelope), UnB64(envelope["signature"]!.GetValue<string>()), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("Command signature rejected");
        byte[] key = recipient.Decrypt(UnB64(envelope["key"]!.GetValue<string>()), RSAEncryptionPadding.OaepSHA256);
        byte[] cipher = UnB64(envelope["cipher"]!.GetValue<string>()); byte[] data = new byte[cipher.Length - 16];
        try
        {
            using (var aes = new AesGcm(key, 16)) aes.Decrypt(UnB64(envelope["nonce"]!.GetValue<string>()), cipher.AsSpan(0, cipher.Length - 16), cipher.AsSpan(cipher.Length - 16), data, Context);
            return JsonNode.Parse(data)!.AsObject();
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}
internal static class DurableFiles
{
    const uint Replace = 1, WriteThrough = 8;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool MoveFileEx(string existing, string destination, uint flags);
    public static void NoLinks(string path) { for (string? item = Path.GetFullPath(path); item != null; item = Path.GetDirectoryName(item)) if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked state path refused"); }
    public static void Move(string source, string destination)
    {
        NoLinks(source); NoLinks(destination);
        if (OperatingSystem.IsWindows()) { if (!MoveFileEx(source, destination, Replace | WriteThrough)) throw new Win32Exception(); }
        else File.Move(source, destination, true);
    }
    public static void Write(string path, byte[] bytes)
    {
        NoLinks(path); string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (var f = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { f.Write(bytes); f.Flush(true); } Move(temporary, path); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
internal sealed class BoundedCleanup : IDisposable
{
    [StructLayout(LayoutKind.Sequential)] struct Info {
        public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
    [StructLayout(LayoutKind.Sequential)] struct Disposition { [MarshalAs(UnmanagedType.Bool)] public bool Delete; }
    sealed record Frame(string Path, Microsoft.Win32.SafeHandles.SafeFileHandle Handle, IEnumerator<string> Entries);
    readonly Queue<string> targets;
    readonly string job;
    
    IEnumerator<string>? inventory;
    Microsoft.Win32.SafeHandles.SafeFileHandle? inventoryHandle, wholeJob;
    readonly List<Microsoft.Win32.SafeHandles.SafeFileHandle> ancestors = [];
    readonly Stack<Frame> stack = new();
    public long Operations { get; private set; }
    public bool Complete { get; private set; }
    public bool RetainsWorkspace { get; private set; }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, out Info info);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, int cls, ref Disposition info, uint size);
    public BoundedCleanup(string directory, bool entireJob = false)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(@"Handle-safe GC requires Windows");
        // Identity is opened before any inventory or mutation. Every ancestor is
        // verified as a non-link; deletions go through the opened handles.
        job = directory;
        try {
        var chain = new Stack<string>(); for (string? current = entireJob ? Path.GetDirectoryName(directory) : directory; current != null; current = Path.GetDirectoryName(current)) chain.Push(current);
        foreach (string path in chain) ancestors.Add(Open(path, false, out _));
        if (entireJob) wholeJob = Open(job, true, out _);
        if (File.Exists(Path.Combine(job, "pending-result.json")) || Directory.Exists(Path.Combine(job, "pending-result.json"))) throw new IOException("Pending result protects payload");
        string hold = Path.Combine(job, "diagnostic-hold.json");
        if (Directory.Exists(hold)) throw new CleanupHoldException("invalid-diagnostic-hold");
        if (File.Exists(hold)) { DurableFiles.NoLinks(hold); if (new FileInfo(hold).Length > 4096) throw new CleanupHoldException("invalid-diagnostic-hold"); var h = JsonNode.Parse(File.ReadAllText(hold))!.AsObject(); if (string.IsNullOrWhiteSpace(h["owner"]?.GetValue<string>()) || string.IsNullOrWhiteSpace(h["reason"]?.GetValue<string>()) || h["until"] == null) throw new CleanupHoldException("invalid-diagnostic-hold"); if (h["until"]!.GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new CleanupHoldException("diagnostic-hold:" + h["owner"]!.GetValue<string>(), h["until"]!.GetValue<long>()); }
        string workspace = Path.Combine(job, "workspace");
        if (Directory.Exists(workspace)) {
            inventoryHandle = Open(workspace, true, out _);
            if (File.Exists(Path.Combine(workspace, ".workrunner-retain"))) throw new CleanupHoldException("explicit-retention");
            inventory = Directory.EnumerateFileSystemEntries(workspace).GetEnumerator();
        }
        IEnumerable<string> fixedTargets = entireJob ? [] : new[] { "workspace", "command.ps1", "stdout.txt", "stderr.txt" }.Select(n => Path.Combine(job, n));
        targets = new Queue<string>(fixedTargets);
        }
        catch { Dispose(); throw; }
    }
    static Microsoft.Win32.SafeHandles.SafeFileHandle Open(string path, bool remove, out bool directory)
    {
        var handle = CreateFile(path, 0x80u | (remove ? 0x10000u : 0), 3, IntPtr.Zero, 3,
            0x02000000u | 0x200000u, IntPtr.Zero);
        if (handle.IsInvalid) { handle.Dispose(); throw new Win32Exception(); }
        if (!GetFileInformationByHandle(handle, out Info info)) { handle.Dispose(); throw new Win32Exception(); }
        directory = (info.Attributes & 0x10) != 0;
        if ((info.Attributes & 0x400) != 0 || (!directory && info.Links != 1)) { handle.Dispose(); throw new CleanupHoldException("linked-payload"); }
        return handle;
    }
    static void Delete(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        var d = new Disposition { Delete = true };
        if (!SetFileInformationByHandle(handle, 4 /* FILE_DISPOSITION_INFO */, ref d, (uint)Marshal.SizeOf<Disposition>())) throw new Win32Exception();
    }
    void Begin(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return;
        bool directory; var handle = Open(path, true, out directory); Operations++;
        if (directory)
        {
            if (stack.Count >= 128) { handle.Dispose(); throw new CleanupHoldException("workspace-depth-limit"); }
            try { stack.Push(new Frame(path, handle, Directory.EnumerateFileSystemEntries(path).GetEnumerator())); }
            catch { handle.Dispose(); throw; }
        }
        else { using (handle) Delete(handle); Operations++; }
    }
    public bool Step(int maximumOperations = 100, int milliseconds = 50)
    {
        if (Complete) return true;
        var clock = Stopwatch.StartNew(); long startOps = Operations;
        while (!Complete && Operations - startOps < maximumOperations && clock.ElapsedMilliseconds < milliseconds) {
            if (inventory != null) {
                if (inventory.MoveNext()) {
                    Operations++;
                    string name = Path.GetFileName(inventory.Current);
                    if (name.StartsWith("transfer-", StringComparison.OrdinalIgnoreCase)) {
                        RetainsWorkspace = true;
                        inventory.Dispose(); inventory = null; inventoryHandle?.Dispose(); inventoryHandle = null;
                    }
                    continue;
                }
                inventory.Dispose(); inventory = null;
            }
            if (stack.Count == 0) {
                if (wholeJob != null) {
                    if (RetainsWorkspace) { Complete = true; break; }
                    inventoryHandle?.Dispose(); inventoryHandle = null;
                    stack.Push(new Frame(job, wholeJob, Directory.EnumerateFileSystemEntries(job).GetEnumerator()));
                    wholeJob = null; Operations++;
                    continue;
                }
                if (targets.Count == 0) { Complete = true; break; }
                string target = targets.Dequeue();
                if (Path.GetFileName(target) == "workspace") {
                    if (RetainsWorkspace) continue;
                    if (inventoryHandle != null) { stack.Push(new Frame(target, inventoryHandle, Directory.EnumerateFileSystemEntries(target).GetEnumerator())); inventoryHandle = null; Operations++; continue; }
                }
                Begin(target);
                continue;
            }
            Frame current = stack.Peek();
            if (current.Entries.MoveNext()) { Operations++; Begin(current.Entries.Current); continue; }
            stack.Pop(); current.Entries.Dispose(); using (current.Handle) Delete(current.Handle); Operations++;
        }
        return Complete;
    }
    public void Dispose()
    {
        inventory?.Dispose(); inventory = null; inventoryHandle?.Dispose(); inventoryHandle = null; wholeJob?.Dispose(); wholeJob = null;
        while (stack.TryPop(out Frame? frame)) { frame.Entries.Dispose(); frame.Handle.Dispose(); }
        foreach (var h in ancestors) h.Dispose(); ancestors.Clear();
    }
}
internal sealed class CleanupHoldException(string reason, long until = 0) : IOException(reason)
{
    public long Until { get; } = until;
}
internal sealed class HistoryWorker(JobStore store, CancellationToken token, SemaphoreSlim wake)
{
    public async Task Run()
    {
        while (!token.IsCancellationRequested)
        {
            var work = store.Garbage(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            if (work == null) { await wake.WaitAsync(TimeSpan.FromSeconds(60), token); continue; }
            try
            {
                string dir = store.DirectoryFor(work.Id);
                if (File.Exists(Path.Combine(dir, "pending-result.json"))) { store.Hold(work.Id, "pending-ack-conflict"); continue; }
                if (!Directory.Exists(dir)) { store.FinishedGc(work.Id); continue; }
                string delivered = Path.Combine(dir, "delivered-result.json");
                if (File.Exists(delivered) && work.Digest != null) { DurableFiles.NoLinks(delivered); if (Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(delivered))) != work.Digest) { store.Hold(work.Id, "ack-digest-mismatch"); continue; } }
                bool remaining;
                using (var gc = new BoundedCleanup(dir, true)) { while (!gc.Step()) await Task.Delay(1000, token); remaining = gc.RetainsWorkspace; }
                if (remaining) store.Hold(work.Id, "resumable-transfer"); else store.FinishedGc(work.Id);
            }
            catch (CleanupHoldException ex) { if (ex.Until > 0) store.Reschedule(work.Id, ex.Until); else store.Hold(work.Id, ex.Message); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or System.Text.Json.JsonException or InvalidOperationException or FormatException) { store.RetryGc(work.Id, ex.GetType().Name); }
            await Task.Delay(1000, token);
        }
    }
}
