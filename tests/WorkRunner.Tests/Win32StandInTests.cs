using System.ComponentModel;
namespace WorkRunner.Tests;
// ChildJob and Native through stubs/win32 (libkernel32.so, libcrypt32.so) and pwsh.
public class Win32StandInTests{
 [Fact]public void ChildJobRunsTheScriptInItsFolderWithItsOutputAndExitCode(){
  string dir=Support.Temp(),work=Path.Combine(dir,"workspace"),script=Path.Combine(dir,"command.ps1"),stdout=Path.Combine(dir,"stdout.txt"),stderr=Path.Combine(dir,"stderr.txt");Directory.CreateDirectory(work);
  File.WriteAllText(script,"Write-Output \"in $((Get-Location).Path) as $env:WORKRUNNER_CRED_TOKEN\"; [Console]::Error.WriteLine('warned'); exit 5");
  using var child=new ChildJob(script,work,stdout,stderr,new Dictionary<string,string>{["TOKEN"]="t-1"});
  Support.WaitFor(()=>child.ExitCode!=null,30);
  Assert.Equal(5,child.ExitCode);Assert.Equal("in "+work+" as t-1",File.ReadAllText(stdout).Trim());Assert.Equal("warned",File.ReadAllText(stderr).Trim());
 }
 [Fact]public void KillEndsASleepingScript(){
  string dir=Support.Temp(),script=Path.Combine(dir,"sleep.ps1");File.WriteAllText(script,"Start-Sleep -Seconds 60");
  using var child=new ChildJob(script,dir,Path.Combine(dir,"out"),Path.Combine(dir,"err"),new Dictionary<string,string>());
  Thread.Sleep(500);Assert.Null(child.ExitCode);child.Kill();Support.WaitFor(()=>child.ExitCode!=null,5);
 }
 [Fact]public void ProtectedBytesComeBackAndAlteredOnesAreRefused(){
  byte[] secret=[1,2,3,4,5],sealedBytes=Native.Protect(secret);
  Assert.NotEqual(secret,sealedBytes);Assert.Equal(secret,Native.Protect(sealedBytes,true));
  sealedBytes[sealedBytes.Length-1]^=1;Assert.Throws<Win32Exception>(()=>Native.Protect(sealedBytes,true));
 }
}
