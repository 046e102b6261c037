using System.Diagnostics;using System.Net;using System.Net.Sockets;using System.Runtime.CompilerServices;using System.Security.Cryptography;using System.Text.Json.Nodes;
namespace WorkRunner.Tests;
static class Support{
 static Support()=>RuntimeHelpers.RunModuleConstructor(typeof(Crypto).Module.ModuleHandle);
 public static RSA Key()=>RSA.Create(2048);
 public static string Temp(){string dir=Path.Combine(Path.GetTempPath(),"workrunner-test-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);return dir;}
 public static string Bin(string name)=>Path.Combine(AppContext.BaseDirectory,name);
 public static string NewId()=>Guid.NewGuid().ToString("N");
 public static (int code,string output,string error) Mono(string exe,params string[] args){var start=new ProcessStartInfo("mono"){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};start.ArgumentList.Add(exe);foreach(var a in args)start.ArgumentList.Add(a);using var process=Process.Start(start)!;var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();process.WaitForExit();return (process.ExitCode,output.Result,error.Result);}
 public static (int code,string output,string error) Runner(params string[] args)=>Mono(Bin("WorkRunner.exe"),args);
 public static void WaitFor(Func<bool> condition,int seconds=60){var end=DateTime.UtcNow.AddSeconds(seconds);while(!condition()){if(DateTime.UtcNow>end)throw new TimeoutException("Condition not reached in "+seconds+" s");Thread.Sleep(200);}}
 public static JsonObject Read(string file)=>JsonNode.Parse(File.ReadAllText(file))!.AsObject();
}
// The stand-in controller as the operator runs it: `Controller DIR URL` in its own process.
sealed class ControllerProcess:IDisposable{
 public readonly string Dir=Support.Temp();public readonly int Port;Process? process;
 public ControllerProcess(){var probe=new TcpListener(IPAddress.Loopback,0);probe.Start();Port=((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();Start();}
 public string Config=>Path.Combine(Dir,"runner.json");
 public void Start(){var start=new ProcessStartInfo("mono"){UseShellExecute=false,RedirectStandardOutput=true};foreach(var a in new[]{Support.Bin("Controller.exe"),Dir,"https://localhost:"+Port+"/"})start.ArgumentList.Add(a);process=Process.Start(start)!;process.OutputDataReceived+=(_,_)=>{};process.BeginOutputReadLine();Support.WaitFor(()=>{try{using var client=new TcpClient("127.0.0.1",Port);return true;}catch(SocketException){return false;}});}
 public void Stop(){process!.Kill();process.WaitForExit();}
 public int Run(params string[] args)=>Support.Mono(Support.Bin("Controller.exe"),[Dir,..args]).code;
 public void Queue(string device,JsonObject command){string folder=Path.Combine(Dir,"queue",device);Directory.CreateDirectory(folder);File.WriteAllText(Path.Combine(folder,DateTime.UtcNow.Ticks+".json"),command.ToJsonString());}
 public string Result(string id)=>Path.Combine(Dir,"results",id+".json");
 public void Dispose(){if(process?.HasExited==false)Stop();}
}
// The Agent as RunnerForm starts it, with the status it shows.
sealed class AgentRun:IDisposable{
 public readonly string State;public readonly CancellationTokenSource Stop=new();public readonly Task Task;public volatile string Status="";
 public AgentRun(string config,CredentialStore credentials,string? state=null){State=state??Support.Temp();Task=Task.Run(async()=>{using var agent=new Agent(config,State,text=>Status=text,Stop.Token,credentials);await agent.Run();});}
 public string File(params string[] parts)=>Path.Combine([State,..parts]);
 public string Device=>Support.Read(File("enrollment.request"))["device"]!.GetValue<string>();
 public void Dispose(){Stop.Cancel();try{Task.Wait(TimeSpan.FromSeconds(30));}catch(AggregateException){}}
}
