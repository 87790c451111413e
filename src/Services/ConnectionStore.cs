using System.Security.Cryptography;
using System.Text;

namespace SmartManager.Services;

/// <summary>
/// 비밀번호 암호화 — 사용자별 AES 키(로컬 앱 데이터의 SmartManager 폴더에 한 번 만든 파일),
/// IV 를 암호문 앞에 붙여 base64 로 저장한다.
/// </summary>
public static class ConnectionStore
{
    /// <summary>프로그램의 사용자별 데이터 폴더(로컬 앱 데이터의 SmartManager).</summary>
    public static readonly string DataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartManager");

    private static readonly Lazy<byte[]> _key = new(LoadKey);

    private static byte[] LoadKey()
    {
        var path = Path.Combine(DataDir, "key.bin");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(DataDir);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        return key;
    }

    public static string EncryptPassword(string plain)
    {
        if (plain == "") return "";
        using var aes = Aes.Create();
        aes.Key = _key.Value;
        return Convert.ToBase64String([.. aes.IV, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV)]);
    }

    public static string DecryptPassword(string enc)
    {
        if (enc == "") return "";
        var data = Convert.FromBase64String(enc);
        using var aes = Aes.Create();
        aes.Key = _key.Value;
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }
}
