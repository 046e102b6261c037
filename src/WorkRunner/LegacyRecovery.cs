/*
 * Imports replay keys from a jobs_old directory into an existing SQLite index and never removes
 * files. A subdirectory with a valid id and an accepted.json whose id matches becomes a key. Other
 * subdirectories are listed as unclassified and are allowed only when preserving is requested.
 * Under an exclusive lock file, the keys are inserted in one transaction once the index identity
 * matches the marker file. The transaction commits only if every key reads back with its session.
 */
using System.Text.Json.Nodes; using Microsoft.Data.Sqlite;
namespace WorkRunner;
static class LegacyRecovery{
 public static JsonObject Import(string root,string source,bool preserveUnclassified){
  // Both paths are normalized first, so source must be a direct child of root whose name starts
  // with jobs_old.
  root=Path.GetFullPath(root);source=Path.GetFullPath(source);if(Path.GetDirectoryName(source)!=root||!Path.GetFileName(source).StartsWith("jobs_old",StringComparison.Ordinal))throw new IOException("Legacy source must be an explicitly named jobs_old directory inside the same state root");DurableFiles.NoLinks(root);DurableFiles.NoLinks(source);
  // FileShare.None holds the lock for the whole method.
  using var _=new FileStream(Path.Combine(root,"instance.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  string db=Path.Combine(root,"jobs-v2.sqlite"),marker=Path.Combine(root,"jobs-v2.marker");DurableFiles.NoLinks(db);DurableFiles.NoLinks(marker);if(!File.Exists(db)||!File.Exists(marker))throw new IOException("Existing bound index required; no index recreation");
  var acc=new List<(string id,string session)>();var unc=new JsonArray();
  // A missing accepted.json or an invalid name only marks the directory unclassified. A file over
  // 4096 bytes, with a mismatched id, or with a blank or over-128-character session aborts the
  // import.
  foreach(var d in Directory.EnumerateDirectories(source)){DurableFiles.NoLinks(d);string id=Path.GetFileName(d),f=Path.Combine(d,"accepted.json");if(!JobStore.ValidId(id)||!File.Exists(f)){unc.Add(d);continue;}DurableFiles.NoLinks(f);if(new FileInfo(f).Length>4096)throw new IOException("Oversized legacy acceptance: "+f);var o=JsonNode.Parse(File.ReadAllText(f))!.AsObject();string? s=o["session"]?.GetValue<string>();if(o["id"]?.GetValue<string>()!=id||string.IsNullOrWhiteSpace(s)||s.Length>128)throw new IOException("Invalid legacy acceptance: "+f);acc.Add((id,s));}
  if(unc.Count>0&&!preserveUnclassified)throw new IOException("Unclassified originals require --preserve-unclassified; no files will be removed:\n"+unc.ToJsonString());
  using var conn=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=db,Mode=SqliteOpenMode.ReadWrite,Pooling=false}.ToString());conn.Open();using(var p=conn.CreateCommand()){p.CommandText="PRAGMA synchronous=FULL; PRAGMA busy_timeout=1000;";p.ExecuteNonQuery();}using var tx=conn.BeginTransaction();
  object? q(string sql,string? id=null,string? session=null){using var c=conn.CreateCommand();c.Transaction=tx;c.CommandText=sql;if(id!=null)c.Parameters.AddWithValue("$id",id);if(session!=null)c.Parameters.AddWithValue("$session",session);return c.ExecuteScalar();}
  if((q("SELECT v FROM meta WHERE k='identity'") as string)!=File.ReadAllText(marker))throw new IOException("Index/marker identity mismatch");
  // Keys already present with the same session are skipped, so a rerun adds zero.
  int added=0;foreach(var r in acc){var cur=q("SELECT session FROM accepted WHERE id=$id",r.id) as string;if(cur!=null&&cur!=r.session)throw new IOException("Conflicting existing replay key: "+r.id);if(cur==null){q("INSERT INTO accepted VALUES($id,$session)",r.id,r.session);added++;}}
  if(acc.Any(r=>q("SELECT session FROM accepted WHERE id=$id",r.id) as string!=r.session))throw new IOException("Incomplete replay coverage");
  tx.Commit();return new JsonObject{["source"]=source,["keys"]=acc.Count,["added"]=added,["covered"]=acc.Count,["unclassified_preserved"]=unc,["files_removed"]=0};
 }
}
