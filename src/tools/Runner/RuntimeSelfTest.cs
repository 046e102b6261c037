/*
 * Backs two packaging checks. Manifest prints the package identity as one JSON line. Run exercises
 * SQLite, RSA packing and the system-principal test, returning 0 or throwing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using System.Security.Principal;
namespace WorkRunner;
static class RuntimeSelfTest {
 /// <summary>
 /// The embedded runner.json resource is preferred, with the file beside the executable as
 /// fallback. The public key is printed only as the SHA-256 hex of its decoded bytes.
 /// </summary>
 public static int Manifest(){using var resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("runner.json");string text;if(resource==null)text=File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"runner.json"));else{using var reader=new StreamReader(resource);text=reader.ReadToEnd();}var value=JsonNode.Parse(text);Console.WriteLine(new JsonObject{["version"]=Branding.Version,["mode"]="service",["endpoint"]=value["endpoint"].GetValue<string>(),["controller_public_sha256"]=Convert.ToHexString(SHA256.HashData(Crypto.UnB64(value["controller_public"].GetValue<string>())))}.ToJsonString());return 0;}
 /// <summary>
 /// The in-memory query makes SQLite load and run once. One 2048-bit key fills both key roles of
 /// Pack and Unpack, and the round trip must return the non-ASCII text unchanged.
 /// </summary>
 public static int Run(){using var connection=new SqliteConnection("Data Source=:memory:");connection.Open();using var command=connection.CreateCommand();command.CommandText="SELECT sqlite_version()";command.ExecuteScalar();using var key=RSA.Create(2048);var payload=new JsonObject{["test"]="UTF-8 Привет"};
  if(Crypto.Unpack(Crypto.Pack(payload,key,key),key,key)["test"].GetValue<string>()!="UTF-8 Привет")throw new CryptographicException("Package cryptography self-test");
  // Only SYSTEM, by SID or by its localized name, counts as a system principal;
  // other local principals and an unknown local account must be rejected.
  foreach(string sid in new[]{"S-1-5-18","S-1-5-19","S-1-5-20","S-1-5-32-544"}){bool expected=sid=="S-1-5-18";string translated=new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;if(ServiceTaskOwnership.IsSystemPrincipal(sid)!=expected||ServiceTaskOwnership.IsSystemPrincipal(translated)!=expected)throw new System.Security.SecurityException("Package task-principal SID self-test");}
  // The random 12-character suffix gives an account name on this machine that is almost surely
  // unused.
  if(ServiceTaskOwnership.IsSystemPrincipal(Environment.MachineName+"\\wr"+Guid.NewGuid().ToString("N")[..12]))throw new System.Security.SecurityException("Unknown local task principal accepted");
  return 0;}
}
