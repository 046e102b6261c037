using System.Security.Cryptography;using System.Text;using System.Text.Json.Nodes;
namespace WorkRunner.Tests;
public class JobStoreTests{
 static readonly byte[] Envelope=Encoding.UTF8.GetBytes("{\"cipher\":\"x\"}");
 static JobStore Open(string root,string identity="device-a")=>new JobStore(root,identity);
 static long Now=>DateTimeOffset.UtcNow.ToUnixTimeSeconds();
 [Fact]public void AcceptRefusesARepeatedId(){
  using var store=Open(Support.Temp());string id=Support.NewId();
  store.Accept(id,"s1");Assert.True(Directory.Exists(store.DirectoryFor(id)));
  Assert.ThrowsAny<Exception>(()=>store.Accept(id,"s2"));Assert.Throws<IOException>(()=>store.Accept("../escape","s1"));
 }
 [Fact]public void SpooledResultSurvivesReopeningAndIsAcknowledgedOnceDelivered(){
  string root=Support.Temp(),id=Support.NewId();
  using(var store=Open(root)){store.Accept(id,"s1");store.Spool(id,Envelope,true);}
  string pending=Path.Combine(root,"jobs",id,"pending-result.json");
  using(var store=Open(root)){var work=store.Pending(Now)!;Assert.Equal(id,work.Id);Assert.Equal(Convert.ToHexString(SHA256.HashData(Envelope)),work.Digest);Assert.True(work.Success);}
  Assert.False(JobStore.WasAcknowledged(root,id));
  File.Move(pending,Path.Combine(root,"jobs",id,"delivered-result.json"));
  using(var store=Open(root)){Assert.Null(store.Pending(Now));Assert.Equal(id,store.Garbage(Now)!.Id);}
  Assert.True(JobStore.WasAcknowledged(root,id));
 }
 [Fact]public void AcknowledgeWritesTheReceiptAndRetryBacksOff(){
  string root=Support.Temp(),acked=Support.NewId(),failing=Support.NewId();using var store=Open(root);
  foreach(string id in new[]{acked,failing}){store.Accept(id,"s1");store.Spool(id,Envelope,false);}
  store.Acknowledge(acked);Assert.True(JobStore.WasAcknowledged(root,acked));Assert.False(JobStore.WasAcknowledged(root,failing));Assert.Equal("cleanup-pending",store.CleanupStatus());
  store.Retry(failing,"offline");Assert.Null(store.Pending(Now));var first=store.Pending(Now+300)!;Assert.InRange(first.Due-Now,1,2);Assert.Equal("offline",first.Reason);
  store.Retry(failing,"offline");Assert.InRange(store.Pending(Now+300)!.Due-Now,3,4);
 }
 [Fact]public void LegacyFoldersAreImportedAndUnknownOnesRefused(){
  string root=Support.Temp(),id=Support.NewId(),job=Path.Combine(root,"jobs",id);Directory.CreateDirectory(job);
  File.WriteAllText(Path.Combine(job,"accepted.json"),new JsonObject{["id"]=id,["session"]="old"}.ToJsonString());File.WriteAllBytes(Path.Combine(job,"pending-result.json"),Envelope);
  using(var store=Open(root)){Assert.True(store.Migrated);Assert.True(store.Contains(id));Assert.Equal(id,store.Pending(Now)!.Id);}
  string other=Support.Temp();Directory.CreateDirectory(Path.Combine(other,"jobs",Support.NewId()));
  Assert.Contains("require inspection",Assert.Throws<IOException>(()=>Open(other)).Message);
 }
 [Fact]public void IndexRefusesAnotherIdentityOrAnAlteredMarker(){
  string root=Support.Temp();Open(root).Dispose();
  Assert.Contains("identity mismatch",Assert.Throws<IOException>(()=>Open(root,"device-b")).Message);
  File.WriteAllText(Path.Combine(root,"jobs-v2.marker"),"device-b");
  Assert.Contains("marker mismatch",Assert.Throws<IOException>(()=>Open(root)).Message);
 }
}
