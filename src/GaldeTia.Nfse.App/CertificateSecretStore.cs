/*
 * Keeps the certificate password in one file under the user's local application data, encrypted
 * with DPAPI in CurrentUser scope, so only the same Windows account can decrypt it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GaldeTia.Nfse.App;

public sealed class CertificateSecretStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GaldeTia", "Nfse", "certificado.senha.dpapi");

    public void Save(string password)
    {
        // An empty password leaves any existing file untouched rather than clearing it.
        if (string.IsNullOrEmpty(password))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_path, encrypted);
    }

    public string Load()
    {
        // A missing file and a failed decryption (another account, or corrupted bytes) both read
        // back as an empty password.
        if (!File.Exists(_path))
        {
            return string.Empty;
        }

        try
        {
            var encrypted = File.ReadAllBytes(_path);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch (CryptographicException)
        {
            return string.Empty;
        }
    }
}
