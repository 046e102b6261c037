using System.Security.Cryptography;using System.Text;using System.Text.Json.Nodes;
namespace WorkRunner.Tests;
// The commands as a user runs them: `mono WorkRunner.exe ...` through Program.Main and ServiceEntry.Run.
public class CommandTests{
 static string State(out string acked){string root=Support.Temp();Directory.CreateDirectory(Path.Combine(root,"jobs"));acked=Support.NewId();using var store=new JobStore(root,"device-a");store.Accept(acked,"s1");store.Spool(acked,Encoding.UTF8.GetBytes("{}"),true);store.Acknowledge(acked);return root;}
 [Fact]public void ManifestDescribesTheConfigurationBesideTheExeAndFailsWithoutIt(){
  string dir=Support.Temp(),exe=Path.Combine(dir,"WorkRunner.exe");File.Copy(Support.Bin("WorkRunner.exe"),exe);
  Assert.NotEqual(0,Support.Mono(exe,"--package-manifest").code);
  using var key=Support.Key();byte[] spki=key.ExportSubjectPublicKeyInfo();File.WriteAllText(Path.Combine(dir,"runner.json"),new JsonObject{["endpoint"]="https://controller.example/",["controller_public"]=Crypto.B64(spki)}.ToJsonString());
  var (code,output,_)=Support.Mono(exe,"--package-manifest");var manifest=JsonNode.Parse(output)!;
  Assert.Equal(0,code);Assert.Equal("1.0.0",manifest["version"]!.GetValue<string>());Assert.Equal("service",manifest["mode"]!.GetValue<string>());Assert.Equal("https://controller.example/",manifest["endpoint"]!.GetValue<string>());Assert.Equal(Convert.ToHexString(SHA256.HashData(spki)),manifest["controller_public_sha256"]!.GetValue<string>());
 }
 [Fact]public void SelfTestPasses()=>Assert.Equal(0,Support.Runner("--package-self-test").code);
 [Fact]public void CredentialTransportTestPasses()=>Assert.Equal(0,Support.Runner("--credential-transport-test").code);
 [Fact]public void JobAcknowledgedAnswersByReceipt(){
  string root=State(out string acked);
  Assert.Equal(0,Support.Runner("--job-acknowledged",acked,"--state-dir",root).code);
  Assert.Equal(1,Support.Runner("--job-acknowledged",Support.NewId(),"--state-dir",root).code);
  Assert.Equal(2,Support.Runner("--job-acknowledged","not-an-id","--state-dir",root).code);
  Assert.Equal(2,Support.Runner("--job-acknowledged",acked).code);
 }
 [Fact]public void MaintenanceCommandsActOnTheIndexAndRefuseWhileTheRunnerHoldsIt(){
  string root=State(out string acked),legacy=Path.Combine(root,"jobs_old1"),replay=Support.NewId(),export=Path.Combine(Support.Temp(),"keys");
  Directory.CreateDirectory(Path.Combine(legacy,replay));File.WriteAllText(Path.Combine(legacy,replay,"accepted.json"),new JsonObject{["id"]=replay,["session"]="old"}.ToJsonString());Directory.CreateDirectory(Path.Combine(legacy,"notes"));
  string hold=Path.Combine(root,"jobs",acked,"diagnostic-hold.json");File.WriteAllText(hold,"{}");
  using(new FileStream(Path.Combine(root,"instance.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
   foreach(var command in new[]{new[]{"--import-legacy",legacy,"--preserve-unclassified"},["--release-diagnostic-hold",acked],["--export-replay-keys",export]})Assert.NotEqual(0,Support.Runner([..command,"--state-dir",root]).code);
  var refused=Support.Runner("--import-legacy",legacy,"--state-dir",root);Assert.NotEqual(0,refused.code);Assert.Contains("--preserve-unclassified",refused.error);
  var imported=Support.Runner("--import-legacy",legacy,"--preserve-unclassified","--state-dir",root);Assert.Equal(0,imported.code);var report=JsonNode.Parse(imported.output)!;Assert.Equal(1,report["added"]!.GetValue<int>());Assert.Single(report["unclassified_preserved"]!.AsArray());
  Assert.Equal(0,Support.Runner("--release-diagnostic-hold",acked,"--state-dir",root).code);Assert.False(File.Exists(hold));
  Assert.NotEqual(0,Support.Runner("--release-diagnostic-hold",Support.NewId(),"--state-dir",root).code);
  Assert.Equal(0,Support.Runner("--export-replay-keys",export,"--state-dir",root).code);
  foreach(string id in new[]{acked,replay})Assert.Equal(id,Support.Read(Path.Combine(export,id,"accepted.json"))["id"]!.GetValue<string>());
 }
}
