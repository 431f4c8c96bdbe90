/*
 * Stores a database connection string encrypted with Windows DPAPI for the current Windows user,
 * and decrypts it again on read.
 */
using System.Security.Cryptography;
using System.Text;
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Hosting;

public static class CredentialVault
{
    /// <summary>
    /// Write and Read must use the same entropy bytes; changing them makes every existing
    /// credential file undecryptable.
    /// </summary>
    private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("ZALDATO.EasyOutlookSync.Connection.v1");
    /// <summary>
    /// Plaintext bytes are zeroed once encrypted. The ciphertext goes to a uniquely named temp file
    /// beside the target and is then moved over it, so the target is only ever replaced by a
    /// complete file; the finally block removes the temp file if the write or move failed.
    /// </summary>
    public static void Write(string path,string connection){var plain=Encoding.UTF8.GetBytes(connection);byte[] encrypted;try{encrypted=ProtectedData.Protect(plain,Entropy,DataProtectionScope.CurrentUser);}finally{CryptographicOperations.ZeroMemory(plain);}var full=Path.GetFullPath(path);Directory.CreateDirectory(Path.GetDirectoryName(full)!);var temp=full+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllBytes(temp,encrypted);File.Move(temp,full,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
    /// <summary>
    /// Decryption failures, such as a file saved by another Windows user, and a missing file become
    /// ProfileException; other I/O errors pass through unchanged.
    /// </summary>
    public static string Read(string path){try{var plain=ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy,DataProtectionScope.CurrentUser);try{return Encoding.UTF8.GetString(plain);}finally{CryptographicOperations.ZeroMemory(plain);}}catch(CryptographicException){throw new ProfileException("Die gespeicherte Verbindung kann unter diesem Windows-Benutzer nicht entschlüsselt werden. Bitte die Zugangsdaten erneut eingeben.");}catch(FileNotFoundException){throw new ProfileException("Die geschützte Verbindungsdatei fehlt. Bitte die Datenbankverbindung erneut speichern.");}}
}
