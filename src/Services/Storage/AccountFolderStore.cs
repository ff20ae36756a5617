using System.IO;
using System.Linq;
using System.Text.Json;
using BeltaVex.Infrastructure.Storage;
using Microsoft.Extensions.Logging;

namespace BeltaVex.Services.Storage;

/// <summary>
/// 로그인한 사용자 폴더 아래의 계정 하나하나를 <c>accounts/&lt;CUSTOMER ID&gt;/account.json</c> 로
/// 나눠 담는다. 아이디는 목록(index.json)에 두지 않고 폴더 이름과 파일에 둔다.
/// 같은 CUSTOMER ID 를 또 만들면(재인증) 폴더를 비우지 않고 이어서 쓴다 — 과거 데이터는
/// 폴더 안에 남고(append 전용), 설정만 새로 쓴다.
/// </summary>
public sealed class AccountFolderStore(AppDataPaths paths, AccountVault vault, ILogger<AccountFolderStore> logger)
{
    // 폴더 하나의 파일 형식 — 별칭은 account.json 안에만 둔다(목록 파일 없음).
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    // API 키는 계정 코드(Vault)를 알아야 풀리는 안쪽(Secrets)에만 둔다.
    private sealed class AccountFile
    {
        public string Id { get; set; }
        public string CustomerId { get; set; }
        public string Label { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsCertified { get; set; }
        public DateTime? CertifiedAt { get; set; }
        public DateTime? CreatedAt { get; set; }
        public int Order { get; set; }
        /// <summary>
        /// A null seal is left out of the file because of WhenWritingNull, and LoadAll then treats
        /// the account as having no keys and never as locked.
        /// </summary>
        public VaultSeal? Secrets { get; set; }
    }

    /// <summary>로그인한 사용자 폴더의 모든 계정을 순서대로 읽어 돌려준다.</summary>
    public IReadOnlyList<LoadedAccount> LoadAll()
    {
        var result = new List<LoadedAccount>();
        // With no logged-in user there is no folder to scan, so an empty list comes back rather
        // than an error.
        if (!paths.HasUser) return result;

        foreach (var folder in paths.ScanAccountIds())
        {
            var file = paths.AccountMetaPath(folder);
            try
            {
                var json = File.ReadAllText(file);
                var account = JsonSerializer.Deserialize<AccountFile>(json, JsonOptions);
                if (account is null)
                {
                    logger.LogWarning("[계정] {File} 을 해석할 수 없습니다(건너뜀)", file);
                    continue;
                }

                var apiKey = string.Empty;
                var secretKey = string.Empty;
                var locked = false;
                if (account.Secrets is { } seal)
                {
                    // 목록에서는 잠금 푸는 클릭이 필요 없도록 여기서 언제나 푼다.
                    if (vault.TryUnseal(folder, seal) is { } opened)
                    {
                        // A missing entry leaves the out value null, and the fallbacks below turn
                        // it into an empty string.
                        opened.TryGetValue("ApiKey", out var a);
                        opened.TryGetValue("SecretKey", out var s);
                        apiKey = a ?? string.Empty;
                        secretKey = s ?? string.Empty;
                    }
                    else locked = true; // 다른 계정에서 만든 폴더
                }

                // A blank Id gets a new random id on every load and only stays fixed once Save
                // writes it back. A locked account never shows as certified.
                result.Add(new LoadedAccount(
                    string.IsNullOrWhiteSpace(account.Id) ? Guid.NewGuid().ToString("N") : account.Id,
                    folder, // CUSTOMER ID 는 폴더 이름이 곧 값이다
                    account.Label ?? string.Empty,
                    apiKey,
                    secretKey,
                    account.IsEnabled,
                    IsCertified: account.IsCertified && !locked,
                    account.CertifiedAt,
                    account.CreatedAt,
                    account.Order,
                    locked));
            }
            catch (Exception ex)
            {
                // Any read, parse or unseal failure skips only this folder, and the rest still
                // load.
                logger.LogWarning(ex, "[계정] {File} 로드 실패(건너뜀)", file);
            }
        }

        // Ties on Order go by CreatedAt, with a missing date sorting last. OrderBy is stable, so
        // any remaining ties keep scan order.
        return result.OrderBy(a => a.Order).ThenBy(a => a.CreatedAt ?? DateTime.MaxValue).ToList();
    }

