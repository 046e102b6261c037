using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
namespace WorkRunner;
static class ServiceEntry {
 const string Name="PrideNiaWorkRunner";
 public static string InstallDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"PrideNia","WorkRunner");
 public static string StateDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"PrideNia","WorkRunner");
 public static string ConfigPath=>Path.Combine(InstallDirectory,"runner.json");
 static string Binary=>Path.Combine(InstallDirectory,"LorreNor.exe");
 public static void StopForUpdate(){using var service=new ServiceController(Name);if(service.Status!=ServiceControllerStatus.Stopped&&service.Status!=ServiceControllerStatus.StopPending)service.Stop();service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromMinutes(2));}
 public static void StartAfterUpdate(){using var service=new ServiceController(Name);if(service.Status!=ServiceControllerStatus.Running&&service.Status!=ServiceControllerStatus.StartPending)service.Start();service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromMinutes(2));}
 public static void MakeOwnedBinaryWritable(){var binary=new FileInfo(Binary);DurableFiles.NoLinks(binary.FullName);if(binary.Exists&&binary.IsReadOnly)binary.IsReadOnly=false;}
 static string? Value(string[] args,string name){int i=Array.IndexOf(args,name);return i>=0&&i+1<args.Length?args[i+1]:null;}
 static string Required(string[] args,string name)=>Value(args,name)??throw new ArgumentException("Missing value for "+name);
 public static int Run(string[] args){
  try{
   string state=Value(args,"--state-dir")??StateDirectory;
   if(args.Contains("--service")){ServiceBase.Run(new RunnerService());return 0;}
   if(args.Contains("--apply-staged-update"))return ServiceUpdate.Apply(Required(args,"--apply-staged-update"));
   if(args.Contains("--import-legacy")){Console.WriteLine(LegacyRecovery.Import(state,Required(args,"--import-legacy"),args.Contains("--preserve-unclassified")).ToJsonString());return 0;}
   if(args.Contains("--release-diagnostic-hold")){string id=Required(args,"--release-diagnostic-hold");Maintain(state,store=>store.ReleaseDiagnosticHold(id));return 0;}
   if(args.Contains("--export-replay-keys")){string destination=Required(args,"--export-replay-keys");Maintain(state,store=>store.ExportReplayKeys(destination));return 0;}
   if(args.Contains("--credential-transport-test"))return CredentialTransportTest.Run();
   if(args.Contains("--quiet")){Install();return 0;}
   if(args.Length>0&&!args.Contains("--config"))throw new ArgumentException("Unknown command: "+string.Join(" ",args));
   Application.EnableVisualStyles();using var form=new RunnerForm(Value(args,"--config")??Path.Combine(AppContext.BaseDirectory,"runner.json"),Value(args,"--state-dir"));Application.Run(form);return form.Failed?1:0;
  }catch(Exception e){Console.Error.WriteLine(e.GetType().Name+": "+e.Message);return 1;}
 }
 static void Maintain(string root,Action<JobStore> action){using(new FileStream(Path.Combine(root,"instance.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))using(var store=new JobStore(root,File.ReadAllText(Path.Combine(root,"jobs-v2.marker"))))action(store);}
 static void Install(){
  string self=Path.GetFullPath(Environment.ProcessPath!),config=Path.Combine(Path.GetDirectoryName(self)!,"runner.json");bool exists=ServiceController.GetServices().Any(s=>s.ServiceName==Name);
  Directory.CreateDirectory(InstallDirectory);
  if(!self.Equals(Binary,StringComparison.OrdinalIgnoreCase)){if(exists)StopForUpdate();MakeOwnedBinaryWritable();File.Copy(self,Binary,true);}
  if(!config.Equals(ConfigPath,StringComparison.OrdinalIgnoreCase)&&File.Exists(config))File.Copy(config,ConfigPath,true);
  if(!File.Exists(ConfigPath))throw new FileNotFoundException("runner.json is required beside the setup program",ConfigPath);
  string watchdog=Path.Combine(InstallDirectory,"Watchdog.ps1");using(var source=Assembly.GetExecutingAssembly().GetManifestResourceStream("Watchdog.ps1")!)using(var target=File.Create(watchdog))source.CopyTo(target);
  ServiceUpdate.Run("sc.exe",exists?"config":"create",Name,"binPath=","\""+Binary+"\" --service","start=","auto");
  ServiceUpdate.Run("schtasks.exe","/Create","/F","/TN",Name+"-Watchdog","/SC","MINUTE","/MO","5","/RU","SYSTEM","/TR","powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+watchdog+"\"");
  StartAfterUpdate();
 }
 sealed class RunnerService:ServiceBase{
  readonly CancellationTokenSource stop=new();Task? agent;
  public RunnerService(){ServiceName=Name;CanStop=true;CanShutdown=true;}
  protected override void OnStart(string[] args){agent=Task.Run(async()=>{try{using var runner=new Agent(ConfigPath,StateDirectory,_=>{},stop.Token,new CredentialStore(),service:true);await runner.Run();}catch(Exception e){if(!stop.IsCancellationRequested){EventLog.WriteEntry(e.ToString(),EventLogEntryType.Error);ExitCode=1;Stop();}}});}
  protected override void OnStop(){stop.Cancel();agent?.Wait(TimeSpan.FromSeconds(30));}
  protected override void OnShutdown()=>OnStop();
 }
}
