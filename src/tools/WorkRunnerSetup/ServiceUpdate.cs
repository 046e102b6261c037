using System.Diagnostics;using System.Security.Cryptography;using System.Text;using System.Text.Json;using Microsoft.Data.Sqlite;
namespace WorkRunner;
internal static class ServiceUpdate{
 static string Root=>ServiceEntry.StateDirectory; static string Installed=>Path.Combine(ServiceEntry.InstallDirectory,"LorreNor.exe");
 internal static string Run(string exe,params string[] args){var p=new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};foreach(var a in args)p.ArgumentList.Add(a);using var process=Process.Start(p)!;var stdout=process.StandardOutput.ReadToEndAsync();var stderr=process.StandardError.ReadToEndAsync();if(!process.WaitForExit(120_000)){try{process.Kill(true);process.WaitForExit(10_000);}catch{}throw new IOException("Update subprocess timeout");}Task.WaitAll(stdout,stderr);if(process.ExitCode!=0)throw new IOException("Update subprocess failed: "+process.ExitCode);return stdout.Result;}
 static string Scheduler=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","schtasks.exe");
 static string ValidatePath(string stage){var full=Path.GetFullPath(stage);if(!full.StartsWith(Path.Combine(Root,"updates")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!long.TryParse(Path.GetFileName(full),out var n)||n<=0)throw new IOException("Update stage outside owned root");DurableFiles.NoLinks(full);return full;}
 public static void Schedule(string stage){stage=ValidatePath(stage);var worker=Path.Combine(stage,"updater-worker.exe");if(File.Exists(worker))throw new IOException("Previous update worker requires inspection");File.Copy(Installed,worker,false);var task="PrideNiaWorkRunner-Update-"+Path.GetFileName(stage);Type sType=Type.GetTypeFromProgID("Schedule.Service")!;dynamic s=Activator.CreateInstance(sType)!;s.Connect();dynamic folder=s.GetFolder("\\");dynamic def=s.NewTask(0);dynamic p=def.Principal;p.UserId="SYSTEM";p.LogonType=5;p.RunLevel=1;dynamic settings=def.Settings;settings.Enabled=true;settings.AllowDemandStart=true;settings.DisallowStartIfOnBatteries=false;settings.StopIfGoingOnBatteries=false;settings.ExecutionTimeLimit="PT10M";settings.MultipleInstances=2;dynamic action=def.Actions.Create(0);action.Path=worker;action.Arguments="--apply-staged-update \""+stage+"\" --quiet";dynamic registered=folder.RegisterTaskDefinition(task,def,2,"SYSTEM",null,5,"D:(A;;FA;;;SY)(A;;FA;;;BA)");var xml=Path.Combine(stage,"worker-task.xml");File.WriteAllText(xml,(string)registered.Xml,Encoding.Unicode);registered.Run(null);}
 public static int Apply(string supplied){
  var stage=ValidatePath(supplied);var task="PrideNiaWorkRunner-Update-"+Path.GetFileName(stage);var marker=Path.Combine(Root,"update-in-progress.marker");
  var serviceStopped=false;var installed=false;var marked=false;string? previousVersion=null;string? staged=null;string step="preflight";var preserved=new Dictionary<string,string>();
  try{
   if(!System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem||Native.Identity().session_id!=0)throw new IOException("SYSTEM update worker required");
   var cfg=System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(ServiceEntry.ConfigPath))!;using var controller=Crypto.Public(cfg["controller_public"]!.GetValue<string>());
   var device=File.ReadAllText(Path.Combine(Root,"jobs-v2.marker"));previousVersion=FileVersionInfo.GetVersionInfo(Installed).FileVersion!.Split('+')[0];previousVersion=Version.Parse(previousVersion).ToString(3);
   var releaseJson=System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllBytes(Path.Combine(stage,"release.json")))!.AsObject();var channel=SignedUpdate.Verify(releaseJson,controller,DateTimeOffset.UtcNow.ToUnixTimeSeconds())["channel"]!.GetValue<string>();var release=SignedUpdate.Release(releaseJson,controller,new Uri(cfg["endpoint"]!.GetValue<string>()),"service",previousVersion,channel,0,DateTimeOffset.UtcNow.ToUnixTimeSeconds());
   if(Path.GetFileName(stage)!=release.Serial.ToString())throw new IOException("Stage generation mismatch");
   var permit=System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllBytes(Path.Combine(stage,"permit.json")))!.AsObject();SignedUpdate.Permit(permit,controller,release,device,previousVersion,DateTimeOffset.UtcNow.ToUnixTimeSeconds());
   var package=Path.Combine(stage,"package.exe");if(!SignedUpdate.FileMatches(package,release))throw new CryptographicException("Staged update changed");
   if(Version.Parse(FileVersionInfo.GetVersionInfo(package).FileVersion!).ToString(3)!=release.Version)throw new IOException("Binary version differs from signed release");
   Run(package,"--package-self-test","--quiet");SignedUpdate.Permit(permit,controller,release,device,previousVersion,DateTimeOffset.UtcNow.ToUnixTimeSeconds());
   if(File.Exists(marker))throw new IOException("Another update requires inspection");DurableFiles.Write(marker,Encoding.UTF8.GetBytes(release.Serial.ToString()));marked=true;
   SignedUpdate.Permit(permit,controller,release,device,previousVersion,DateTimeOffset.UtcNow.ToUnixTimeSeconds());
   step="stop";serviceStopped=true;ServiceEntry.StopForUpdate();
   using(new FileStream(Path.Combine(Root,"instance.lock"),FileMode.Open,FileAccess.ReadWrite,FileShare.None)){
    using var store=new JobStore(Root,device,null);
    if(store.HasUnsettled())throw new IOException("Pending/executing state blocks update");
    foreach(var name in new[]{"identity.dpapi","enrollment.request","approved.marker","network.json"}){var path=Path.Combine(Root,name);if(File.Exists(path)){DurableFiles.NoLinks(path);preserved[name]=Hash(path);}}
    preserved["runner.json"]=Hash(ServiceEntry.ConfigPath);
    step="preimage";
    CopyDatabase(Path.Combine(Root,"jobs-v2.sqlite"),Path.Combine(stage,"preimage.sqlite"));
    File.Copy(Installed,Path.Combine(stage,"previous.exe"),false);
    File.Copy(Path.Combine(ServiceEntry.InstallDirectory,"Watchdog.ps1"),Path.Combine(stage,"previous-watchdog.ps1"),false);
    step="replace";
    staged=Installed+"."+release.Serial+".new";File.Copy(package,staged,false);
    ServiceEntry.MakeOwnedBinaryWritable();DurableFiles.Move(staged,Installed);installed=true;
   }
   step="verify";Run(Installed,"--quiet");VerifyRunning(release.Version);
   foreach(var item in preserved)if(Hash(item.Key=="runner.json"?ServiceEntry.ConfigPath:Path.Combine(Root,item.Key))!=item.Value)throw new IOException("Update changed protected identity/configuration");
   DurableFiles.Move(Path.Combine(stage,"permit.json"),Path.Combine(stage,"used-permit.json"));File.Delete(marker);
   DurableFiles.Write(Path.Combine(stage,"result.json"),JsonSerializer.SerializeToUtf8Bytes(new{status="accepted",old=previousVersion,version=release.Version,supply=device,utc=DateTime.UtcNow}));
   return 0;
  }catch(Exception ex){
   var rolledBack=false;
   if(installed){try{ServiceEntry.StopForUpdate();CopyDatabase(Path.Combine(stage,"preimage.sqlite"),Path.Combine(Root,"jobs-v2.sqlite"));ServiceEntry.MakeOwnedBinaryWritable();File.Copy(Path.Combine(stage,"previous.exe"),Installed,true);File.Copy(Path.Combine(stage,"previous-watchdog.ps1"),Path.Combine(ServiceEntry.InstallDirectory,"Watchdog.ps1"),true);Run(Installed,"--quiet");VerifyRunning(previousVersion!);rolledBack=true;File.Delete(marker);}catch{}}
   else if(serviceStopped){try{ServiceEntry.StartAfterUpdate();VerifyRunning(previousVersion!);File.Delete(marker);}catch{}}
   else if(marked)File.Delete(marker);
   DurableFiles.Write(Path.Combine(stage,"result.json"),JsonSerializer.SerializeToUtf8Bytes(new{status="failed",stage=step,type=ex.GetType().Name,native=(ex as System.ComponentModel.Win32Exception)?.NativeErrorCode,message=ex.Message,rolled_back=rolledBack,utc=DateTime.UtcNow}));
   return 1;
  }finally{
   if(!installed&&staged!=null)try{DurableFiles.NoLinks(staged);if(File.Exists(staged))File.Delete(staged);}catch{}
   try{Run(Scheduler,"/Delete","/TN",task,"/F");}catch{}
  }
 }
 static void CopyDatabase(string from,string to){using(var source=new SqliteConnection("Data Source="+from))using(var dest=new SqliteConnection("Data Source="+to)){source.Open();dest.Open();source.BackupDatabase(dest);}}
 static string Hash(string path){using var f=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(f));}
 static void VerifyRunning(string version){
  for(var i=0;i<60;i++){
   try{
    var n=System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Root,"heartbeat.json")))!;
    var pid=n["pid"]!.GetValue<int>();using var p=Process.GetProcessById(pid);
    var health=System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Root,"update-health.json")))!;
    if(health["pid"]?.GetValue<int>()!=pid||health["version"]?.GetValue<string>()!=version||health["poll_confirmed"]?.GetValue<bool>()!=true||DateTime.UtcNow-DateTime.Parse(health["utc"]!.GetValue<string>()).ToUniversalTime()>TimeSpan.FromSeconds(5)){Thread.Sleep(1000);continue;}
    if(p.MainModule?.FileName?.Equals(Installed,StringComparison.OrdinalIgnoreCase)==true&&DateTime.UtcNow-DateTime.Parse(n["utc"]!.GetValue<string>()).ToUniversalTime()<TimeSpan.FromSeconds(5)&&n["version"]?.GetValue<string>()==version&&p.StartTime.ToUniversalTime()>DateTime.UtcNow.AddMinutes(-2))return;
   }catch(Exception ex) when(ex is IOException or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception){}
   Thread.Sleep(1000);
  }
  throw new IOException("New service heartbeat was not accepted");
 }
 public static int SelfTest()=>RuntimeSelfTest.Run();
}
