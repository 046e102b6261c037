// Stand-in for the controller server that WorkRunner enrols with: the enrolment, script, result and update
// protocol over HTTPS on 127.0.0.1, for runners on this machine. The operator works through files in DIR.
using Polyfills;using System.Net;using System.Net.Security;using System.Net.Sockets;using System.Runtime.CompilerServices;using System.Security.Authentication;using System.Security.Cryptography;using System.Security.Cryptography.X509Certificates;using System.Text;using System.Text.Json.Nodes;
namespace WorkRunner.Controller;
static class Server{
 static string dir="";static RSA key=null!;static readonly object gate=new();
 static int Main(string[] args){
  RuntimeHelpers.RunModuleConstructor(typeof(Crypto).Module.ModuleHandle);
  if(args.Length<2){Console.Error.WriteLine("Controller DIR URL | DIR approve DEVICE | DIR run DEVICE SCRIPT.ps1 [NAME...] | DIR release PACKAGE.exe VERSION SERIAL");return 2;}
  try{
   dir=Path.GetFullPath(args[0]);Directory.CreateDirectory(dir);key=Key();
   switch(args[1]){
    case "approve":Approve(args[2]);break;
    case "run":Console.WriteLine(Queue(args[2],File.ReadAllText(args[3]),args.Skip(4)));break;
    case "release":Release(args[2],args[3],long.Parse(args[4]));break;
    default:Serve(new Uri(args[1]));break;
   }
   return 0;
  }catch(Exception e){Console.Error.WriteLine(e.Message);return 1;}
 }
 static RSA Key(){string file=Path.Combine(dir,"controller.key");var rsa=RSA.Create(2048);if(File.Exists(file))rsa.FromXmlString(File.ReadAllText(file));else File.WriteAllText(file,rsa.ToXmlString(true));return rsa;}
 static string Id()=>Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
 static string DeviceFile(string device)=>Path.Combine(dir,"devices",device+".json");
 static void Approve(string device){string file=DeviceFile(device);if(!File.Exists(file))throw new FileNotFoundException("Устройство ещё не обращалось: "+device);var record=JsonNode.Parse(File.ReadAllText(file))!;record["approved"]=true;File.WriteAllText(file,record.ToJsonString());Console.WriteLine("Одобрено: "+device);}
 static string Queue(string device,string script,IEnumerable<string> credentials){string folder=Path.Combine(dir,"queue",device),file=Path.Combine(folder,DateTime.UtcNow.Ticks+".json");Directory.CreateDirectory(folder);File.WriteAllText(file,new JsonObject{["script"]=script,["credentials"]=new JsonArray([..credentials.Select(n=>JsonValue.Create(n))]),["timeout_seconds"]=3600}.ToJsonString());return file;}
 static void Release(string package,string version,long serial){
  string name=Path.GetFileName(package),downloads=Path.Combine(dir,"downloads");Directory.CreateDirectory(Path.Combine(downloads,"update"));File.Copy(package,Path.Combine(downloads,name),true);byte[] bytes=File.ReadAllBytes(package);long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
  foreach(string mode in new[]{"portable","service"}){
   byte[] payload=Encoding.UTF8.GetBytes(new JsonObject{["state_schema"]=2,["type"]="release",["mode"]=mode,["channel"]="stable",["version"]=version,["minimum"]="0.0.0",["serial"]=serial,["size"]=bytes.Length,["sha256"]=Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),["url"]="/downloads/"+name,["starts"]=now-300,["until"]=now+6*86400}.ToJsonString());
   File.WriteAllText(Path.Combine(downloads,"update","stable-"+mode+".json"),new JsonObject{["payload"]=Crypto.B64(payload),["signature"]=Crypto.Sign(key,[..Encoding.UTF8.GetBytes("WorkRunner-update-v1\n"),..payload])}.ToJsonString());
  }
  Console.WriteLine("Выпуск "+version+" ("+serial+") подписан");
 }
 static void Serve(Uri url){
  File.WriteAllText(Path.Combine(dir,"runner.json"),new JsonObject{["endpoint"]=url.ToString(),["controller_public"]=Crypto.B64(key.ExportSubjectPublicKeyInfo())}.ToJsonString());
  var certificate=new X509Certificate2(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"workrunner-controller","tls.pfx"),"");
  var listener=new TcpListener(IPAddress.Loopback,url.Port);listener.Start();Console.WriteLine("Контроллер слушает "+url+" ("+dir+")");
  while(true){var client=listener.AcceptTcpClient();Task.Run(()=>Handle(client,certificate));}
 }
 static void Handle(TcpClient client,X509Certificate2 certificate){
  try{
   using(client)using(var tls=new SslStream(client.GetStream())){
    tls.AuthenticateAsServer(certificate,false,SslProtocols.Tls12,false);var (method,path,body)=Read(tls);var (code,answer)=Answer(method,path,body);
    var head=Encoding.ASCII.GetBytes($"HTTP/1.1 {(int)code} {code}\r\nContent-Type: application/json\r\nContent-Length: {answer.Length}\r\nConnection: close\r\n\r\n");tls.Write(head,0,head.Length);tls.Write(answer,0,answer.Length);tls.Flush();
   }
  }catch(Exception e) when(e is IOException or AuthenticationException){}
 }
 static (string method,string path,byte[] body) Read(Stream stream){
  var head=new List<byte>();while(head.Count<4||head[head.Count-4]!='\r'||head[head.Count-3]!='\n'||head[head.Count-2]!='\r'||head[head.Count-1]!='\n'){int b=stream.ReadByte();if(b<0||head.Count>65536)throw new IOException("Incomplete request");head.Add((byte)b);}
  var lines=Encoding.ASCII.GetString([..head]).Split(["\r\n"],StringSplitOptions.None);var first=lines[0].Split(' ');
  int length=lines.Where(l=>l.StartsWith("Content-Length:",StringComparison.OrdinalIgnoreCase)).Select(l=>int.Parse(l.Substring(15).Trim())).FirstOrDefault();
  var body=new byte[length];for(int read=0,n;read<length;read+=n)if((n=stream.Read(body,read,length-read))<=0)throw new IOException("Incomplete request");
  return (first[0],first[1],body);
 }
 static (HttpStatusCode,byte[]) Answer(string method,string path,byte[] body){
  try{
   if(method=="GET"&&path.StartsWith("/downloads/",StringComparison.Ordinal)){string downloads=Path.Combine(dir,"downloads"),file=Path.GetFullPath(Path.Combine(downloads,Uri.UnescapeDataString(path.Substring(11))));return file.StartsWith(downloads+Path.DirectorySeparatorChar,StringComparison.Ordinal)&&File.Exists(file)?(HttpStatusCode.OK,File.ReadAllBytes(file)):(HttpStatusCode.NotFound,[]);}
   if(method!="POST"||path is not("/v1/poll" or "/v1/result"))return (HttpStatusCode.NotFound,[]);
   var request=JsonNode.Parse(body)!.AsObject();string device=request["device"]!.GetValue<string>();
   lock(gate){
    string file=DeviceFile(device);
    if(path=="/v1/poll"){
     string key64=request["public"]!.GetValue<string>();if(Convert.ToHexString(SHA256.HashData(Crypto.UnB64(key64)))!=device)return (HttpStatusCode.Forbidden,[]);
     if(!File.Exists(file)){Directory.CreateDirectory(Path.GetDirectoryName(file)!);File.WriteAllText(file,new JsonObject{["device"]=device,["public"]=key64,["approved"]=false,["first_seen"]=DateTime.UtcNow.ToString("O")}.ToJsonString());Console.WriteLine("Новое устройство ждёт одобрения: "+device);}
    }
    var record=File.Exists(file)?JsonNode.Parse(File.ReadAllText(file))!:null;if(record?["approved"]?.GetValue<bool>()!=true)return (HttpStatusCode.Forbidden,[]);
    using var runner=Crypto.Public(record!["public"]!.GetValue<string>());
    if(path=="/v1/result"){
     var result=Crypto.Unpack(request["result"]!.AsObject(),key,runner);string id=result["id"]!.GetValue<string>();if(!JobStore.ValidId(id))return (HttpStatusCode.BadRequest,[]);
     Directory.CreateDirectory(Path.Combine(dir,"results"));File.WriteAllText(Path.Combine(dir,"results",id+".json"),result.ToJsonString());Console.WriteLine("Результат "+id+": код "+result["exit_code"]);
     return (HttpStatusCode.OK,Encoding.UTF8.GetBytes(new JsonObject{["ack"]=Crypto.Pack(new JsonObject{["id"]=id},runner,key)}.ToJsonString()));
    }
    var poll=Crypto.Unpack(request["request"]!.AsObject(),key,runner);if(poll["device"]?.GetValue<string>()!=device)return (HttpStatusCode.Forbidden,[]);
    string queue=Path.Combine(dir,"queue",device);var next=Directory.Exists(queue)?Directory.GetFiles(queue,"*.json").OrderBy(f=>f,StringComparer.Ordinal).FirstOrDefault():null;if(next==null)return (HttpStatusCode.NoContent,[]);
    var command=JsonNode.Parse(File.ReadAllText(next))!.AsObject();command["id"]??=Id();command["session"]=poll["session"]!.GetValue<string>();
    Directory.CreateDirectory(Path.Combine(dir,"sent"));File.WriteAllText(Path.Combine(dir,"sent",command["id"]!.GetValue<string>()+".json"),command.ToJsonString());File.Delete(next);Console.WriteLine("Отправлено "+command["id"]+" на "+device);
    return (HttpStatusCode.OK,Encoding.UTF8.GetBytes(new JsonObject{["command"]=Crypto.Pack(command,runner,key)}.ToJsonString()));
   }
  }catch(CryptographicException){return (HttpStatusCode.Forbidden,[]);}
  catch(Exception e) when(e is FormatException or InvalidOperationException or System.Text.Json.JsonException or NullReferenceException or KeyNotFoundException){return (HttpStatusCode.BadRequest,[]);}
 }
}