    /// <summary>
    /// 계정 하나의 meta 를 폴더로 저장한다. API 키가 있으면 새로 봉인하고,
    /// 이미 잠긴 카드면 파일의 봉인을 그대로 유지한다. 파일 쓰기에 실패하면 예외를 그대로 낸다.
    /// </summary>
    public void Save(LoadedAccount account, int order)
    {
        if (!paths.HasUser)
        {
            logger.LogWarning("[계정] 로그인 상태가 아니라 저장을 건너뜁니다(별칭 {Label})", account.Label);
            return;
        }
        if (string.IsNullOrWhiteSpace(account.CustomerId))
        {
            logger.LogWarning("[계정] CUSTOMER ID 가 없어 저장을 건너뜁니다(별칭 {Label})", account.Label);
            return;
        }
        var file = paths.AccountMetaPath(account.CustomerId);

        // 봉투 닫기 — 별칭이 바뀌어도 닫히는 결과는 CUSTOMER ID 가 정한다.
        VaultSeal? seal;
        // A locked card's keys were never opened, so its empty ApiKey and SecretKey must not
        // replace the stored seal.
        if (account.IsLocked)
        {
            seal = ReadExistingSeal(file); // 따로 연 적 없음 — 파일의 봉인을 그대로
        }
        else if (!string.IsNullOrEmpty(account.ApiKey) || !string.IsNullOrEmpty(account.SecretKey))
        {
            // This is a fresh salt and nonce on every save, so the file changes even when the keys
            // do not. If Seal throws here, the exception escapes before the try below and is not
            // logged here.
            seal = vault.Seal(account.CustomerId, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["ApiKey"] = account.ApiKey,
                ["SecretKey"] = account.SecretKey,
            });
        }
        else
        {
            // Clearing both keys keeps whatever seal the file already holds. It does not erase it.
            seal = ReadExistingSeal(file); // 한 번도 입력한 적 없는 새 카드
        }

        var accountFile = new AccountFile
        {
            Id = account.Id,
            CustomerId = account.CustomerId.Trim(),
            Label = account.Label,
            IsEnabled = account.IsEnabled,
            IsCertified = account.IsCertified,
            CertifiedAt = account.CertifiedAt,
            CreatedAt = account.CreatedAt ?? DateTime.Now,
            Order = order,
            Secrets = seal,
        };

        try
        {
            // tmp → 원자적 교체 — 저장 도중 비우기로 파일이 깨지지 않게.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(accountFile, JsonOptions));
            File.Move(tmp, file, overwrite: true);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[계정] {File} 저장 실패", file);
            throw; // 호출자(SqliteSettingsStore)가 실패를 알고 보관함 이동을 건너뛰도록
        }
    }

    /// <summary>
    /// 계정 목록에 남지 않은 폴더를 보관함으로 옮긴다. 지우지 않는다 —
    /// 운영 기록은 행정 업무가 참조하는 근거가 될 수 있으니 보관한다.
    /// 같은 CUSTOMER ID 의 카드가 남아 있으면 옮기지 않는다.
    /// </summary>
    public void TrashRemoved(IEnumerable<string> keepCustomerIds)
    {
        if (!paths.HasUser) return;

        // Ids go through the same ToFolderName as folder names. Empty results are dropped so they
        // never match, and the comparison is ordinal, so case counts.
        var keep = new HashSet<string>(keepCustomerIds.Select(AppDataPaths.ToFolderName).Where(c => c.Length > 0),
            StringComparer.Ordinal);
        foreach (var id in paths.ScanAccountIds())
        {
            if (keep.Contains(id)) continue;
            try
            {
                var dest = paths.MoveAccountToTrash(id);
                logger.LogInformation("[계정] {Id} 폴더를 보관함으로 이동: {Path}", id, dest);
            }
            catch (Exception ex)
            {
                // One failed move is logged and the loop goes on with the other folders.
                logger.LogWarning(ex, "[계정] {Id} 폴더 이동 실패", id);
            }
        }
    }

    private VaultSeal? ReadExistingSeal(string path)
    {
        try
        {
            // A missing or unreadable file yields null, so Save then writes no Secrets at all.
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<AccountFile>(File.ReadAllText(path), JsonOptions)?.Secrets;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[계정] 기존 봉인 읽기 실패: {File}", path);
            return null;
        }
    }
}

/// <summary>폴더에서 읽은 계정 하나.</summary>
public sealed record LoadedAccount(
    string Id,
    string CustomerId, // 폴더 이름이 곧 값
    string Label,
    string ApiKey,
    string SecretKey,
    bool IsEnabled,
    bool IsCertified,
    DateTime? CertifiedAt,
    DateTime? CreatedAt,
    int Order,
    bool IsLocked);
