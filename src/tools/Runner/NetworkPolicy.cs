/*
 * Keeps the connection mode, direct or through the system proxy, in a network.json file and
 * applies it to HTTP traffic. NetworkPolicy reads, writes and validates that file and builds the
 * matching handler. NetworkSelector lets the user rewrite the file from the window, and
 * NetworkTransport re-reads it on every request, so a change reaches the next call without a
 * restart. The file's directory is the only state they share; the window derives it with
 * PortableRoot.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
namespace WorkRunner;
static class NetworkPolicy{
 public const string Direct="direct",SystemProxy="system";
 /// <summary>
 /// A missing file means direct mode. An empty or malformed file fails in the JSON parser, and a
 /// missing key or any other value raises IOException rather than falling back.
 /// </summary>
 public static string Read(string root){string f=Path.Combine(root,"network.json");if(!File.Exists(f))return Direct;var value=JsonNode.Parse(File.ReadAllText(f))?["proxy_mode"]?.GetValue<string>();if(value!=Direct&&value!=SystemProxy)throw new IOException("Некорректный режим сети. Выберите режим в окне раннера.");return value;}
 /// <summary>
 /// The JSON (UTF-8 without BOM) goes to a uniquely named temp file, which is then moved over
 /// network.json so readers never see a half-written file. If writing or moving fails, finally
 /// removes the leftover temp file.
 /// </summary>
 public static void Write(string root,string mode){if(mode!=Direct&&mode!=SystemProxy)throw new ArgumentException("Unknown proxy mode");if(!Directory.Exists(root))throw new IOException("Раннер ещё запускается. Повторите выбор режима.");string f=Path.Combine(root,"network.json"),t=f+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(t,JsonSerializer.Serialize(new{proxy_mode=mode}),new UTF8Encoding(false));File.Move(t,f,true);}finally{if(File.Exists(t))File.Delete(t);}}              
 /// <summary>
 /// Redirects are not followed, and connections are recycled after 60 seconds or 30 idle seconds.
 /// Connect attempts give up after 10 seconds, and each server gets at most two connections. Only
 /// proxy mode passes the process's default credentials to the proxy.
 /// </summary>
 public static SocketsHttpHandler Handler(string mode){if(mode!=Direct&&mode!=SystemProxy)throw new ArgumentException("Unknown proxy mode");return new SocketsHttpHandler{UseProxy=mode==SystemProxy,DefaultProxyCredentials=mode==SystemProxy?CredentialCache.DefaultCredentials:null,AllowAutoRedirect=false,PooledConnectionLifetime=TimeSpan.FromSeconds(60),PooledConnectionIdleTimeout=TimeSpan.FromSeconds(30),ConnectTimeout=TimeSpan.FromSeconds(10),MaxConnectionsPerServer=2};}
 /// <summary>
 /// An explicit state directory wins. Otherwise the controller public key text, followed by the
 /// endpoint parsed as a Uri, is hashed with SHA-256. The first 16 hex characters (8 bytes) go to
 /// Branding.PortableState, so the same config always yields the same argument.
 /// </summary>
 public static string PortableRoot(string config,string state){if(state!=null)return state;var root=JsonNode.Parse(File.ReadAllText(config));var raw=root["controller_public"].GetValue<string>()+new Uri(root["endpoint"].GetValue<string>());return Branding.PortableState(System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0,16));}                  
}
sealed class NetworkSelector:Panel {
 readonly string root;readonly bool supported;bool refreshing;
 readonly ComboBox choice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=280};readonly Label note=new Label{Dock=DockStyle.Bottom,Height=25,AutoEllipsis=true};
 /// <summary>
 /// RefreshMode setting the index also fires SelectedIndexChanged, and the refreshing flag keeps
 /// those changes from being written back. Index 1 saves the system proxy and index 0 saves direct;
 /// on a failed save the error is shown and the stored mode is re-read.
 /// </summary>
 public NetworkSelector(string directory,bool service,bool available=true){root=directory;supported=available;Dock=DockStyle.Bottom;Height=66;var row=new FlowLayoutPanel{Dock=DockStyle.Top,Height=34,WrapContents=false};row.Controls.Add(new Label{Text="Подключение:",AutoSize=true,Padding=new Padding(0,7,0,0)});choice.Items.AddRange(new object[]{"Напрямую (без прокси)","Системный прокси"});row.Controls.Add(choice);note.Text=service?"Прокси учётки SYSTEM. Выбор применяется к следующим запросам.":"Выбор применяется к следующим запросам без остановки задания.";Controls.Add(row);Controls.Add(note);RefreshMode();choice.SelectedIndexChanged+=(_,_)=>{if(refreshing||!supported)return;try{NetworkPolicy.Write(root,choice.SelectedIndex==1?NetworkPolicy.SystemProxy:NetworkPolicy.Direct);}catch(Exception e){MessageBox.Show(e.Message,"Режим подключения",MessageBoxButtons.OK,MessageBoxIcon.Error);RefreshMode();}};}             
 /// <summary>
 /// When unsupported, the list is locked on the proxy entry. An open drop-down is left alone so a
 /// refresh cannot override the user's pick, and a read failure clears the selection.
 /// </summary>
 public void RefreshMode(){if(!supported){choice.Enabled=false;choice.SelectedIndex=1;note.Text="Обновите службу: эта версия ещё не поддерживает выбор прокси.";return;}if(choice.DroppedDown)return;refreshing=true;try{choice.SelectedIndex=NetworkPolicy.Read(root)==NetworkPolicy.SystemProxy?1:0;}catch{choice.SelectedIndex=-1;note.Text="Не удалось прочитать настройку. Выберите режим подключения.";}finally{refreshing=false;}}                
}
sealed class NetworkTransport:IDisposable {
 readonly HttpClient direct,system,dataDirect,dataSystem;readonly string root;
 /// <summary>
 /// Client timeouts are disabled, so only the caller's token limits how long a request runs.
 /// </summary>
 public NetworkTransport(Uri endpoint,string directory){root=directory;direct=new HttpClient(NetworkPolicy.Handler(NetworkPolicy.Direct)){BaseAddress=endpoint,Timeout=Timeout.InfiniteTimeSpan};system=new HttpClient(NetworkPolicy.Handler(NetworkPolicy.SystemProxy)){BaseAddress=endpoint,Timeout=Timeout.InfiniteTimeSpan};dataDirect=new HttpClient(NetworkPolicy.Handler(NetworkPolicy.Direct)){BaseAddress=endpoint,Timeout=Timeout.InfiniteTimeSpan};dataSystem=new HttpClient(NetworkPolicy.Handler(NetworkPolicy.SystemProxy)){BaseAddress=endpoint,Timeout=Timeout.InfiniteTimeSpan};}
 /// <summary>
 /// The mode is read from disk on each send, and a read error is thrown here, not returned as a
 /// faulted task. Requests whose URI text is exactly /v1/result use their own pair of clients,
 /// keeping those connections apart from other calls.
 /// </summary>
 public System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,HttpCompletionOption completion,System.Threading.CancellationToken token){bool proxy=NetworkPolicy.Read(root)==NetworkPolicy.SystemProxy;bool data=request.RequestUri?.OriginalString=="/v1/result";return(data?proxy?dataSystem:dataDirect:proxy?system:direct).SendAsync(request,completion,token);}
 public void Dispose(){direct.Dispose();system.Dispose();dataDirect.Dispose();dataSystem.Dispose();}
}
