/*
 * Routes the process by command-line flag: package manifest, package self-test, a one-shot job
 * acknowledgement check, or otherwise the normal service entry.
 */
using System;
using System.Runtime.Versioning;
using Microsoft.Win32;
using System.Linq;
using System.Text.Json.Nodes;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
namespace WorkRunner;
static class Program {
 [STAThread]internal static int Main(string[] args){
  if(args.Contains("--package-manifest"))return RuntimeSelfTest.Manifest();
  if(args.Contains("--package-self-test"))return RuntimeSelfTest.Run();          
  int i=Array.IndexOf(args,"--job-acknowledged");
  // Exit code 0 means acknowledged and 1 means not. Code 2 means --state-dir or a flag's value is
  // missing, or the lookup failed.
  if(i>=0){int d=Array.IndexOf(args,"--state-dir");if(d<0||d+1>=args.Length||i+1>=args.Length)return 2;try{return JobStore.WasAcknowledged(args[d+1],args[i+1])?0:1;}catch{return 2;}}   
  return ServiceEntry.Run(args);
 }
}
