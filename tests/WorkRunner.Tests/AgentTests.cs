using System.Security.Cryptography;using System.Text.Json.Nodes;
namespace WorkRunner.Tests;
// The Agent against the stand-in controller, running scripts through ChildJob, stubs/win32 and pwsh.
public class AgentTests{
 static AgentRun Approved(ControllerProcess controller,CredentialStore? credentials=null){
  var agent=new AgentRun(controller.Config,credentials??new CredentialStore());
  Support.WaitFor(()=>agent.Status.Contains("ожидает одобрения"));Assert.Equal(0,controller.Run("approve",agent.Device));
  Support.WaitFor(()=>agent.Status.Contains("подключено"));return agent;
 }
 static JsonObject Command(string script,string? id=null,int timeout=60,params string[] credentials)=>new(){["id"]=id??Support.NewId(),["script"]=script,["credentials"]=new JsonArray([..credentials.Select(n=>JsonValue.Create(n))]),["timeout_seconds"]=timeout};
 [Fact]public async Task EnrolsRunsScriptsWithSessionCredentialsAndDeliversResults(){
  using var controller=new ControllerProcess();var credentials=new CredentialStore();credentials.Set("AD_USER","corp\\ivanov");
  using var agent=new AgentRun(controller.Config,credentials);
  Support.WaitFor(()=>agent.Status.Contains("ожидает одобрения"));
  foreach(string file in new[]{"identity.dpapi","enrollment.request","jobs-v2.sqlite","jobs-v2.marker"})Assert.True(File.Exists(agent.File(file)),file);
  Assert.Contains(agent.Device,agent.Status);Assert.False(File.Exists(agent.File("approved.marker")));
  Assert.Equal(0,controller.Run("approve",agent.Device));
  Support.WaitFor(()=>File.Exists(agent.File("approved.marker"))&&File.Exists(agent.File("update-health.json")));
  Assert.True(Support.Read(agent.File("update-health.json"))["poll_confirmed"]!.GetValue<bool>());
  string beat=File.ReadAllText(agent.File("heartbeat.json"));Support.WaitFor(()=>File.ReadAllText(agent.File("heartbeat.json"))!=beat,10);
  string script=Path.Combine(controller.Dir,"whoami.ps1");File.WriteAllText(script,"Write-Output \"user=$env:WORKRUNNER_CRED_AD_USER\"; exit 3");
  Assert.Equal(0,controller.Run("run",agent.Device,script,"AD_USER"));
  Support.WaitFor(()=>Directory.Exists(Path.Combine(controller.Dir,"results")));string id=Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(controller.Dir,"results")).Single());
  var result=Support.Read(controller.Result(id));Assert.Equal("user=corp\\ivanov",result["stdout"]!.GetValue<string>().Trim());Assert.Equal(3,result["exit_code"]!.GetValue<int>());
  Support.WaitFor(()=>JobStore.WasAcknowledged(agent.State,id),10);Assert.True(File.Exists(agent.File("jobs",id,"delivered-result.json")));Assert.False(File.Exists(agent.File("jobs",id,"pending-result.json")));
  var missing=Command("Write-Output never",credentials:"AD_PASSWORD");controller.Queue(agent.Device,missing);string missingId=missing["id"]!.GetValue<string>();
  Support.WaitFor(()=>File.Exists(controller.Result(missingId)));var refused=Support.Read(controller.Result(missingId));
  Assert.Contains("AD_PASSWORD",refused["error"]!.GetValue<string>());Assert.Null(refused["exit_code"]);Assert.False(File.Exists(agent.File("jobs",missingId,"stdout.txt")));
  string delivered=File.ReadAllText(controller.Result(id));controller.Queue(agent.Device,Command("Write-Output replayed",id));
  Support.WaitFor(()=>agent.Status.Contains("команда отклонена"));Assert.Equal(delivered,File.ReadAllText(controller.Result(id)));
  var slow=Command("Start-Sleep -Seconds 30",timeout:2);controller.Queue(agent.Device,slow);string slowId=slow["id"]!.GetValue<string>();
  Support.WaitFor(()=>File.Exists(controller.Result(slowId)),30);Assert.True(Support.Read(controller.Result(slowId))["timed_out"]!.GetValue<bool>());
  var running=Command("Start-Sleep -Seconds 60");controller.Queue(agent.Device,running);string runningId=running["id"]!.GetValue<string>();
  Support.WaitFor(()=>agent.Status.Contains("выполняется "+runningId));agent.Stop.Cancel();
  Assert.Same(agent.Task,await Task.WhenAny(agent.Task,Task.Delay(15000)));await agent.Task;Assert.True(File.Exists(agent.File("jobs",runningId,"pending-result.json")));
 }
 [Fact]public void UnacknowledgedResultStaysPendingAndIsDeliveredLater(){
  using var controller=new ControllerProcess();using var agent=Approved(controller);
  var command=Command("Start-Sleep -Seconds 3; Write-Output late");string id=command["id"]!.GetValue<string>();controller.Queue(agent.Device,command);
  Support.WaitFor(()=>agent.Status.Contains("выполняется "+id));controller.Stop();
  Support.WaitFor(()=>File.Exists(agent.File("jobs",id,"pending-result.json")),30);Thread.Sleep(3000);
  Assert.False(JobStore.WasAcknowledged(agent.State,id));Assert.False(File.Exists(controller.Result(id)));
  controller.Start();Support.WaitFor(()=>JobStore.WasAcknowledged(agent.State,id),30);
  Assert.Equal("late",Support.Read(controller.Result(id))["stdout"]!.GetValue<string>().Trim());
 }
 [Fact]public void StagesASignedNewerRelease(){
  using var controller=new ControllerProcess();string package=Path.Combine(controller.Dir,"WorkRunner-2.0.0.exe");File.Copy(Support.Bin("WorkRunner.exe"),package);
  Assert.Equal(0,controller.Run("release",package,"2.0.0","7"));
  string state=Support.Temp();File.WriteAllText(Path.Combine(state,"update-policy.json"),"{\"enabled\":true,\"channel\":\"stable\"}");
  using var agent=new AgentRun(controller.Config,new CredentialStore(),state);
  Support.WaitFor(()=>agent.Status.Contains("staged:2.0.0"));
  var manifest=JsonNode.Parse(Crypto.UnB64(Support.Read(Path.Combine(controller.Dir,"downloads","update","stable-portable.json"))["payload"]!.GetValue<string>()))!;
  Assert.Equal(manifest["sha256"]!.GetValue<string>(),Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(agent.File("updates","7","package.exe")))).ToLowerInvariant());
 }
}
