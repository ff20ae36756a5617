namespace BeltaVex.Services.Update;

/// <summary>업데이트 적용 뒤 재시작할 때 새 프로세스에 넘기는 인자.</summary>
public static class UpdateRestartArgs
{
    public const string AfterUpdate = "--after-update";

    /// <summary>업데이트 재시작으로 뜬 실행인지.</summary>
    public static bool IsAfterUpdate(string[] args) =>
        args.Any(a => string.Equals(a, AfterUpdate, StringComparison.OrdinalIgnoreCase));
}
