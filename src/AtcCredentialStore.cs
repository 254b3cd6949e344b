using Rentatra.Client.Shared;

namespace JalreLor;

/// <summary>
/// 登录凭据的本机缓存：记住账号 + 密码（密码经 DPAPI 封装）。
/// 文件放本机数据目录，但仍不是安全存储。
/// </summary>
public static class AtcCredentialStore
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Rentatra", "ATC");

    private static readonly string FilePath = Path.Combine(Dir, "credentials.dat");

    /// <summary>把账号与 DPAPI 封装后的密码写入 LocalAppData/Rentatra/ATC/credentials.dat；任一为空时清除缓存。</summary>
    public static void Save(string controllerId, string password)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(controllerId) || string.IsNullOrWhiteSpace(password))
            {
                Clear();
                return;
            }
            Directory.CreateDirectory(Dir);
            var text = controllerId.Trim() + "\n" + Dpapi.Protect(password) + "\n";
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, text);
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }
    }

    /// <summary>读取并用 DPAPI 解密已缓存的账号与密码；不存在或解密失败时返回 null。</summary>
    public static (string ControllerId, string Password)? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var lines = File.ReadAllLines(FilePath);
            if (lines.Length < 2) return null;
            var cid = lines[0].Trim();
            var pass = Dpapi.Unprotect(lines[1].Trim());
            if (cid.Length == 0 || pass.Length == 0) return null;
            return (cid, pass);
        }
        catch { return null; }
    }

    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }
}
