using System.Diagnostics;using System.Security.Cryptography;using System.Text;using System.Text.Json.Nodes;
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
 [Fact]public void ServiceStartsUnderMonoServiceRunsScriptsAndStopsOnSigterm(){
  using var controller=new ControllerProcess();string dir=Support.Temp(),lockFile=Path.Combine(dir,"service.lock"),state=ServiceEntry.StateDirectory;
  Directory.CreateDirectory(Path.Combine(dir,"PrideNia","WorkRunner"));File.Copy(controller.Config,Path.Combine(dir,"PrideNia","WorkRunner","runner.json"));
  string exe=Path.Combine(dir,"LorreNor.exe");File.Copy(Support.Bin("WorkRunner.exe"),exe);
  var start=new ProcessStartInfo("mono-service"){UseShellExecute=false,EnvironmentVariables={["LD_LIBRARY_PATH"]=AppContext.BaseDirectory}};foreach(var a in new[]{"-d:"+dir,"-l:"+lockFile,exe,"--service"})start.ArgumentList.Add(a);Process.Start(start)!.WaitForExit();
  Support.WaitFor(()=>File.Exists(lockFile)&&File.ReadAllText(lockFile).Trim().Length>0);int pid=int.Parse(File.ReadAllText(lockFile).Trim());string command=$"/proc/{pid}/cmdline";
  try{
   Support.WaitFor(()=>File.Exists(Path.Combine(state,"enrollment.request")));string device=Support.Read(Path.Combine(state,"enrollment.request"))["device"]!.GetValue<string>();
   Support.WaitFor(()=>File.Exists(Path.Combine(controller.Dir,"devices",device+".json")));Assert.Equal(0,controller.Run("approve",device));
   Support.WaitFor(()=>File.Exists(Path.Combine(state,"update-health.json"))&&Support.Read(Path.Combine(state,"update-health.json"))["pid"]!.GetValue<int>()==pid);
   Assert.True(Support.Read(Path.Combine(state,"update-health.json"))["poll_confirmed"]!.GetValue<bool>());Assert.Equal(pid,Support.Read(Path.Combine(state,"heartbeat.json"))["pid"]!.GetValue<int>());
   string script=Path.Combine(controller.Dir,"hello.ps1");File.WriteAllText(script,"Write-Output hello");Assert.Equal(0,controller.Run("run",device,script));
   Support.WaitFor(()=>Directory.Exists(Path.Combine(controller.Dir,"results"))&&Directory.GetFiles(Path.Combine(controller.Dir,"results")).Length>0);
   Assert.Equal("hello",Support.Read(Directory.GetFiles(Path.Combine(controller.Dir,"results")).Single())["stdout"]!.GetValue<string>().Trim());
  }finally{Process.Start("kill",pid.ToString())!.WaitForExit();}
  Support.WaitFor(()=>!File.Exists(command)||File.ReadAllText(command).Length==0,30);
 }
}
