/*
 * Encrypts text for the current Windows user with DPAPI and back: Protect encrypts the UTF-8 bytes
 * and returns base64, and Unprotect undoes both steps, so it only reads Protect output made under
 * the same user.
 */
using System.Security.Cryptography;
using System.Text;

namespace Rentatra.Client.Shared;

/// <summary>当前用户范围的 DPAPI 封装，结果为 base64 文本。</summary>
public static class Dpapi
{
    public static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    public static string Unprotect(string protectedText) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
}
