using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BeltaVex.Models;

namespace BeltaVex.Services.NaverApi.Auth;

/// <summary>
/// 광고API 인증 자격 증명.
/// <para>
/// 갱신형 광고 API는 Customer ID·액세스 라이선스·비밀키 3종을 사용한다.
/// 요청마다 비밀키로 서명해 <c>X-Timestamp</c>/<c>X-API-KEY</c>/
/// <c>X-Customer</c>/<c>X-Signature</c> 헤더에 부착한다.
/// </para>
/// </summary>
public sealed record NaverApiCredentials(string CustomerId, string ApiKey, string SecretKey)
{
    /// <summary>미인증 상태 표시용 빈 자격증명</summary>
    public static readonly NaverApiCredentials Empty = new(string.Empty, string.Empty, string.Empty);

    /// <summary>세 항목이 모두 채워져 있는지 여부</summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(CustomerId)
        && !string.IsNullOrWhiteSpace(ApiKey)
        && !string.IsNullOrWhiteSpace(SecretKey);
}

/// <summary>
/// 로그인 GUI에서 등록한 자격증명을 보관하는 단순 인메모리 공급자.
/// <para>
/// 프로덕트별 자격과 현재 활성 자격을 <b>메모리에만</b> 보관한다(프로세스 종료 시 소멸).
/// 기본값은 <see cref="NaverApiCredentials.Empty"/>(IsValid=false)로, 앱 시작 시
/// '미인증' 상태를 나타낸다.
/// </para>
/// </summary>
public sealed class MutableCredentialProvider : INaverApiCredentialProvider
{
    private readonly object _lock = new();
    private readonly Dictionary<AdProductType, NaverApiCredentials> _byProduct = new();
    /// <summary>
    /// volatile makes writes to _current visible across threads without the lock; _byProduct is
    /// always accessed under _lock.
    /// </summary>
    private volatile NaverApiCredentials _current = NaverApiCredentials.Empty;

    /// <summary>
    /// 스레드(비동기 흐름)별 범위 자격증명. 한 호출 흐름 안에서만 활성 자격을 고정한다.
    /// <see cref="AsyncLocal{T}"/>의 값은 비동기 흐름을 따라 전파되므로 await 경계를 넘어도
    /// 유지되지만, 범위 종료 시 이전 값으로 복원되어 다른 흐름에 새지 않는다.
    /// </summary>
    private readonly AsyncLocal<NaverApiCredentials?> _scoped = new();

    /// <inheritdoc />
    public event Action? CredentialsChanged;

    /// <summary>현재 활성 자격이 유효한지 여부</summary>
    public bool IsAuthenticated => _current.IsValid;

    /// <summary>유효한 자격이 등록된 프로덕트가 하나라도 있는지 여부</summary>
    public bool AnyRegistered
    {
        get
        {
            lock (_lock) { return _byProduct.Values.Any(c => c.IsValid); }
        }
    }

    /// <inheritdoc />
    /// <remarks>우선순위: 현재 흐름에 범위 지정된 자격 → 전역 활성 프로덕트 자격.</remarks>
    public NaverApiCredentials Get() => _scoped.Value ?? _current;

    /// <inheritdoc />
    public IDisposable UseProduct(AdProductType product) => UseCredential(GetForProduct(product));

    /// <summary>
    /// 자격증명을 현재 흐름에만 범위 지정한다. 반환값을 폐기하면 이전 범위 자격으로 복원된다.
    /// </summary>
    public IDisposable UseCredential(NaverApiCredentials credentials)
    {
        var prev = _scoped.Value;
        // A null argument is stored as Empty, so within this scope Get never falls back to
        // _current.
        _scoped.Value = credentials ?? NaverApiCredentials.Empty;
        // The previous value is captured so that nested scopes unwind in order when they are
        // disposed.
        return new ScopeRestore(this, prev);
    }

    /// <inheritdoc />
    /// <remarks>미등록이면 <see cref="NaverApiCredentials.Empty"/>(IsValid=false).</remarks>
    public NaverApiCredentials GetForProduct(AdProductType product)
    {
        lock (_lock)
        {
            // The lookup returns a value for an unregistered product, so callers must check
            // IsValid rather than null.
            return _byProduct.TryGetValue(product, out var cred) ? cred : NaverApiCredentials.Empty;
        }
    }

    /// <inheritdoc />
    public bool IsRegistered(AdProductType product) => GetForProduct(product).IsValid;

    /// <inheritdoc />
    public void SetProductCredential(AdProductType product, NaverApiCredentials cred)
    {
        lock (_lock) { _byProduct[product] = cred ?? NaverApiCredentials.Empty; }
        // The event fires outside the lock so handlers can call back into the provider without
        // deadlock.
        CredentialsChanged?.Invoke();
    }

    /// <inheritdoc />
    public void SetProductCredentials(IReadOnlyDictionary<AdProductType, NaverApiCredentials> map)
    {
        // A null or empty map returns early without raising CredentialsChanged.
        if (map is null || map.Count == 0) return;
        lock (_lock)
        {
            foreach (var kv in map) _byProduct[kv.Key] = kv.Value ?? NaverApiCredentials.Empty;
        }
        CredentialsChanged?.Invoke();
    }

    /// <inheritdoc />
    public void SetActiveProduct(AdProductType product) => _current = GetForProduct(product);

    /// <inheritdoc />
    public void Set(NaverApiCredentials? credentials)
    {
        _current = credentials ?? NaverApiCredentials.Empty;
        CredentialsChanged?.Invoke();
    }

    /// <inheritdoc />
    public void Clear()
    {
        // Clear removes every product entry and the active credential but leaves scoped values in
        // other flows unchanged.
        lock (_lock) { _byProduct.Clear(); }
        _current = NaverApiCredentials.Empty;
        CredentialsChanged?.Invoke();
    }

    /// <summary>using 블록 종료 시 이전 범위 자격으로 되돌리는 폐기식</summary>
    private sealed class ScopeRestore : IDisposable
    {
        private readonly MutableCredentialProvider _owner;
        private readonly NaverApiCredentials? _prev;
        private bool _done;

        public ScopeRestore(MutableCredentialProvider owner, NaverApiCredentials? prev)
        {
            _owner = owner;
            _prev = prev;
        }

        public void Dispose()
        {
            // Disposing twice restores only once, so a second Dispose cannot overwrite a newer
            // scope.
            if (_done) return;
            _done = true;
            // This restores in the current async flow only; disposing on a different flow does not
            // reset the original one.
            _owner._scoped.Value = _prev;
        }
    }
}
