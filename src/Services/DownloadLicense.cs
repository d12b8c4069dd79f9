/*
 * Keeps a per-user 32-byte random secret on disk, DPAPI-encrypted for the current Windows user
 * with a fixed entropy value, and returns it as 64 uppercase hex characters. Ensure reuses
 * whatever Read can decrypt and creates and stores a new secret only when Read yields null.
 */
using System.IO;
using System.Security.Cryptography;
namespace Ixlador.Launcher.Services;
static class DownloadLicense{static readonly string FilePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Ixlador Launcher","download-license.dat");static readonly byte[] Purpose=System.Text.Encoding.UTF8.GetBytes("Ixlador.Launcher.Download.v1");
/// <summary>
/// Null on a missing file, an I/O or decryption failure, or a decrypted length other than 32 bytes.
/// </summary>
internal static string? Read(){try{if(!File.Exists(FilePath))return null;var protectedValue=File.ReadAllBytes(FilePath);var plain=ProtectedData.Unprotect(protectedValue,Purpose,DataProtectionScope.CurrentUser);try{return plain.Length==32?Convert.ToHexString(plain):null;}finally{CryptographicOperations.ZeroMemory(plain);}}catch(IOException){return null;}catch(CryptographicException){return null;}}
internal static string Ensure(){var existing=Read();if(existing!=null)return existing;var plain=RandomNumberGenerator.GetBytes(32);
// The secret is written to a unique temp file and then moved into place; if another writer created
// the file first, that stored value is returned instead.
var temp=FilePath+"."+Guid.NewGuid().ToString("N")+".tmp";try{Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);File.WriteAllBytes(temp,ProtectedData.Protect(plain,Purpose,DataProtectionScope.CurrentUser));try{File.Move(temp,FilePath);}catch(IOException) when(File.Exists(FilePath)){return Read()??throw new IOException("Die gespeicherte Download-Freigabe ist nicht lesbar.");}return Convert.ToHexString(plain);}finally{CryptographicOperations.ZeroMemory(plain);if(File.Exists(temp))File.Delete(temp);}}}
