namespace Teltaren.Core.Browser;

/// <summary>통지(알림) 권한을 요청할 수 있는 사이트 하나와, 그 권한의 현재 상태.</summary>
/// <param name="Id">사이트 식별자.</param>
/// <param name="Origin">검사 표준 오리진(예: https://site.example).</param>
/// <param name="Host">검사용 호스트(비교·표시용).</param>
/// <param name="Suspicious">의심 여부(판단 근거가 남습니다).</param>
/// <param name="Reason">의심으로 본 근거.</param>
/// <param name="File">설정을 담고 있는 실제 파일 경로.</param>
/// <param name="Kind">설정 종류.</param>
public sealed record NotificationSite(
    string Id, string Browser, string User, string Profile,
    string Origin, string Host,
    bool Suspicious, string Reason,
    string File, string Kind,
    bool Unused = false,
    double? Engagement = null, int? Shown = null, int? Clicked = null);

/// <summary>되돌리기에 필요한 기록.</summary>
public sealed record NotificationFix(
    Guid Id, NotificationSite Site,
    string OriginalJson,              // 원래 프로필의 JSON 전체.
    long? OriginalPermission,         // notifications의 원래 숫자(없었으면 null).
    DateTimeOffset FixedAt,
    string? PolicyKey = null,         // 무엇에 근거해 바꿨는지(어떤 정책 항목).
    string? PolicyName = null,        // 정책 이름.
    bool FileChanged = true);         // 파일이 실제로 바뀌었는지.

/// <summary>차단 결과.</summary>
public sealed record BlockResult(
    IReadOnlyList<NotificationFix> Blocked,
    IReadOnlyList<string> BrowsersToClose,
    IReadOnlyList<string>? RestartNeeded = null);
