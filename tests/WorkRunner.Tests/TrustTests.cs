using System.Security.Cryptography;using System.Text;using System.Text.Json.Nodes;
namespace WorkRunner.Tests;
// Crypto envelopes, signed updates and the network policy that the Agent's jobs rest on.
public class TrustTests{
 static readonly RSA Controller=Support.Key(),Runner=Support.Key();
 static readonly Uri Origin=new("https://localhost:8443/");
 static long Now=>DateTimeOffset.UtcNow.ToUnixTimeSeconds();
 static JsonObject Signed(JsonObject payload,RSA? signer=null){byte[] bytes=Encoding.UTF8.GetBytes(payload.ToJsonString());return new JsonObject{["payload"]=Crypto.B64(bytes),["signature"]=Crypto.Sign(signer??Controller,[..Encoding.UTF8.GetBytes("WorkRunner-update-v1\n"),..bytes])};}
 static JsonObject Release(string version="2.0.0",string url="/downloads/package.exe",long starts=-60,long until=3600)=>new(){["state_schema"]=2,["type"]="release",["mode"]="service",["channel"]="stable",["version"]=version,["minimum"]="1.0.0",["serial"]=5,["size"]=10,["sha256"]=new string('a',64),["url"]=url,["starts"]=Now+starts,["until"]=Now+until};
 static ReleaseOffer Offer(JsonObject payload)=>SignedUpdate.Release(Signed(payload),Controller,Origin,"service","1.0.0","stable",0,Now);
 [Fact]public void EnvelopeOpensOnlyUntamperedAndFromTheExpectedSigner(){
  var envelope=Crypto.Pack(new JsonObject{["id"]="x"},Runner,Controller);Assert.Equal("x",Crypto.Unpack(envelope,Runner,Controller)["id"]!.GetValue<string>());
  Assert.Throws<CryptographicException>(()=>Crypto.Unpack(envelope,Runner,Runner));
  var cipher=Crypto.UnB64(envelope["cipher"]!.GetValue<string>());cipher[0]^=1;var tampered=envelope.DeepClone().AsObject();tampered["cipher"]=Crypto.B64(cipher);
  Assert.Throws<CryptographicException>(()=>Crypto.Unpack(tampered,Runner,Controller));
 }
 [Fact]public void ReleaseHoldsOnlyWhenSignedByTheControllerAndInsideItsWindow(){
  Assert.Equal("https://localhost:8443/downloads/package.exe",Offer(Release()).Url);
  Assert.Throws<CryptographicException>(()=>Offer(Release(starts:-7200,until:-1)));
  Assert.Throws<CryptographicException>(()=>Offer(Release(starts:600,until:3600)));
  Assert.Throws<CryptographicException>(()=>SignedUpdate.Release(Signed(Release(),Runner),Controller,Origin,"service","1.0.0","stable",0,Now));
 }
 [Fact]public void ReleaseRefusesDowngradesAndPackagesFromElsewhere(){
  Assert.Contains("downgrade",Assert.Throws<CryptographicException>(()=>Offer(Release(version:"1.0.0"))).Message);
  foreach(string url in new[]{"https://other.example/downloads/package.exe","http://localhost:8443/downloads/package.exe"})Assert.Contains("origin",Assert.Throws<CryptographicException>(()=>Offer(Release(url:url))).Message);
 }
 [Fact]public void PermitAppliesOnlyToItsDevice(){
  var offer=Offer(Release());var permit=Signed(new JsonObject{["type"]="apply",["device"]="DEVICE-A",["from"]="1.0.0",["version"]="2.0.0",["serial"]=5,["sha256"]=offer.Sha256,["ready_at"]=Now,["starts"]=Now-10,["until"]=Now+600,["window"]="0123456789abcdef",["issue"]="CHG-1"});
  SignedUpdate.Permit(permit,Controller,offer,"DEVICE-A","1.0.0",Now);
  Assert.Throws<CryptographicException>(()=>SignedUpdate.Permit(permit,Controller,offer,"DEVICE-B","1.0.0",Now));
 }
 [Fact]public void NetworkPolicyRefusesUnknownProxyModes(){
  string root=Support.Temp();Assert.Equal(NetworkPolicy.Direct,NetworkPolicy.Read(root));
  Assert.Throws<ArgumentException>(()=>NetworkPolicy.Write(root,"socks"));Assert.Throws<ArgumentException>(()=>NetworkPolicy.Handler("socks"));
  NetworkPolicy.Write(root,NetworkPolicy.SystemProxy);Assert.Equal(NetworkPolicy.SystemProxy,NetworkPolicy.Read(root));
  File.WriteAllText(Path.Combine(root,"network.json"),"{\"proxy_mode\":\"socks\"}");Assert.Throws<IOException>(()=>NetworkPolicy.Read(root));
 }
}
