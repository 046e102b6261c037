/*
 * Keeps a durable SQLite index of accepted jobs and their result-delivery state, and prunes the
 * per-job directories those jobs leave under a root folder. JobStore opens or creates the index
 * and checks it against an identity string and a marker file. It imports legacy per-directory job
 * records when migration is incomplete or requested, then reconciles unsettled rows with the
 * result files on disk. Callers then move each job through Accept, Spool, Acknowledge and
 * FinishedGc, using Pending and Garbage to pick the next due row and Retry, RetryGc or Hold when a
 * step fails. Public methods that run SQL take a private lock, while WasAcknowledged opens its own
 * read-only connection. HistoryMaintenance works on the same jobs folder separately, deleting
 * workspaces, scripts and logs of delivered jobs.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace WorkRunner;

static class HistoryMaintenance
{
    /// <summary>
    /// A job directory qualifies only when it holds a non-link delivered-result.json and no
    /// pending-result.json. Artifacts go at once when a non-link successful-result.marker exists,
    /// otherwise only once the receipt is older than seven days. Example: with now on day 10 and a
    /// receipt written on day 5, the cutoff is day 3, so a successful job loses its workspace and
    /// logs but keeps its receipt until after day 12.
    /// </summary>
    public static void Prune(string root, DateTime? now = null)
    {
        string jobs = Path.Combine(root, "jobs");
        try
        {
            // A missing jobs folder is a no-op, and a linked one is never descended into.
            if (!Directory.Exists(jobs) || IsLink(jobs)) return;

            foreach (string directory in Directory.GetDirectories(jobs))
                try
                {
                    string receipt = Path.Combine(directory, "delivered-result.json");
                    if (IsLink(directory) || !File.Exists(receipt) || IsLink(receipt) || File.Exists(Path.Combine(directory, "pending-result.json"))) continue;
                    DateTime modified = File.GetLastWriteTimeUtc(receipt), cutoff = (now ?? DateTime.UtcNow).AddDays(-7);
                    if (modified >= cutoff && (!File.Exists(Path.Combine(directory, "successful-result.marker")) || IsLink(Path.Combine(directory, "successful-result.marker")))) continue;

                    string workspace = Path.Combine(directory, "workspace");
                    // The workspace is deleted recursively only when no entry anywhere inside it
                    // is a reparse point, so deletion never walks through a link; otherwise it
                    // stays, and so does the receipt.
                    if (Directory.Exists(workspace) && SafeTree(workspace)) Directory.Delete(workspace, true);
                    foreach (string name in new[] { "command.ps1", "stdout.txt", "stderr.txt" })
                    {
                        string path = Path.Combine(directory, name);
                        if (File.Exists(path) && !IsLink(path)) File.Delete(path);
                    }
                    // Re-checks the disk rather than assuming the deletions worked, so a leftover
                    // workspace or a linked log keeps the receipt, which is also kept until it
                    // passes the cutoff.
                    if (!Directory.Exists(workspace) && !new[] { "command.ps1", "stdout.txt", "stderr.txt" }.Any(name => File.Exists(Path.Combine(directory, name))) && modified < cutoff) File.Delete(receipt);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Reads the attributes of the entry itself; a missing path throws FileNotFoundException, an
    /// IOException that Prune's catches absorb.
    /// </summary>
    private static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    /// <summary>
    /// Depth-first check that the directory and every nested entry are free of reparse points.
    /// </summary>
    private static bool SafeTree(string path)
    {
        if (IsLink(path)) return false;
        foreach (string child in Directory.EnumerateFileSystemEntries(path))
            if (IsLink(child) || (Directory.Exists(child) && !SafeTree(child))) return false;
        return true;
    }
}

sealed class JobStore : IDisposable
{
    private readonly SqliteConnection db;
    private readonly string root;
    public bool Migrated { get; }
    private readonly Action? progress;
    /// <summary>
    /// Exactly 32 lowercase hexadecimal characters, which keeps an id usable as a single directory
    /// name under jobs.
    /// </summary>
    public static bool ValidId(string id) => id.Length == 32 && id.All(c => "0123456789abcdef".Contains(c));
    /// <summary>
    /// Serializes use of the single connection, including Dispose, across threads.
    /// </summary>
    private readonly object gate = new object();
    public JobStore(string directory, string identity, Action? migrationProgress = null)
    {
        root = directory; progress = migrationProgress;
        // On Windows, a directory resolving to a UNC share is refused before any file is opened.
        if (OperatingSystem.IsWindows() && Path.GetFullPath(directory).StartsWith(@"\\", StringComparison.Ordinal)) throw new IOException("Job state requires a local filesystem");
        string path = Path.Combine(root, "jobs-v2.sqlite");
        string marker = Path.Combine(root, "jobs-v2.marker");
        // The marker is written only after a successful open, so a marker without a database means
        // the index was lost and must not be silently recreated empty.
        if (File.Exists(marker) && !File.Exists(path)) throw new IOException("Job index lost; restore/inspect it before launching work");
        DurableFiles.NoLinks(path);
        db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString());
        db.Open();
        try {
        // WAL with synchronous=FULL makes each commit durable before it returns; foreign_keys=ON,
        // off per connection by default, makes SQLite enforce that receipts and work rows
        // reference an accepted id; busy_timeout waits up to 1000 ms on a locked database.
        Sql("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=1000;");
        // work.state takes the values accepted, spooling, pending, acked and held; the partial
        // indexes cover only the states scanned by Recover and HasUnsettled, Pending, and Garbage.
        // due and acked hold Unix seconds.
        Sql("CREATE TABLE IF NOT EXISTS meta(k TEXT PRIMARY KEY,v TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS accepted(id TEXT PRIMARY KEY,session TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS receipts(id TEXT PRIMARY KEY REFERENCES accepted(id),acked INTEGER NOT NULL);\nCREATE TABLE IF NOT EXISTS work(id TEXT PRIMARY KEY REFERENCES accepted(id),state TEXT NOT NULL,\n  success INTEGER NOT NULL DEFAULT 0,acked INTEGER NOT NULL DEFAULT 0,due INTEGER NOT NULL DEFAULT 0,\n  digest TEXT,attempt INTEGER NOT NULL DEFAULT 0,reason TEXT);\nCREATE INDEX IF NOT EXISTS unsettled ON work(state,id) WHERE state IN ('accepted','spooling','pending');\nCREATE INDEX IF NOT EXISTS pending_due ON work(due,id) WHERE state='pending';\nCREATE INDEX IF NOT EXISTS gc_due ON work(due,id) WHERE state='acked';");
        string? recordedIdentity = Scalar("SELECT v FROM meta WHERE k='identity'") as string;
        // A marker with no identity row means the database file was replaced or partly created; a
        // differing identity means it belongs to another owner.
        if (File.Exists(marker) && recordedIdentity is null) throw new IOException("Incomplete or damaged job index; inspect before restore");
        if (recordedIdentity is not null && recordedIdentity != identity) throw new IOException("Job index identity mismatch");
        Sql("INSERT OR IGNORE INTO meta VALUES('identity',$v)", ("$v", identity));
        string reimport = Path.Combine(root, "legacy-reimport.request");
        DurableFiles.NoLinks(reimport);
        // Import runs when migration is not yet recorded as complete or when a
        // legacy-reimport.request file asks for it again.
        if ((string?)Scalar("SELECT v FROM meta WHERE k='migration'") != "complete" || File.Exists(reimport))
        {
            // Completion is recorded only after ImportLegacy returns, so a failed import reruns on
            // the next open; the request file is deleted afterwards so a reimport does not repeat.
            ImportLegacy(); Migrated = true; Sql("INSERT OR REPLACE INTO meta VALUES('migration','complete')"); File.Delete(reimport);
        }
        // Written after identity and migration are committed, so the checks above can treat a
        // marker without a usable database as damage rather than a fresh start.
        if (!File.Exists(marker)) DurableFiles.Write(marker, Encoding.UTF8.GetBytes(identity));
        else if (File.ReadAllText(marker) != identity) throw new IOException("Job index marker mismatch");
        // Recover runs last, once the schema, identity and legacy rows are in place.
        Recover();
        } catch { db.Dispose(); throw; }
    }
    private SqliteCommand Command(string sql, params (string, object?)[] args)
    {
        var command = db.CreateCommand(); command.CommandText = sql;
        // Null values become DBNull so optional columns such as reason and digest are stored as
        // SQL NULL.
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
    private void Sql(string sql, params (string, object?)[] args) { using var command = Command(sql, args); command.ExecuteNonQuery(); }
    private object? Scalar(string sql, params (string, object?)[] args) { using var command = Command(sql, args); return command.ExecuteScalar(); }
    public string DirectoryFor(string id)
    {
        if (!ValidId(id)) throw new IOException("Invalid job id");
        string jobs = Path.Combine(root, "jobs"), result = Path.Combine(jobs, id);
        // Root, the jobs folder and an existing job folder all pass DurableFiles.NoLinks before
        // the path is handed out.
        DurableFiles.NoLinks(root); DurableFiles.NoLinks(jobs); if (Directory.Exists(result)) DurableFiles.NoLinks(result);
        return result;
    }
    private void ImportLegacy()
    {
        string jobs = Path.Combine(root, "jobs");
        DurableFiles.NoLinks(jobs);
        if (!Directory.Exists(jobs)) return;
        // Pre-scan outside any transaction: a well-named directory with no accepted.json that the
        // index does not already know stops the whole import and lists every such path.
        string[] unknown = Directory.EnumerateDirectories(jobs).Where(d => ValidId(Path.GetFileName(d)) && !File.Exists(Path.Combine(d, "accepted.json")) && !Contains(Path.GetFileName(d))).ToArray();
        if (unknown.Length > 0) throw new IOException("Legacy job directories require inspection (originals preserved):\n" + string.Join("\n", unknown));
        int changed = 0;
        // The import commits every 500 jobs; a failure rolls back only the current batch,
        // migration stays incomplete, and INSERT OR IGNORE makes the committed batches harmless to
        // replay.
        Sql("BEGIN IMMEDIATE");
        try
        {
        foreach (string directory in Directory.EnumerateDirectories(jobs))
        {
            string id = Path.GetFileName(directory);
            if (!ValidId(id)) continue;
            DurableFiles.NoLinks(directory); string acceptance = Path.Combine(directory, "accepted.json");
            // Such a directory passed the pre-scan only if it was already indexed; otherwise the
            // folder changed during the import.
            if (!File.Exists(acceptance)) { if (!Contains(id)) throw new IOException("Legacy acceptance disappeared; inspect: " + directory); continue; }
            DurableFiles.NoLinks(acceptance);
            JsonNode? accepted = JsonNode.Parse(File.ReadAllText(acceptance));
            // A missing session becomes legacy-unknown, but a stored session that differs from the
            // file's is treated as a conflict.
            string session = accepted?["session"]?.GetValue<string>() ?? "legacy-unknown";
            if (accepted?["id"]?.GetValue<string>() != id) throw new IOException("Legacy acceptance identity mismatch: " + acceptance);
            if (Scalar("SELECT session FROM accepted WHERE id=$id", ("$id", id)) is string existing && existing != session) throw new IOException("Legacy acceptance session conflict: " + acceptance);
            Sql("INSERT OR IGNORE INTO accepted VALUES($id,$session)", ("$id", id), ("$session", session));
            bool pending = File.Exists(Path.Combine(directory, "pending-result.json")), delivered = File.Exists(Path.Combine(directory, "delivered-result.json"));
            // Pending plus delivered is held as a conflict, pending alone becomes a pending row,
            // and a directory with neither file is recorded only in accepted.
            if (pending && delivered) AddWork(id, "held", false, 0, "conflicting-receipts");
            else if (pending) AddWork(id, "pending", File.Exists(Path.Combine(directory, "successful-result.marker")), 0);
            else if (delivered)
            {
                string receipt = Path.Combine(directory, "delivered-result.json");
                DurableFiles.NoLinks(receipt);
                try
                {
                    // A receipt over 24 MiB (25165824 bytes), malformed, or lacking any of key,
                    // nonce, cipher and signature as JSON values is held instead of imported as
                    // acknowledged; these jobs skip the progress and batch counters.
                    if (new FileInfo(receipt).Length > 25165824L) throw new JsonException();
                    var signed = JsonNode.Parse(File.ReadAllText(receipt))!.AsObject();
                    if (!new[] { "key", "nonce", "cipher", "signature" }.All(n => signed[n] is JsonValue)) throw new JsonException();
                }
                catch (JsonException) { AddWork(id, "held", false, 0, "invalid-legacy-receipt"); continue; }
                // The receipt's write time becomes the acknowledgement stamp, while due=0 makes
                // the acked row immediately eligible for Garbage.
                long ackedAt = new DateTimeOffset(File.GetLastWriteTimeUtc(Path.Combine(directory, "delivered-result.json"))).ToUnixTimeSeconds();
                bool success = File.Exists(Path.Combine(directory, "successful-result.marker"));
                AddWork(id, "acked", success, 0, acked: ackedAt); Sql("INSERT OR IGNORE INTO receipts VALUES($id,$stamp)", ("$id", id), ("$stamp", ackedAt));
            }
            // Progress fires every 20 imported jobs, such as after the 20th and 40th.
            changed++; if (changed % 20 == 0) progress?.Invoke();
            if (changed % 500 == 0) { Sql("COMMIT; BEGIN IMMEDIATE"); }
        }
        Sql("COMMIT");
        } catch { Sql("ROLLBACK"); throw; }
    }
    private void AddWork(string id, string state, bool success, long due, string? reason = null, long acked = 0) => Sql(
        "INSERT OR IGNORE INTO work(id,state,success,due,reason,acked) VALUES($id,$state,$s,$due,$r,$ack)",
        ("$id", id), ("$state", state), ("$s", success ? 1 : 0), ("$due", due), ("$r", reason), ("$ack", acked));
    /// <summary>
    /// Reconciles rows left in accepted, spooling or pending with the files on disk, holding
    /// anything it cannot prove.
    /// </summary>
    private void Recover()
    {
        foreach (var row in Rows("SELECT id,state,success,acked,due,digest,attempt,reason FROM work WHERE state IN ('accepted','spooling','pending')"))
        {
            string directory = DirectoryFor(row.Id), pending = Path.Combine(directory, "pending-result.json"), delivered = Path.Combine(directory, "delivered-result.json");
            // Both result files at once cannot be resolved automatically.
            if (File.Exists(pending) && File.Exists(delivered)) { Hold(row.Id, "conflicting-receipts"); continue; }
            if (File.Exists(pending))
            {
                DurableFiles.NoLinks(pending);
                // A pending file that is not a JSON object throws and aborts construction instead
                // of being queued.
                byte[] content = File.ReadAllBytes(pending); JsonNode.Parse(content)!.AsObject();
                string digest = Convert.ToHexString(SHA256.HashData(content));
                // A digest stored by Spool must match the file; a row without a digest adopts the
                // file's.
                if (row.Digest is not null && row.Digest != digest) Hold(row.Id, "spool-digest-mismatch");
                else Sql("UPDATE work SET state='pending',digest=$h,due=0 WHERE id=$id", ("$h", digest), ("$id", row.Id));
            }
            else if (File.Exists(delivered) && row.State == "pending") { DurableFiles.NoLinks(delivered); string digest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(delivered))); if (row.Digest is not null && digest != row.Digest) Hold(row.Id, "ack-digest-mismatch"); else Acknowledge(row.Id); }
            else Hold(row.Id, "uncertain-after-restart");
        }
    }
    /// <summary>
    /// Every caller must select the eight columns in the order id, state, success, acked, due,
    /// digest, attempt, reason, because they are read by position.
    /// </summary>
    private List<StoredWork> Rows(string sql, params (string, object?)[] args)
    {
        var result = new List<StoredWork>(); using var command = Command(sql, args); using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(new StoredWork(reader.GetString(0), reader.GetString(1), reader.GetInt64(2) != 0, reader.GetInt64(3), reader.GetInt64(4), reader.IsDBNull(5) ? null : reader.GetString(5), (int)reader.GetInt64(6), reader.IsDBNull(7) ? null : reader.GetString(7)));
        return result;
    }
    /// <summary>
    /// The index row is committed before the directory exists; a crash in between leaves an
    /// accepted row that Recover later holds as uncertain.
    /// </summary>
    public void Accept(string id, string session)
    {
        if (!ValidId(id)) throw new IOException("Invalid job id");
        string directory = DirectoryFor(id);
        lock (gate)
        {
            Sql("BEGIN IMMEDIATE");
            // A plain INSERT, so a repeated id fails on the primary key and the transaction rolls
            // back.
            try { Sql("INSERT INTO accepted VALUES($id,$s)", ("$id", id), ("$s", session)); AddWork(id, "accepted", false, 0); Sql("COMMIT"); }
            catch { Sql("ROLLBACK"); throw; }
        }
        // A directory or file already at the job path throws after the acceptance is committed.
        if (Directory.Exists(directory) || File.Exists(directory)) throw new IOException("Unexpected pre-existing job path; inspect: " + directory);
        Directory.CreateDirectory(directory);
    }
    public void Spool(string id, byte[] bytes, bool success)
    {
        // Only an accepted row moves to spooling and records the success flag.
        lock (gate) Sql("UPDATE work SET state='spooling',success=$s WHERE id=$id AND state='accepted'", ("$s", success ? 1 : 0), ("$id", id));
        string directory = DirectoryFor(id), pending = Path.Combine(directory, "pending-result.json");
        // An existing pending file wins over the supplied bytes, so a repeated Spool digests what
        // is already on disk.
        if (File.Exists(pending)) { DurableFiles.NoLinks(pending); bytes = File.ReadAllBytes(pending); JsonNode.Parse(bytes)!.AsObject(); }
        else { if (success) DurableFiles.Write(Path.Combine(directory, "successful-result.marker"), []); DurableFiles.Write(pending, bytes); }
        string digest = Convert.ToHexString(SHA256.HashData(bytes));
        lock (gate) Sql("UPDATE work SET state='pending',digest=$h,due=0 WHERE id=$id", ("$h", digest), ("$id", id));
    }
    /// <summary>
    /// Returns the pending row with the smallest due at or before now, ties broken by id, or null.
    /// </summary>
    public StoredWork? Pending(long now) { lock (gate) return Rows("SELECT id,state,success,acked,due,digest,attempt,reason FROM work WHERE state='pending' AND due<=$now ORDER BY due,id LIMIT 1", ("$now", now)).FirstOrDefault(); }
    /// <summary>
    /// Same selection for acked rows awaiting cleanup.
    /// </summary>
    public StoredWork? Garbage(long now) { lock (gate) return Rows("SELECT id,state,success,acked,due,digest,attempt,reason FROM work WHERE state='acked' AND due<=$now ORDER BY due,id LIMIT 1", ("$now", now)).FirstOrDefault(); }
    public void Acknowledge(string id)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (gate) { Sql("BEGIN IMMEDIATE"); try {
            // Only a pending row becomes acked; due is set to now so cleanup can follow at once,
            // and the retry count resets.
            Sql("UPDATE work SET state='acked',acked=$now,due=$now,attempt=0,reason=NULL WHERE id=$id AND state='pending'", ("$now", now), ("$id", id));
            // The receipt is inserted only if the row is now acked, and INSERT OR IGNORE keeps the
            // first stamp.
            Sql("INSERT OR IGNORE INTO receipts SELECT id,$now FROM work WHERE id=$id AND state='acked'", ("$now", now), ("$id", id));
            Sql("COMMIT"); } catch { Sql("ROLLBACK"); throw; } }
    }
    /// <summary>
    /// SET expressions see the old attempt, so the delay is 2 &lt;&lt; attempt seconds: 2, 4, 8 up
    /// to 256 from the eighth retry on, while attempt itself stops at 10.
    /// </summary>
    public void Retry(string id, string reason) { lock (gate) Sql("UPDATE work SET attempt=MIN(attempt+1,10),due=$now+MIN(300,2 << MIN(attempt,7)),reason=$r WHERE id=$id", ("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds()), ("$r", reason), ("$id", id)); }
    public void Reschedule(string id, long due) { lock (gate) Sql("UPDATE work SET due=$d WHERE id=$id", ("$d", due), ("$id", id)); }
    /// <summary>
    /// Applies to a row in any state; rows in held are skipped by Pending, Garbage and
    /// HasUnsettled.
    /// </summary>
    public void Hold(string id, string reason) { lock (gate) Sql("UPDATE work SET state='held',reason=$r WHERE id=$id", ("$r", reason), ("$id", id)); }

    public void ReleaseDiagnosticHold(string id)
    {
        if (!ValidId(id)) throw new IOException("Invalid exact hold job id");
        lock (gate)
        {
            // Accepts acked rows as well as held rows whose reason starts with diagnostic-hold:.
            if (Scalar("SELECT 1 FROM work WHERE id=$id AND (state='acked' OR (state='held' AND reason LIKE 'diagnostic-hold:%'))", ("$id", id)) is null)
                throw new IOException("Only an acknowledged diagnostic hold may be released");
            string diagnostic = Path.Combine(DirectoryFor(id), "diagnostic-hold.json");
            DurableFiles.NoLinks(diagnostic);
            File.Delete(diagnostic);
            // Returning the row to acked with due=0 makes it the next candidate for Garbage.
            Sql("UPDATE work SET state='acked',due=0,reason=NULL WHERE id=$id", ("$id", id));
        }
    }
    /// <summary>
    /// Cleanup failures back off like Retry; when the old attempt is already 7 or more, the eighth
    /// failure since the acknowledgement, the row is held instead.
    /// </summary>
    public void RetryGc(string id, string reason) { lock (gate) Sql("UPDATE work SET attempt=attempt+1,due=$now+MIN(300,2 << MIN(attempt,7)),reason=$r,state=CASE WHEN attempt>=7 THEN 'held' ELSE 'acked' END WHERE id=$id AND state='acked'", ("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds()), ("$r", "cleanup:" + reason), ("$id", id)); }
    /// <summary>
    /// A held row with a string reason reports inspection plus that reason; otherwise any acked row
    /// reports cleanup-pending, and an index with neither gives null.
    /// </summary>
    public string? CleanupStatus() { lock (gate) { if (Scalar("SELECT reason FROM work WHERE state='held' ORDER BY id LIMIT 1") is string held) return "inspection:" + held; return Scalar("SELECT 1 FROM work WHERE state='acked' LIMIT 1") is not null ? "cleanup-pending" : null; } }
    /// <summary>
    /// Only the work row is removed; the accepted and receipts rows remain, so WasAcknowledged
    /// still answers true.
    /// </summary>
    public void FinishedGc(string id) { lock (gate) Sql("DELETE FROM work WHERE id=$id AND state='acked'", ("$id", id)); }
    public bool Contains(string id) { lock (gate) return Scalar("SELECT 1 FROM accepted WHERE id=$id", ("$id", id)) is not null; }
    /// Read-only delivery query: never creates a database or migrates restored files.
    public static bool WasAcknowledged(string root, string id)
    {
        if (!ValidId(id)) throw new IOException("Invalid exact job id");
        string path = Path.Combine(root, "jobs-v2.sqlite"); DurableFiles.NoLinks(path);
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()); db.Open();
        using var table = db.CreateCommand(); table.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='receipts'";
        // A database lacking the receipts table answers false instead of raising an error.
        if (table.ExecuteScalar() is null) return false;
        using var query = db.CreateCommand(); query.CommandText = "SELECT 1 FROM receipts WHERE id=$id"; query.Parameters.AddWithValue("$id", id);
        return query.ExecuteScalar() is not null;
    }
    /// <summary>
    /// True while any job sits in accepted, spooling or pending.
    /// </summary>
    public bool HasUnsettled() { lock (gate) return Scalar("SELECT 1 FROM work WHERE state IN ('accepted','spooling','pending') LIMIT 1") is not null; }
    /// <summary>
    /// Writes an accepted.json with id and session for every accepted job, the layout ImportLegacy
    /// reads; existing files are left untouched.
    /// </summary>
    public void ExportReplayKeys(string destination)
    {
        lock (gate)
        {
            using var command = Command("SELECT id,session FROM accepted");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                string exported = Path.Combine(destination, reader.GetString(0));
                DurableFiles.NoLinks(exported);
                Directory.CreateDirectory(exported);
                string accepted = Path.Combine(exported, "accepted.json");
                if (!File.Exists(accepted))
                    DurableFiles.Write(accepted, Encoding.UTF8.GetBytes(new JsonObject { ["id"] = reader.GetString(0), ["session"] = reader.GetString(1) }.ToJsonString()));
            }
        }
    }
    public void Dispose() { lock (gate) db.Dispose(); }
}
