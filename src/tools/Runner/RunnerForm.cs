/*
 * Shows the portable runner window: a status box, buttons to copy details, manage session
 * credentials and stop, plus network and update selectors. The agent runs on a thread-pool task
 * started when the window is first shown. Its status callbacks are marshalled back to the UI
 * thread. Stopping or closing cancels the shared token and waits for that task before the form
 * really closes.
 */
using System;
using System.Runtime.Versioning;
using Microsoft.Win32;
using System.Text.Json.Nodes;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
namespace WorkRunner;
sealed class RunnerForm:Form {
 readonly TextBox status=new TextBox{Multiline=true,ReadOnly=true,BorderStyle=BorderStyle.None,Dock=DockStyle.Fill,BackColor=SystemColors.Window,Text="Запуск…"};
 readonly Button stop=new Button{Text="Остановить и отключиться",Dock=DockStyle.Bottom,Height=48};
 readonly CancellationTokenSource cancellation=new CancellationTokenSource();readonly CredentialStore credentials=new CredentialStore();
 readonly Button copy=new Button{Text="Скопировать для оператора",Dock=DockStyle.Bottom,Height=38},access=new Button{Text="Доступы текущего сеанса…",Dock=DockStyle.Bottom,Height=42};readonly NetworkSelector network;readonly UpdateSelector updates;readonly string config,state;bool closing;Task task;public bool Failed{get;private set;}
 /// <summary>
 /// A close attempt while the agent task still runs is cancelled and turned into Stop, which sets
 /// closing and calls Close again, so the second attempt goes through. An exception from the agent
 /// sets Failed and leaves its type and message in the status box.
 /// </summary>
 public RunnerForm(string configPath,string stateDirectory){config=configPath;state=stateDirectory;Text="PrideNia WorkRunner "+Branding.Version+" · скрипты";Width=720;Height=480;MinimumSize=new Size(600,440);Font=new Font("Segoe UI",11);Controls.Add(status);Controls.Add(copy);Controls.Add(access);Controls.Add(new Label{Text="Версия "+Branding.Version+" · Portable",Dock=DockStyle.Top,Height=32,Font=new Font("Segoe UI",11,FontStyle.Bold)});copy.Click+=(_,_)=>Clipboard.SetText("PrideNia WorkRunner "+Branding.Version+"\r\nEXE: "+Environment.ProcessPath+"\r\n"+status.Text);Controls.Add(stop);network=new NetworkSelector(NetworkPolicy.PortableRoot(config,state),false,true);Controls.Add(network);updates=new UpdateSelector(NetworkPolicy.PortableRoot(config,state),false,true);Controls.Add(updates);access.Click+=(_,_)=>{using(var dialog=new CredentialDialog(credentials))dialog.ShowDialog(this);};stop.Click+=async(_,_)=>await Stop();FormClosing+=async(_,e)=>{if(!closing&&task?.IsCompleted==false){e.Cancel=true;await Stop();}};Shown+=(_,_)=>{task=Task.Run(async()=>{try{using var agent=new Agent(config,state,Update,cancellation.Token,credentials);await agent.Run();}catch(Exception e){Failed=true;Update("Запуск остановлен: "+e.GetType().Name+"\r\n"+e.Message);}});};}       
 /// <summary>
 /// Each status update also makes both selectors re-read their settings. Updates after disposal are
 /// dropped, and an InvalidOperationException from BeginInvoke, as when the window handle does not
 /// exist, is ignored.
 /// </summary>
 void Update(string text){if(IsDisposed||Disposing)return;try{BeginInvoke(()=>{status.Text=text;network.RefreshMode();updates.RefreshMode();});}catch(InvalidOperationException){}}     
 async Task Stop(){if(closing)return;stop.Enabled=false;status.Text="Остановка…";cancellation.Cancel();if(task!=null)await task;closing=true;Close();}
 protected override void Dispose(bool disposing){if(disposing){cancellation.Dispose();credentials.Clear();}base.Dispose(disposing);}
}
