namespace CodexWatchdog.Core;

/// <summary>창 정지 문제 규칙에 주입할 정규화된 1차 관측값이다.</summary>
/// <param name="WindowsHungStateSourceId">Windows 창 정지 상태 표시의 공식 출처 식별자다.</param>
/// <param name="InteractionProbeSourceId">한정된 창 상호작용 시간초과 표시의 공식 출처 식별자다.</param>
/// <param name="EvaluatedAt">평가 시각이다.</param>
/// <param name="ObservedAt">인증 관측 시각이다.</param>
/// <param name="FirstConditionObservedAt">이 식별 세션에서 첫 조건이 드러난 시각이다.</param>
/// <param name="IdentityVerified">프로세스 식별 정보가 같은지 여부다.</param>
/// <param name="WindowsHungState">매핑된 창 정지 상태다.</param>
/// <param name="BoundedInteractionTimeout">지정 시간 내 무응답 창 상호작용의 타임아웃 상태다.</param>
public sealed record WindowHangObservation(
    string WindowsHungStateSourceId,
    string InteractionProbeSourceId,
    DateTimeOffset EvaluatedAt,
    DateTimeOffset? ObservedAt,
    DateTimeOffset? FirstConditionObservedAt,
    bool IdentityVerified,
    RuleEvidenceState WindowsHungState,
    RuleEvidenceState BoundedInteractionTimeout);

/// <summary>대화 진행 계약에 매핑된 익명 1차 관측값이다.</summary>
/// <param name="SourceId">대화 둘러보기, 대화 상세 또는 실행 하위 항목의 공식 출처 식별자다.</param>
/// <param name="EvaluatedAt">평가 시각이다.</param>
/// <param name="ObservedAt">인증 관측 시각이다.</param>
/// <param name="FirstNoProgressObservedAt">이 식별 세션에서 첫 무진행 상태가 드러난 시각이다.</param>
/// <param name="IdentityVerified">프로세스와 경로 지문이 같은지 여부다.</param>
/// <param name="RuntimeVerified">런타임 매핑이 함께 인증됐는지 여부다.</param>
/// <param name="AppServerVerified">App Server 항목이 인증됐는지 여부다.</param>
/// <param name="ProgressCorrelationVerified">대화 노드와 실행 항목이 상관됐는지 여부다.</param>
/// <param name="ProgressState">매핑된 진행 상태다.</param>
/// <param name="OfficialState">매핑된 대화 및 실행 항목 상태다.</param>
public sealed record ConversationProgressObservation(
    string SourceId,
    DateTimeOffset EvaluatedAt,
    DateTimeOffset? ObservedAt,
    DateTimeOffset? FirstNoProgressObservedAt,
    bool IdentityVerified,
    bool RuntimeVerified,
    bool AppServerVerified,
    bool ProgressCorrelationVerified,
    ConversationProgressState ProgressState,
    CodexOfficialEvidenceMapping OfficialState);

/// <summary>문제 규칙의 판정, 증거 참조, 분류 코드를 묶은 결과다.</summary>
/// <param name="Adjudication">판정 결과다.</param>
/// <param name="Evidence">판정에 쓰인 증거 참조 목록이다.</param>
/// <param name="ClassificationCode">분류 코드다.</param>
public sealed record ScientificProblemRuleResult(
    ProblemAdjudicationResult Adjudication,
    IReadOnlyList<ProblemEvidenceReference> Evidence,
    string ClassificationCode);

/// <summary>규칙 정책으로 이동하기 전에 수집부 역할을 분리한 불변 출력이다.</summary>
/// <param name="CollectorId">수집부 식별자다.</param>
/// <param name="Status">해당 수집부의 결과 상태다.</param>
/// <param name="StartedAt">수집 시작 시각이다.</param>
/// <param name="FinishedAt">수집 종료 시각이다.</param>
/// <param name="EvidenceCount">해당 수집에서 생성된 증거 수다.</param>
/// <param name="Warnings">경고 코드다.</param>
public sealed record CollectorResult(
    string CollectorId,
    CollectorStatus Status,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    int EvidenceCount,
    IReadOnlyList<string> Warnings);
