/*
 * Observable account record for the UI, holding a label, three credential strings and
 * certification status. Editing any credential clears certification through ResetCertified, and
 * change hooks raise notifications for the computed display texts so bound views refresh.
 * ToCredentials hands trimmed values onward, and HasAllInputs tells whether all three credentials
 * are filled in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BeltaVex.Services.NaverApi.Auth;

namespace BeltaVex.Models;

public partial class NaverAccount : ObservableObject
{
    /// <summary>
    /// Each instance gets a new 32-character hex identifier without hyphens unless it is
    /// overwritten.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [ObservableProperty] private string _label    = string.Empty;
    [ObservableProperty] private string _customerId = string.Empty;
    [ObservableProperty] private string _accessLicense = string.Empty;
    [ObservableProperty] private string _secretKey = string.Empty;
    [ObservableProperty] private bool   _isEnabled = true;
    [ObservableProperty] private string _statusMessage = string.Empty;

    /// <summary>
    /// Falls back from Label to CustomerId to a fixed placeholder, and a whitespace-only value
    /// counts as empty.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Label)
            ? (string.IsNullOrWhiteSpace(CustomerId) ? "새 계정" : CustomerId)
            : Label;
    public override string ToString() => DisplayName;

    partial void OnLabelChanged(string value) => OnPropertyChanged(nameof(DisplayName));

    /// <summary>식별정보가 바뀌면 인증 초기화.</summary>
    partial void OnCustomerIdChanged(string value) { OnPropertyChanged(nameof(DisplayName)); ResetCertified(); }
    partial void OnAccessLicenseChanged(string value) => ResetCertified();
    partial void OnSecretKeyChanged(string value) => ResetCertified();

    [ObservableProperty] private bool      _isCertified;
    [ObservableProperty] private bool      _isCertifying;
    [ObservableProperty] private DateTime? _certifiedAt;
    [ObservableProperty] private DateTime? _createdAt;

    partial void OnIsCertifiedChanged(bool value) => OnPropertyChanged(nameof(CertifyStateText));
    partial void OnCreatedAtChanged(DateTime? value) => OnPropertyChanged(nameof(CreatedAtText));

    public string CertifyStateText => IsCertified ? "인증완료" : "미인증";
    public string CreatedAtText => CreatedAt?.ToString("yyyy-MM-dd") ?? "-";

    /// <summary>
    /// Setting IsCertified to false also raises the CertifyStateText notification through
    /// OnIsCertifiedChanged.
    /// </summary>
    private void ResetCertified() { IsCertified = false; CertifiedAt = null; }

    public NaverApiCredentials ToCredentials()
        => new(CustomerId.Trim(), AccessLicense.Trim(), SecretKey.Trim());

    public bool HasAllInputs =>
        !string.IsNullOrWhiteSpace(CustomerId)
        && !string.IsNullOrWhiteSpace(AccessLicense)
        && !string.IsNullOrWhiteSpace(SecretKey);
}
