using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BigInteger = Org.BouncyCastle.Math.BigInteger;
namespace WorkRunner;
// .NET 8 members that Framework 4.8 and Mono lack and Polyfill does not supply.
sealed class AesGcm(byte[] key,int tagSize):IDisposable{
 readonly byte[] key=[..key];
 public void Encrypt(ReadOnlySpan<byte> nonce,ReadOnlySpan<byte> plaintext,Span<byte> ciphertext,Span<byte> tag,ReadOnlySpan<byte> associatedData=default){var output=Seal(true,nonce,plaintext.ToArray(),associatedData);output.AsSpan(0,plaintext.Length).CopyTo(ciphertext);output.AsSpan(plaintext.Length).CopyTo(tag);}
 public void Decrypt(ReadOnlySpan<byte> nonce,ReadOnlySpan<byte> ciphertext,ReadOnlySpan<byte> tag,Span<byte> plaintext,ReadOnlySpan<byte> associatedData=default){try{Seal(false,nonce,[..ciphertext,..tag],associatedData).CopyTo(plaintext);}catch(InvalidCipherTextException e){throw new CryptographicException("The computed authentication tag did not match the input authentication tag.",e);}}
 byte[] Seal(bool encrypt,ReadOnlySpan<byte> nonce,byte[] input,ReadOnlySpan<byte> associatedData){var gcm=new GcmBlockCipher(new AesEngine());gcm.Init(encrypt,new AeadParameters(new KeyParameter(key),tagSize*8,nonce.ToArray(),associatedData.ToArray()));var output=new byte[gcm.GetOutputSize(input.Length)];gcm.DoFinal(output,gcm.ProcessBytes(input,0,input.Length,output,0));return output;}
 public void Dispose()=>CryptographicOperations.ZeroMemory(key);
}
// RSA.Create() here: PSS signatures and OAEP-SHA256, which Framework's and Mono's RSA refuse.
// Registered apart from BouncyRsa so that Costura's loader is attached before BouncyCastle's types are needed.
static class RsaRegistration{[ModuleInitializer,MethodImpl(MethodImplOptions.NoInlining)]internal static void Register()=>CryptoConfig.AddAlgorithm(typeof(BouncyRsa),"RSA","System.Security.Cryptography.RSA");}
public sealed class BouncyRsa:RSA{
 RsaKeyParameters? publicKey;RsaPrivateCrtKeyParameters? privateKey;
 public BouncyRsa(){LegalKeySizesValue=[new KeySizes(1024,16384,8)];KeySizeValue=2048;}
 public override int KeySize{get=>base.KeySize;set{base.KeySize=value;publicKey=privateKey=null;}}
 RsaKeyParameters Public{get{if(publicKey==null)Generate();return publicKey!;}}
 RsaPrivateCrtKeyParameters Private{get{if(publicKey==null)Generate();return privateKey??throw new CryptographicException("Public key only");}}
 void Generate(){var generator=new RsaKeyPairGenerator();generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537),new SecureRandom(),KeySizeValue,100));var pair=generator.GenerateKeyPair();publicKey=(RsaKeyParameters)pair.Public;privateKey=(RsaPrivateCrtKeyParameters)pair.Private;}
 static byte[] Bytes(BigInteger value,int length){var raw=value.ToByteArrayUnsigned();return raw.Length>=length?raw:[..new byte[length-raw.Length],..raw];}
 public override RSAParameters ExportParameters(bool includePrivateParameters){var n=Public.Modulus.ToByteArrayUnsigned();var result=new RSAParameters{Modulus=n,Exponent=Public.Exponent.ToByteArrayUnsigned()};if(includePrivateParameters){var k=Private;int half=(n.Length+1)/2;result.D=Bytes(k.Exponent,n.Length);result.P=Bytes(k.P,half);result.Q=Bytes(k.Q,half);result.DP=Bytes(k.DP,half);result.DQ=Bytes(k.DQ,half);result.InverseQ=Bytes(k.QInv,half);}return result;}
 public override void ImportParameters(RSAParameters p){BigInteger I(byte[] b)=>new BigInteger(1,b);publicKey=new RsaKeyParameters(false,I(p.Modulus),I(p.Exponent));privateKey=p.D==null?null:new RsaPrivateCrtKeyParameters(I(p.Modulus),I(p.Exponent),I(p.D),I(p.P),I(p.Q),I(p.DP),I(p.DQ),I(p.InverseQ));KeySizeValue=publicKey.Modulus.BitLength;}
 protected override byte[] HashData(byte[] data,int offset,int count,HashAlgorithmName hashAlgorithm){using var hash=HashAlgorithm.Create(hashAlgorithm.Name)!;return hash.ComputeHash(data,offset,count);}
 protected override byte[] HashData(Stream data,HashAlgorithmName hashAlgorithm){using var hash=HashAlgorithm.Create(hashAlgorithm.Name)!;return hash.ComputeHash(data);}
 static ISigner Signer(HashAlgorithmName hash,RSASignaturePadding padding)=>padding==RSASignaturePadding.Pss?PssSigner.CreateRawSigner(new RsaBlindedEngine(),DigestUtilities.GetDigest(hash.Name)):throw new CryptographicException("Only PSS signatures are supported");
 public override byte[] SignHash(byte[] hash,HashAlgorithmName hashAlgorithm,RSASignaturePadding padding){var signer=Signer(hashAlgorithm,padding);signer.Init(true,new ParametersWithRandom(Private,new SecureRandom()));signer.BlockUpdate(hash,0,hash.Length);return signer.GenerateSignature();}
 public override bool VerifyHash(byte[] hash,byte[] signature,HashAlgorithmName hashAlgorithm,RSASignaturePadding padding){var signer=Signer(hashAlgorithm,padding);signer.Init(false,Public);signer.BlockUpdate(hash,0,hash.Length);try{return signer.VerifySignature(signature);}catch(DataLengthException){return false;}}
 static OaepEncoding Oaep(RSAEncryptionPadding padding)=>padding.Mode==RSAEncryptionPaddingMode.Oaep?new OaepEncoding(new RsaBlindedEngine(),DigestUtilities.GetDigest(padding.OaepHashAlgorithm.Name),DigestUtilities.GetDigest(padding.OaepHashAlgorithm.Name),null):throw new CryptographicException("Only OAEP encryption is supported");
 public override byte[] Encrypt(byte[] data,RSAEncryptionPadding padding){var oaep=Oaep(padding);oaep.Init(true,new ParametersWithRandom(Public,new SecureRandom()));return oaep.ProcessBlock(data,0,data.Length);}
 public override byte[] Decrypt(byte[] data,RSAEncryptionPadding padding){var oaep=Oaep(padding);oaep.Init(false,Private);try{return oaep.ProcessBlock(data,0,data.Length);}catch(InvalidCipherTextException e){throw new CryptographicException(e.Message,e);}}
}
// The entry point: a host that starts the exe through AppDomain.ExecuteAssembly, as mono-service does, compiles it before the
// module initializer has attached Costura's loader, and Program.Main needs the embedded assemblies to compile.
static class Start{[STAThread]static int Main(string[] args){RuntimeHelpers.RunModuleConstructor(typeof(Start).Module.ModuleHandle);return Program.Main(args);}}
static class RsaKeyInfo{
 public static void ImportSubjectPublicKeyInfo(this RSA rsa,byte[] source,out int bytesRead){var key=(RsaKeyParameters)PublicKeyFactory.CreateKey(source);rsa.ImportParameters(new RSAParameters{Modulus=key.Modulus.ToByteArrayUnsigned(),Exponent=key.Exponent.ToByteArrayUnsigned()});bytesRead=source.Length;}
 public static byte[] ExportSubjectPublicKeyInfo(this RSA rsa){var p=rsa.ExportParameters(false);return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(new RsaKeyParameters(false,new BigInteger(1,p.Modulus),new BigInteger(1,p.Exponent))).GetDerEncoded();}
}
sealed class SocketsHttpHandler:HttpClientHandler{
 public TimeSpan PooledConnectionLifetime{get;set;}public TimeSpan PooledConnectionIdleTimeout{get;set;}public TimeSpan ConnectTimeout{get;set;}
}
class TextBox:System.Windows.Forms.TextBox{
 string placeholder="";
 public string PlaceholderText{get=>placeholder;set{placeholder=value??"";Invalidate();}}
 protected override void WndProc(ref Message m){base.WndProc(ref m);if(m.Msg==0x000F&&TextLength==0&&!Focused&&placeholder.Length>0){using var graphics=CreateGraphics();TextRenderer.DrawText(graphics,placeholder,Font,ClientRectangle,SystemColors.GrayText,TextFormatFlags.Left|TextFormatFlags.VerticalCenter);}}
 protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e);Invalidate();}
}
// FileShare.None held against other processes too, as on Windows: Mono keeps share modes per process.
sealed class FileStream:System.IO.FileStream{
 public FileStream(string path,FileMode mode,FileAccess access,FileShare share,int bufferSize=4096,FileOptions options=FileOptions.None):base(path,mode,access,share,bufferSize,options){if(share==FileShare.None&&!OperatingSystem.IsWindows())try{Lock(0,0);}catch{Dispose();throw;}}
}
