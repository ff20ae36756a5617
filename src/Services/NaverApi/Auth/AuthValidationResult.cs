namespace BeltaVex.Services.NaverApi.Auth;

/// <summary>인증 검증 결과</summary>
/// <param name="Success">인증 성공 여부</param>
/// <param name="Message">사용자에게 보여줄 메시지 (성공/실패)</param>
public readonly record struct AuthValidationResult(bool Success, string? Message)
{
    /// <summary>성공 결과 헬퍼</summary>
    public static AuthValidationResult Ok(string? message = null) => new(true, message);

    /// <summary>실패 결과 헬퍼</summary>
    public static AuthValidationResult Fail(string message) => new(false, message);
}
