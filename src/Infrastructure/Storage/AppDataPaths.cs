using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BeltaVex.Services.Storage;

namespace BeltaVex.Infrastructure.Storage;

/// <summary>
/// 오프라인 저장 경로를 한곳에서 관리.
/// <para>
/// <b>규약:</b> 로컬 DB 저장 = <c>%LOCALAPPDATA%\zentelin-data\</c>.
/// </para>
/// <code>
/// zentelin-data\
///   app.db                        ← 공용 DB — 항상 이 이름
///   .migrated                     ← 예전 %LOCALAPPDATA%\zentelin 이관 완료 표시
///   logs\
///   {네이버로그인아이디}\
///     user.db                     ← 로그인 사용자 범위 DB — 항상 이 이름
///     {customerId}\                ← 광고주별(CUSTOMER ID 기준)
///       account.json              ← 계정 메타
///       data.db                   ← 광고주별 DB — 항상 이 이름
///     bidlogs\
///     reports\
///     .trash\
/// </code>
/// </summary>
public sealed class AppDataPaths
{
    /// <summary>예전 DB 루트 (<c>%LOCALAPPDATA%\zentelin\</c>) → 자동 이관.</summary>
    private const string LegacyRootFolderName = "zentelin";

    /// <summary>
    /// Every path below hangs off this folder; the legacy migration compares against it, so a
    /// changed name strands existing data until the marker logic sees it.
    /// </summary>
    public static string DefaultRootDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RootFolderName);

    private const string AccountMetaFileName = "account.json";
    private const string AccountDbFileName = "data.db";
    private const string GlobalDbFileName = "app.db";
    private const string RootFolderName = "zentelin-data";
    private string? _userId;
    private string? _userDir;

    public static string LogDir =>
        Path.Combine(DefaultRootDir, "logs");

    /// <summary>로그인 전에는 루트(app.db)만 사용.</summary>
    public string RootDir { get; }

    /// <summary>공용 DB (<c>app.db</c>).</summary>
    public string GlobalDbPath => Path.Combine(RootDir, GlobalDbFileName);

    public bool HasUser => _userDir != null;

    public string UserId => _userId ?? string.Empty;

    public AppDataPaths()
    {
        RootDir = DefaultRootDir;
        Directory.CreateDirectory(RootDir);
        TryMigrateFromLegacyRoot();
    }

    /// <summary><c>%LOCALAPPDATA%\zentelin\</c> → <c>%LOCALAPPDATA%\zentelin-data\</c> 로 1회 이동.</summary>
    private void TryMigrateFromLegacyRoot()
    {
        // The marker makes migration run at most once per root; delete it to force another pass.
        const string migrationMarker = ".migrated";
        try
        {
            var marker = Path.Combine(RootDir, migrationMarker);
            if (File.Exists(marker)) return;

            var legacy = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                LegacyRootFolderName);
            // When there is no legacy folder, or it resolves to the root itself, only the marker
            // is written so later starts skip the scan.
            if (!Directory.Exists(legacy) || string.Equals(legacy, RootDir, StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllText(marker, string.Empty);
                return;
            }

            // 루트 DB — 새 위치에 파일이 없을 때만
            foreach (var src in Directory.EnumerateFiles(legacy, "app.db*"))
            {
                // Files that already exist in the new root win; the legacy copy is left in place
                // rather than overwritten.
                var dest = Path.Combine(RootDir, Path.GetFileName(src));
                if (!File.Exists(dest)) File.Move(src, dest);
            }

            // 로그인 사용자 폴더 (user.db + bidlogs 등)
            foreach (var srcDir in Directory.EnumerateDirectories(legacy))
            {
                // Only folders holding user.db, bidlogs or reports are moved, so unrelated folders
                // in the legacy root stay put.
                if (!LooksLikeUserDir(srcDir)) continue;
                var destDir = Path.Combine(RootDir, Path.GetFileName(srcDir));
                // An existing destination folder is never merged into; the legacy folder is then
                // left where it is.
                if (!Directory.Exists(destDir)) Directory.Move(srcDir, destDir);
            }

            // Written only after every move succeeds; any exception skips it, so the next start
            // retries the remaining items.
            File.WriteAllText(marker, string.Empty);
        }
        catch (Exception)
        {
            // 이관 실패 시 기존 위치에서 계속 동작
        }
    }

    private static bool LooksLikeUserDir(string dir) =>
        File.Exists(Path.Combine(dir, "user.db")) ||
        Directory.Exists(Path.Combine(dir, "bidlogs")) ||
        Directory.Exists(Path.Combine(dir, "reports"));

    /// <param name="userId">네이버 로그인 아이디 — 폴더명으로 사용.</param>
    public void SetUser(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException("로그인 아이디가 비어 있습니다.", nameof(userId));

        // The trimmed id is kept as UserId, while the folder name is the sanitized form and can
        // differ from it.
        _userId = userId.Trim();
        var folder = SanitizeSegment(_userId);
        // A name that sanitizes to empty, "." or ".." would point at the root or its parent, so a
        // hash-based name is used instead. SHA-256 keeps it the same on every run.
        if (folder.Length == 0 || folder is "." or "..")
            folder = "user-" + Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(_userId)))[..16].ToLowerInvariant();

        // Setting the user directory is what flips HasUser and unlocks UserDir and every per-user
        // path.
        _userDir = Path.Combine(RootDir, folder);
        Directory.CreateDirectory(_userDir);
        Directory.CreateDirectory(Path.Combine(_userDir, "bidlogs"));
        Directory.CreateDirectory(Path.Combine(_userDir, "reports"));
    }

    /// <summary>로그아웃 시 사용자 스코프 해제(다시 루트만).</summary>
    public void ClearUser()
    {
        _userId = null;
        _userDir = null;
    }

    /// <summary>로그인된 아이디별 DB/로그 루트.</summary>
    public string UserDir => _userDir ?? throw new InvalidOperationException(
        "로그인 전에는 사용자 데이터 폴더를 쓸 수 없습니다. AppDataPaths.SetUser 를 먼저 호출하세요.");

    /// <summary>
    /// 로그인 사용자 범위 DB — <c>{UserDir}\user.db</c> 단일.
    /// </summary>
    public string UserDbPath => Path.Combine(UserDir, "user.db");

    /// <summary>입찰 로그 보관: <c>…\{userId}\bidlogs\</c></summary>
    public string BidLogDir => EnsureDir(Path.Combine(UserDir, "bidlogs"));

    /// <summary>리포트 파일 기본 보관 폴더: <c>…\{userId}\reports\</c></summary>
    public string ReportDir => EnsureDir(Path.Combine(UserDir, "reports"));

    /// <summary>
    /// 광고주(customer_id)별 데이터 폴더 — 항상 <c>{UserDir}\{customerId}\</c>.
    /// 이 폴더 안에 <c>data.db</c>(계정 DB)·<c>account.json</c>이 들어간다.
    /// </summary>
    public string AccountDir(string customerId)
    {
        var folder = NormalizeCustomerId(customerId);
        // The account folder is created on first access, so merely asking for a path registers the
        // account as a directory.
        return EnsureDir(Path.Combine(UserDir, folder));
    }

    /// <summary>customer_id → 폴더명.</summary>
    public static string ToFolderName(string? customerId)
    {
        if (string.IsNullOrWhiteSpace(customerId)) return string.Empty;
        return SanitizeSegment(customerId.Trim());
    }

    /// <summary><c>{UserDir}\{customerId}\</c> 폴더가 존재하는지(등록 계정 판정용).</summary>
    public bool AccountDirExists(string? customerId)
    {
        // Returns false before login instead of throwing, unlike members that go through UserDir.
        if (_userDir == null) return false;
        var folder = ToFolderName(customerId);
        return folder.Length > 0 && Directory.Exists(Path.Combine(_userDir, folder));
    }

    /// <summary>계정별 메타 JSON: <c>…\{customerId}\account.json</c></summary>
    public string AccountMetaPath(string customerId) =>
        Path.Combine(AccountDir(customerId), AccountMetaFileName);

    /// <summary>계정별 SQLite: <c>…\{customerId}\data.db</c></summary>
    public string AccountDbPath(string customerId) =>
        Path.Combine(AccountDir(customerId), AccountDbFileName);

    /// <summary><c>%LOCALAPPDATA%\zentelin-data\{로그인ID}\</c> 아래 메타 파일이 있는 계정 ID(폴더명) 목록, 정렬됨.</summary>
    public IReadOnlyList<string> ScanAccountIds()
    {
        if (_userDir == null) return Array.Empty<string>();

        var ids = new List<string>();
        foreach (var dir in Directory.EnumerateDirectories(_userDir))
        {
            var name = Path.GetFileName(dir);
            // Reserved folders and dot-folders such as .trash are skipped so they are never listed
            // as accounts.
            if (string.IsNullOrEmpty(name)
                || name == "bidlogs"
                || name == "reports"
                || name.StartsWith('.'))
                continue;

            // A folder counts as an account only when account.json exists; a bare data.db folder
            // is ignored.
            if (File.Exists(Path.Combine(dir, AccountMetaFileName)))
                ids.Add(name);
        }

        // Ordinal sort keeps the order stable regardless of culture.
        ids.Sort(StringComparer.Ordinal);
        return ids;
    }

    /// <summary>
    /// 계정 폴더 전체(<c>data.db</c> 등)를 로그인 사용자 폴더의 <c>.trash\</c>로 이동합니다(폴더명 뒤에 시각을 붙임).
    /// 영구 삭제가 아니며, <c>.trash</c> 안의 폴더는 계정 목록에 나타나지 않습니다.
    /// </summary>
    /// <returns>보관 폴더 전체 경로, 없으면 null</returns>
    public string? MoveAccountToTrash(string customerId)
    {
        var folder = NormalizeCustomerId(customerId);
        var src = Path.Combine(UserDir, folder);
        if (!Directory.Exists(src)) return null;

        var trashRoot = EnsureDir(Path.Combine(UserDir, ".trash"));
        // The local-time suffix to the second keeps trashed copies apart; two moves of the same id
        // within one second collide and Directory.Move throws.
        var dst = Path.Combine(trashRoot, $"{folder}-{DateTime.Now:yyyyMMdd-HHmmss}");
        Directory.Move(src, dst);
        return dst;
    }

    private static string NormalizeCustomerId(string? customerId)
    {
        if (string.IsNullOrWhiteSpace(customerId))
            throw new ArgumentException("CUSTOMER ID 가 비어 있습니다.", nameof(customerId));

        // Same sanitizing as ToFolderName, but empty input throws here instead of returning an
        // empty name.
        var folder = SanitizeSegment(customerId.Trim());
        if (folder.Length == 0)
            throw new ArgumentException("CUSTOMER ID 가 폴더명으로 유효하지 않습니다.", nameof(customerId));

        return folder;
    }

    private static string SanitizeSegment(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);

        // Trailing dots and spaces are trimmed because Windows drops them from folder names, which
        // would leave two ids on one folder.
        return sb.ToString().TrimEnd('.', ' ');
    }

    private static string EnsureDir(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}
