using System.Diagnostics;using System.Net;using System.Security.Cryptography;using System.Text;using System.Text.Json.Nodes;
namespace WorkRunner;
sealed class Agent:IDisposable{
 readonly string config;readonly string? state;readonly Action<string> update;readonly CancellationToken token;readonly CredentialStore credentials;readonly bool service;readonly SemaphoreSlim wake=new(0);readonly int pid=Process.GetCurrentProcess().Id;
 string root="",device="",session="",connection="подключение…",job="нет";FileStream? instance;RSA? key,controller;JobStore? store;NetworkTransport? transport;
 public Agent(string config,string? state,Action<string> update,CancellationToken token,CredentialStore credentials,bool service=false){this.config=config;this.state=state;this.update=update;this.token=token;this.credentials=credentials;this.service=service;}
 public async Task Run(){
  root=NetworkPolicy.PortableRoot(config,state);Directory.CreateDirectory(Path.Combine(root,"jobs"));instance=new FileStream(Path.Combine(root,"instance.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  var settings=JsonNode.Parse(File.ReadAllText(config))!;var endpoint=new Uri(settings["endpoint"]!.GetValue<string>());string controllerPublic=settings["controller_public"]!.GetValue<string>();
  controller=Crypto.Public(controllerPublic);key=Identity();byte[] spki=key.ExportSubjectPublicKeyInfo();device=Convert.ToHexString(SHA256.HashData(spki));
  string enrollment=Path.Combine(root,"enrollment.request");if(!File.Exists(enrollment))DurableFiles.Write(enrollment,Json(new JsonObject{["device"]=device,["public"]=Crypto.B64(spki),["computer"]=Environment.MachineName,["version"]=Branding.Version}));
  store=new JobStore(root,device,()=>update("Перенос журнала заданий…"));var history=new HistoryWorker(store,token,wake).Run();transport=new NetworkTransport(endpoint,root);session=Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
  var updates=new UpdateChannel(root,service?"service":"portable",Branding.Version,device,endpoint,controllerPublic);Task? running=null,staging=null;var nextStage=DateTime.MinValue;
  while(!token.IsCancellationRequested){
   try{
    DurableFiles.Write(Path.Combine(root,"heartbeat.json"),Json(new JsonObject{["pid"]=pid,["version"]=Branding.Version,["utc"]=DateTime.UtcNow.ToString("O")}));
    if(store.Pending(DateTimeOffset.UtcNow.ToUnixTimeSeconds()) is {} work)await Deliver(work);
    if(running?.IsCompleted==true){await running;running=null;}
    if(running==null){if(staging?.IsCompleted!=false&&DateTime.UtcNow>=nextStage){nextStage=DateTime.UtcNow.AddMinutes(10);staging=Stage(updates);}if(await Poll(spki) is {} command)running=Task.Run(()=>Execute(command));}
    update($"Устройство: {device}\r\nСвязь: {connection}\r\nЗадание: {job}\r\nОчистка истории: {(history.IsFaulted?"остановлена: "+history.Exception!.GetBaseException().Message:store.CleanupStatus()??"нет")}\r\nОбновления: {updates.State??"выключены"}");
    await Task.Delay(2000,token);
   }catch(OperationCanceledException) when(token.IsCancellationRequested){}
  }
  if(running!=null)await running;if(staging!=null)await staging;await Task.WhenAny(history);
 }
 RSA Identity(){string file=Path.Combine(root,"identity.dpapi");DurableFiles.NoLinks(file);var rsa=RSA.Create(2048);if(File.Exists(file))rsa.FromXmlString(Encoding.UTF8.GetString(Native.Protect(File.ReadAllBytes(file),true)));else DurableFiles.Write(file,Native.Protect(Encoding.UTF8.GetBytes(rsa.ToXmlString(true))));return rsa;}
 static byte[] Json(JsonObject value)=>Encoding.UTF8.GetBytes(value.ToJsonString());
 async Task<(HttpStatusCode code,JsonObject? body)> Post(string path,JsonObject body){
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(60));
  using var request=new HttpRequestMessage(HttpMethod.Post,path){Content=new StringContent(body.ToJsonString(),Encoding.UTF8,"application/json")};
  using var response=await transport!.SendAsync(request,HttpCompletionOption.ResponseContentRead,deadline.Token);
  return (response.StatusCode,response.StatusCode==HttpStatusCode.OK?JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject():null);
 }
 async Task<JsonObject?> Poll(byte[] spki){
  try{
   var (code,answer)=await Post("/v1/poll",new JsonObject{["device"]=device,["public"]=Crypto.B64(spki),["request"]=Crypto.Pack(new JsonObject{["device"]=device,["session"]=session,["version"]=Branding.Version,["utc"]=DateTime.UtcNow.ToString("O")},controller!,key!)});
   if(code==HttpStatusCode.Forbidden){connection="ожидает одобрения оператором";return null;}
   if(code!=HttpStatusCode.OK&&code!=HttpStatusCode.NoContent)throw new HttpRequestException("HTTP "+(int)code);
   string approved=Path.Combine(root,"approved.marker");if(!File.Exists(approved))DurableFiles.Write(approved,Encoding.UTF8.GetBytes(device));
   DurableFiles.Write(Path.Combine(root,"update-health.json"),Json(new JsonObject{["pid"]=pid,["version"]=Branding.Version,["poll_confirmed"]=true,["utc"]=DateTime.UtcNow.ToString("O")}));
   connection="подключено";return answer?["command"]?.AsObject();
  }catch(Exception e) when(!token.IsCancellationRequested){connection="ошибка: "+e.GetBaseException().Message;return null;}
 }
 async Task Execute(JsonObject envelope){
  JsonObject command;string id;
  try{command=Crypto.Unpack(envelope,key!,controller!);id=command["id"]!.GetValue<string>();if(command["session"]?.GetValue<string>()!=session)throw new CryptographicException("Command for another session");store!.Accept(id,session);}
  catch(Exception e){job="команда отклонена: "+e.GetBaseException().Message;return;}
  job="выполняется "+id;string dir=store.DirectoryFor(id),workspace=Path.Combine(dir,"workspace"),script=Path.Combine(dir,"command.ps1"),stdout=Path.Combine(dir,"stdout.txt"),stderr=Path.Combine(dir,"stderr.txt");
  var result=new JsonObject{["id"]=id,["session"]=session,["exit_code"]=null,["stdout"]="",["stderr"]=""};
  try{
   File.WriteAllText(script,command["script"]!.GetValue<string>(),new UTF8Encoding(true));Directory.CreateDirectory(workspace);
   var selected=credentials.Select(command["credentials"]?.AsArray().Select(n=>n!.GetValue<string>())??[]);
   using var child=new ChildJob(script,workspace,stdout,stderr,selected);
   var deadline=DateTime.UtcNow.AddSeconds(command["timeout_seconds"]?.GetValue<int>()??3600);int? code;bool killed=false;
   while((code=child.ExitCode)==null){if(!killed&&(token.IsCancellationRequested||DateTime.UtcNow>deadline)){killed=true;child.Kill();if(token.IsCancellationRequested)result["error"]="Runner stopped";else result["timed_out"]=true;}await Task.Delay(200);}
   result["exit_code"]=code;result["stdout"]=File.ReadAllText(stdout);result["stderr"]=File.ReadAllText(stderr);
  }catch(Exception e){result["error"]=e.GetBaseException().Message;}
  store.Spool(id,Json(Crypto.Pack(result,controller!,key!)),result["exit_code"]?.GetValue<int>()==0);job="нет";
 }
 async Task Deliver(StoredWork work){
  string dir=store!.DirectoryFor(work.Id),pending=Path.Combine(dir,"pending-result.json");
  try{
   DurableFiles.NoLinks(pending);var (code,answer)=await Post("/v1/result",new JsonObject{["device"]=device,["result"]=JsonNode.Parse(File.ReadAllBytes(pending))});
   if(code!=HttpStatusCode.OK)throw new HttpRequestException("HTTP "+(int)code);
   if(Crypto.Unpack(answer!["ack"]!.AsObject(),key!,controller!)["id"]?.GetValue<string>()!=work.Id)throw new CryptographicException("Acknowledgement for another job");
   DurableFiles.Move(pending,Path.Combine(dir,"delivered-result.json"));store.Acknowledge(work.Id);wake.Release();
  }catch(Exception e) when(!token.IsCancellationRequested){store.Retry(work.Id,e.GetBaseException().Message);}
 }
 async Task Stage(UpdateChannel updates){
  try{var stage=await updates.Stage(token);if(service&&stage!=null&&updates.AuthorizedUntil>DateTimeOffset.UtcNow.ToUnixTimeSeconds())ServiceUpdate.Schedule(stage);}
  catch(Exception e) when(!token.IsCancellationRequested){updates.Failed(e);}
 }
 public void Dispose(){transport?.Dispose();store?.Dispose();key?.Dispose();controller?.Dispose();instance?.Dispose();wake.Dispose();}
}
