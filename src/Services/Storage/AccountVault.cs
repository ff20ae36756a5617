using System.Security.Cryptography;
using System.Text;
using BeltaVex.Infrastructure.Storage;
using Microsoft.Extensions.Logging;

namespace BeltaVex.Services.Storage;

/// <summary>
/// 계정 폴더 안의 누출 위험 항목을 감싸는 봉투.
/// 열쇠는 로그인 아이디와 CUSTOMER ID 로 만든 계정 코드에서 나온다 —
/// 컴퓨터가 바뀌어도 같은 사용자가 열 수 있다.
/// PBKDF2-SHA256 으로 열쇠를 늘리고 AES-256-GCM 으로 감싼다.
/// VaultSeal 은 단일 원자 교체 대상인 account.json 에 담겨 저장된다.
/// </summary>
public sealed class AccountVault(AppDataPaths paths, ILogger<AccountVault> logger)
{
    /// <summary>
    /// The 12-byte nonce and 16-byte tag are the AES-GCM sizes, and the 32-byte key selects
    /// AES-256.
    /// </summary>
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;

    /// <summary>PBKDF2 반복 횟수 — 열쇠를 맞혀 보는 비용을 올린다.</summary>
    private const int Iterations = 210_000;

    /// <summary>계정 코드의 글자 수.</summary>
    private const int CodeLength = 8;

    /// <summary>
    /// This goes first in every payload, and TryUnseal rejects a first line that differs. Changing
    /// it makes every existing seal unreadable.
    /// </summary>
    private const string VerifierPlainText = "zentelin-vault-v2";

    /// <summary>
    /// 8자리 계정 코드 — [로그인 아이디 + CUSTOMER ID]의 SHA-256 을 Base64 로 적고
    /// 글자와 숫자만 앞에서부터 8개 고른다.
    /// </summary>
    public string DeriveCode(string customerId) => DeriveCode(paths.UserId, customerId);

    /// <summary>계정 코드 — 로그인 아이디를 직접 넘겨 계산할 때 쓴다.</summary>
    public static string DeriveCode(string loginId, string customerId)
    {
        // Both parts are trimmed and null counts as empty, so "a" and " 123 " hash as "a:123".
        var digest = SHA256.HashData(
            Encoding.UTF8.GetBytes((loginId?.Trim() ?? string.Empty) + ":" + (customerId?.Trim() ?? string.Empty)));
        var sb = new StringBuilder(CodeLength);
        // 32 hash bytes make 44 Base64 characters. Skipping '+', '/' and '=' leaves the first 8
        // letters or digits.
        foreach (var c in Convert.ToBase64String(digest))
        {
            if (!char.IsLetterOrDigit(c)) continue;
            sb.Append(c);
            if (sb.Length == CodeLength) break;
        }
        return sb.ToString();
    }

    /// <summary>계정의 값 묶음을 봉인한다. 키는 파일에 적지 않는다.</summary>
    public VaultSeal Seal(string customerId, IReadOnlyDictionary<string, string> values)
    {
        var code = DeriveCode(customerId);
        if (code.Length == 0)
            throw new InvalidOperationException("계정 코드를 만들 수 없습니다(로그인 아이디 또는 CUSTOMER ID 누락).");
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        // A new salt and nonce per seal, so a nonce never repeats under one key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var key = DeriveKey(code, salt, Iterations);

        var payload = new StringBuilder();
        payload.Append(VerifierPlainText).Append('\n');
        foreach (var kv in values)
            payload.Append(kv.Key).Append('\t').Append(kv.Value?.Replace("\n", " ").Replace("\t", " ")).Append('\n');

        var plain = Encoding.UTF8.GetBytes(payload.ToString());
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, cipher, tag);

        return new VaultSeal(
            Convert.ToBase64String(salt),
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(tag),
            Convert.ToBase64String(cipher),
            Iterations);
    }

    /// <summary>
    /// 봉인을 풀어 값 묶음을 돌려준다. 다른 사용자가 만든 폴더이거나 파일이 훼손됐으면 null.
    /// </summary>
    public IReadOnlyDictionary<string, string>? TryUnseal(string customerId, VaultSeal seal)
    {
        var code = DeriveCode(customerId);
        if (code.Length == 0) return null;
        try
        {
            var salt = Convert.FromBase64String(seal.Salt);
            var nonce = Convert.FromBase64String(seal.Nonce);
            var tag = Convert.FromBase64String(seal.Tag);
            var cipher = Convert.FromBase64String(seal.Cipher);
            // The count is stored per seal, so older counts still open. Zero or less falls back to
            // the constant.
            var key = DeriveKey(code, salt, seal.Iterations <= 0 ? Iterations : seal.Iterations);

            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(key, TagSize);
            // A wrong code and altered bytes both throw CryptographicException here.
            aes.Decrypt(nonce, cipher, tag, plain); // 계정 코드가 다르면 여기서 막힌다

            var lines = Encoding.UTF8.GetString(plain).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || lines[0] != VerifierPlainText) return null;

            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var line in lines.Skip(1))
            {
                var i = line.IndexOf('\t');
                // The split is at the first tab. i > 0 skips keyless lines, and a repeated key
                // keeps its last value.
                if (i > 0) dict[line[..i]] = line[(i + 1)..];
            }
            return dict;
        }
        catch (CryptographicException)
        {
            logger.LogInformation("[Vault] {Account} 의 API 키를 열 수 없습니다(다른 계정에서 만든 폴더).", customerId);
            return null;
        }
        catch (Exception ex)
        {
            // Bad Base64 or a wrong nonce length ends up here.
            logger.LogWarning(ex, "[Vault] 봉인 해제 실패(파일 손상 가능): {Account}", customerId);
            return null;
        }
    }

    // 계정 코드 → 파일 열쇠(32바이트).
    private static byte[] DeriveKey(string code, byte[] salt, int iterations = Iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(code), salt, iterations, HashAlgorithmName.SHA256, KeySize);
}

/// <summary>봉인 결과 — account.json 의 Secrets 에 그대로 담긴다.</summary>
public sealed record VaultSeal(string Salt, string Nonce, string Tag, string Cipher, int Iterations);
