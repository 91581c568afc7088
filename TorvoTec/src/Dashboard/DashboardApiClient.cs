/*
 * Sends named dashboard actions to the backend, each with its own parameter object, and returns
 * the response JSON unchanged. Every call gets a valid access token from AuthManager and then
 * posts through a new APIClient, with one cancellation deadline covering both steps. Payout
 * requests get longer deadlines than every other action.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorvoTec.Auth;

namespace TorvoTec.Dashboard;

/// <summary>
/// Typed client for the dashboard earnings actions. Raw JSON is returned.
/// </summary>
public sealed class DashboardApiClient
{
    /// <summary>
    /// Page sizes are fixed here; callers choose only the offset.
    /// </summary>
    private const int DaysPageSize = 7;
    private const int TransactionsPageSize = 15;
    /// <summary>
    /// One shared empty parameter object for actions that take no arguments.
    /// </summary>
    private static readonly object EmptyParams = new();
    /// <summary>
    /// Deadline for token retrieval and the request together, unless a call passes its own.
    /// </summary>
    private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// The payout request's 25 s limit sits inside its 28 s overall deadline, which also covers
    /// getting the token.
    /// </summary>
    private static readonly TimeSpan PayoutOperationTimeout = TimeSpan.FromSeconds(28),
                                    PayoutRequestTimeout = TimeSpan.FromSeconds(25);

    private readonly AuthManager _auth;
    public DashboardApiClient(AuthManager auth) => _auth = auth;

    /// <summary>
    /// includeCommunications defaults to true; a null tz is left out of the parameters.
    /// </summary>
    public Task<JsonElement> GetDashboardAsync(CancellationToken cancellationToken = default,
        bool includeCommunications = true, string? tz = null)
        => InvokeAsync("get_dashboard", new DashboardParams
        {
            IncludeCommunications = includeCommunications,
            Tz = tz
        }, cancellationToken);

    /// <summary>
    /// Sends the caller's known revision, which may be null, and always sets include_current.
    /// </summary>
    public Task<JsonElement> GetCommunicationsAsync(string? knownRevision, CancellationToken cancellationToken = default)
        => InvokeAsync("get_communications", new { known_revision = knownRevision, include_current = true }, cancellationToken);

    /// <summary>
    /// Sends the notice id together with the content revision being shown.
    /// </summary>
    public Task<JsonElement> PresentGuardNoticeAsync(string noticeId, string contentRevision, CancellationToken cancellationToken = default)
        => InvokeAsync("present_guard_notice",
                       new { notice_id = noticeId, content_revision = contentRevision }, cancellationToken);

    public Task<JsonElement> GetReferralAsync(CancellationToken cancellationToken = default)
        => InvokeAsync("get_referral", EmptyParams, cancellationToken);

    /// <summary>Returns a 7-row page of daily earnings. A negative offset is
    /// treated as zero.</summary>
    public Task<JsonElement> ListDaysAsync(int offset, string tz, CancellationToken cancellationToken = default)
        => InvokeAsync("list_days", new HistoryParams
        {
            Limit = DaysPageSize,
            Offset = Math.Max(0, offset),
            Tz = tz
        }, cancellationToken);

    /// <summary>Returns up to 15 transactions per page. A negative offset is
    /// treated as zero.</summary>
    public Task<JsonElement> ListTransactionsAsync(int offset, string tz, CancellationToken cancellationToken = default)
        => InvokeAsync("list_transactions", new HistoryParams
        {
            Limit = TransactionsPageSize,
            Offset = Math.Max(0, offset),
            Tz = tz
        }, cancellationToken);

    /// <summary>
    /// A null destination is left out of the parameters.
    /// </summary>
    public Task<JsonElement> RequestPayoutAsync(string method, string? destination,
        CancellationToken cancellationToken = default)
        => InvokeAsync("request_payout", new PayoutParams
        {
            Method = method,
            Destination = destination
        }, cancellationToken, PayoutOperationTimeout, PayoutRequestTimeout);

    private async Task<JsonElement> InvokeAsync(string action, object actionParams,
        CancellationToken cancellationToken, TimeSpan? operationTimeout = null, TimeSpan? requestTimeout = null)
    {
        // Linked to the caller's token, so either the caller or the timeout cancels the call.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(operationTimeout ?? OperationTimeout);
        var ct = cts.Token;
        // Token retrieval counts against the same deadline as the request.
        var token = await _auth.GetValidTokenAsync(ct).ConfigureAwait(false);
        // A new client per call, carrying only this call's token.
        var api = new APIClient();
        api.SetAccessToken(token);
        // requestTimeout is null for every action except payout, leaving that limit to
        // PostDashboardActionAsync.
        return await api.PostDashboardActionAsync(action, actionParams, ct, requestTimeout)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Attributes give the snake_case wire names, and System.Text.Json omits null tz or destination
    /// values when writing.
    /// </summary>
    private sealed record DashboardParams
    {
        [JsonPropertyName("include_communications")] public bool IncludeCommunications { get; init; }
        [JsonPropertyName("tz"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Tz { get; init; }
    }

    private sealed record HistoryParams
    {
        [JsonPropertyName("limit")] public int Limit { get; init; }
        [JsonPropertyName("offset")] public int Offset { get; init; }
        [JsonPropertyName("tz"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Tz { get; init; }
    }

    private sealed record PayoutParams
    {
        [JsonPropertyName("method")] public string Method { get; init; } = "";
        [JsonPropertyName("destination"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Destination { get; init; }
    }
}
