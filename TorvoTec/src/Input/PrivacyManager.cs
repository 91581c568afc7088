/*
 * Decides whether the screen should be masked for privacy, from the foreground window,
 * secure-field focus, camera use, capture contention and a masking policy. The change methods
 * (camera, contention, foreground, title, secure field, policy) store their input under _sync and
 * re-evaluate. Only a flip between private and not private becomes a Transition. The transition is
 * queued while _dispatchLock is still held, and a single background consumer then raises
 * OnPrivacyStart or OnPrivacyEnd. Prime and PrimeCaptureContention set state directly and return
 * the result without raising any event, so later changes are compared against that primed state.
 */
using TorvoTec.Hardware;
using TorvoTec.Sync;
using System.Collections.Concurrent;

namespace TorvoTec.Input;

public sealed class PrivacyManager : IDisposable
{
    /// <summary>
    /// Entering transitions carry only StartContext, and leaving transitions carry only EndContext.
    /// </summary>
    private sealed record Transition(bool Entering, PrivacyContext? StartContext, PrivacyContext? EndContext);

    /// <summary>
    /// Exe names compared case-insensitively, so "torvotec.EXE" also counts as the app itself.
    /// </summary>
    private static readonly HashSet<string> SelfAppExes = new(StringComparer.OrdinalIgnoreCase)
    {
        "TorvoTec.exe"
    };

    /// <summary>
    /// Windows lock and logon shells; while one is in front, the screen is treated as private.
    /// </summary>
    private static readonly HashSet<string> LockShellExes = new(StringComparer.OrdinalIgnoreCase)
    {
        "LockApp.exe",
        "LogonUI.exe"
    };

    /// <summary>
    /// Guards every piece of foreground and policy state below, plus _inPrivacy and
    /// _currentContext.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Held by each change method around both evaluation and enqueueing, so queue order matches the
    /// order in which transitions were decided.
    /// </summary>
    private readonly object _dispatchLock = new();
    private readonly BlockingCollection<Transition> _transitions = new();
    /// <summary>
    /// 0 until the first transition starts the consumer task; Interlocked.Exchange flips it to 1 so
    /// only one consumer is started.
    /// </summary>
    private int _consumerStarted;

    private string _currentExeName = "unknown.exe";
    private string _currentAppName = "Unknown";
    private string _currentWindowTitle = "";
    private string? _currentBrowserUrl;
    private int _currentDisplayIndex;

    private bool _isSecureFieldFocused;
    private bool _isCameraActive;
    private bool _isCaptureContended;
    private bool _inPrivacy;
    private PrivacyContext? _currentContext;
    private DesktopMaskingPolicy _policy = new();

    public Action<PrivacyContext>? OnPrivacyStart;
    public Action<PrivacyContext>? OnPrivacyEnd;

    /// <summary>
    /// Stores a full snapshot and returns the matching context, or null. It does not enqueue a
    /// transition, so no start event fires for a state that is already private at prime time.
    /// </summary>
    public PrivacyContext? Prime(ForegroundWindowInfo info, bool isSecureFieldFocused, bool isCameraActive = false, bool isCaptureContended = false)
    {
        lock (_sync)
        {
            _currentExeName = info.ExeName;
            _currentAppName = info.AppName;
            _currentWindowTitle = info.WindowTitle;
            _currentBrowserUrl = info.BrowserUrl;
            _currentDisplayIndex = info.DisplayIndex;
            _isSecureFieldFocused = isSecureFieldFocused;
            _isCameraActive = isCameraActive;
            _isCaptureContended = isCaptureContended;
            var context = MatchSensitiveContextLocked(true);
            _inPrivacy = context is not null;
            _currentContext = context;
            return context;
        }
    }

    /// <summary>
    /// Passing false only clears the flag and returns null; it leaves _inPrivacy and
    /// _currentContext as they were.
    /// </summary>
    public PrivacyContext? PrimeCaptureContention(bool isCaptureContended)
    {
        lock (_sync)
        {
            _isCaptureContended = isCaptureContended;
            if (!isCaptureContended) return null;

            var context = CaptureContentionContextLocked();
            _inPrivacy = true;
            _currentContext = context;
            return context;
        }
    }

    /// <summary>The context holding the screen private now, or null while nothing does.</summary>
    public PrivacyContext? CurrentContext
    {
        get { lock (_sync) { return _inPrivacy ? _currentContext : null; } }
    }

    /// <summary>The masking policy in force, normalized.</summary>
    public DesktopMaskingPolicy Policy
    {
        get { lock (_sync) { return _policy; } }
    }

    /// <summary>
    /// Reads the last stored exe name, so it reflects the most recent prime or foreground update,
    /// not a live query.
    /// </summary>
    public bool LastKnownExeIsLockShell
    {
        get { lock (_sync) { return LockShellExes.Contains(_currentExeName); } }
    }

    public void CameraActiveChanged(bool isActive)
    {
        lock (_dispatchLock)
        {
            Transition? transition;
            lock (_sync)
            {
                _isCameraActive = isActive;
                transition = EvaluateLocked();
            }

            FireTransition(transition);
        }
    }

    public void CaptureContentionChanged(bool isContended)
    {
        lock (_dispatchLock)
        {
            Transition? transition;
            lock (_sync)
            {
                _isCaptureContended = isContended;
                transition = EvaluateLocked();
            }

            FireTransition(transition);
        }
    }

    /// <summary>
    /// A new foreground window clears secure-field focus; a later SecureFieldChanged must set it
    /// again.
    /// </summary>
    public void UpdateForeground(ForegroundWindowInfo info)
    {
        lock (_dispatchLock)
        {
            Transition? transition;
            lock (_sync)
            {
                _currentExeName = info.ExeName;
                _currentAppName = info.AppName;
                _currentWindowTitle = info.WindowTitle;
                _currentBrowserUrl = info.BrowserUrl;
                _currentDisplayIndex = info.DisplayIndex;
                _isSecureFieldFocused = false;
                transition = EvaluateLocked();
            }

            FireTransition(transition);
        }
    }

    /// <summary>
    /// Unlike UpdateForeground, keeps the secure-field flag, since a title change does not move
    /// focus.
    /// </summary>
    public void TitleDidChange(ForegroundWindowInfo info)
    {
        lock (_dispatchLock)
        {
            Transition? transition;
            lock (_sync)
            {
                _currentExeName = info.ExeName;
                _currentAppName = info.AppName;
                _currentWindowTitle = info.WindowTitle;
                _currentBrowserUrl = info.BrowserUrl;
                _currentDisplayIndex = info.DisplayIndex;
                transition = EvaluateLocked();
            }

            FireTransition(transition);
        }
    }

    public void SecureFieldChanged(bool isSecure)
    {
        lock (_dispatchLock)
        {
            Transition? transition;
            lock (_sync)
            {
                _isSecureFieldFocused = isSecure;
                transition = EvaluateLocked();
            }

            FireTransition(transition);
        }
    }

    public void ApplyPolicy(DesktopMaskingPolicy policy)
    {
        lock (_dispatchLock)
        {
            Transition? transition;
            lock (_sync)
            {
                // The policy is normalized before it is stored, so the matching below reads the
                // normalized lists and flags.
                _policy = policy.Normalize();
                transition = EvaluateLocked();
            }

            FireTransition(transition);
        }
    }

    /// <summary>
    /// Only private/not-private flips produce a Transition. While the screen stays private, a
    /// different reason (for example password_field becoming camera) just replaces _currentContext
    /// and raises nothing.
    /// </summary>
    private Transition? EvaluateLocked()
    {
        var context = MatchSensitiveContextLocked(true);
        bool isNowPrivate = context is not null;

        if (isNowPrivate && !_inPrivacy)
        {
            _inPrivacy = true;
            _currentContext = context;
            return new Transition(true, context, null);
        }

        if (!isNowPrivate && _inPrivacy)
        {
            _inPrivacy = false;
            // If no context was recorded, an "unknown" end context is built from the current
            // window fields, so OnPrivacyEnd still receives a non-null value.
            var endContext = _currentContext ?? new PrivacyContext(
                "unknown",
                null,
                _currentExeName,
                _currentWindowTitle,
                _currentAppName,
                _currentDisplayIndex,
                _currentBrowserUrl);
            _currentContext = null;
            return new Transition(false, null, endContext);
        }

        if (isNowPrivate) _currentContext = context;
        return null;
    }

    /// <summary>
    /// Checks run in priority order and the first match wins: contention, lock shell, self app,
    /// blocked app, password field, browser title keywords, camera.
    /// </summary>
    private PrivacyContext? MatchSensitiveContextLocked(bool includeLockShell = false)
    {
        // Contention overrides every other rule, including lock-shell and policy matches.
        if (_isCaptureContended)
        {
            return CaptureContentionContextLocked();
        }

        if (includeLockShell && LockShellExes.Contains(_currentExeName))
        {
            return new PrivacyContext(
                "os_lock_screen",
                _currentAppName,
                _currentExeName,
                _currentWindowTitle,
                _currentAppName,
                _currentDisplayIndex,
                _currentBrowserUrl);
        }

        if (_policy.MaskSelfApp && SelfAppExes.Contains(_currentExeName))
        {
            return new PrivacyContext("self_app", _currentAppName, _currentExeName, _currentWindowTitle, _currentAppName, _currentDisplayIndex, _currentBrowserUrl);
        }

        // An allowed app skips the blocked-app and browser-title checks. Lock shell, self app,
        // password field and camera still mask it.
        bool isAllowed = _policy.AllowedApps.Any(app => MatchesPolicyApp(app, _currentExeName, _currentAppName));
        if (!isAllowed)
        {
            // FirstOrDefault yields null when nothing matches, which the whitespace test below
            // treats as no match.
            var matchedBlockedApp = _policy.BlockedApps.FirstOrDefault(app => MatchesPolicyApp(app, _currentExeName, _currentAppName));
            if (!string.IsNullOrWhiteSpace(matchedBlockedApp))
            {
                return new PrivacyContext(
                    "policy_blocked_app",
                    matchedBlockedApp,
                    _currentExeName,
                    _currentWindowTitle,
                    _currentAppName,
                    _currentDisplayIndex,
                    _currentBrowserUrl);
            }
        }

        if (_policy.MaskPasswordFields && _isSecureFieldFocused)
        {
            return new PrivacyContext("password_field", null, _currentExeName, _currentWindowTitle, _currentAppName, _currentDisplayIndex, _currentBrowserUrl);
        }

        // Title keywords are only checked for browser exes with a non-blank title, and only
        // against the cleaned page title.
        bool isBrowserExe = BrowserCatalog.IsBrowserExe(_currentExeName);
        if (!isAllowed && isBrowserExe && !string.IsNullOrWhiteSpace(_currentWindowTitle))
        {
            var pageTitle = BrowserCatalog.CleanPageTitle(_currentWindowTitle);
            // Sensitive keywords are checked before excluded ones, so a title containing both
            // reports the sensitive keyword.
            var matchedKeyword = _policy.SensitiveBrowserTitleKeywords.FirstOrDefault(keyword =>
                !string.IsNullOrWhiteSpace(keyword)
                && pageTitle.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            if (matchedKeyword is not null)
            {
                return new PrivacyContext(
                    "policy_sensitive_browser_title_keyword",
                    matchedKeyword,
                    _currentExeName,
                    _currentWindowTitle,
                    _currentAppName,
                    _currentDisplayIndex,
                    _currentBrowserUrl);
            }

            var matchedExcludedKeyword = _policy.ExcludedBrowserTitleKeywords.FirstOrDefault(keyword =>
                !string.IsNullOrWhiteSpace(keyword)
                && pageTitle.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            if (matchedExcludedKeyword is not null)
            {
                return new PrivacyContext(
                    "policy_excluded_browser_title_keyword",
                    matchedExcludedKeyword,
                    _currentExeName,
                    _currentWindowTitle,
                    _currentAppName,
                    _currentDisplayIndex,
                    _currentBrowserUrl);
            }
        }

        if (_policy.MaskCamera && _isCameraActive)
        {
            return new PrivacyContext("camera", null, _currentExeName, _currentWindowTitle, _currentAppName, _currentDisplayIndex, _currentBrowserUrl);
        }

        return null;
    }

    /// <summary>
    /// Exe, title and app are blanked and the URL is null; only the display index is kept from the
    /// current window.
    /// </summary>
    private PrivacyContext CaptureContentionContextLocked()
    {
        return new PrivacyContext(
            "capture_contention",
            null,
            "",
            "",
            "",
            _currentDisplayIndex,
            null);
    }

    /// <summary>
    /// Matches on equality or substring, case-insensitively, against exe or app name; for example,
    /// policy "chrome" matches exe "chrome.exe". Blank policy entries never match.
    /// </summary>
    private static bool MatchesPolicyApp(string policyApp, string exeName, string appName)
    {
        if (string.IsNullOrWhiteSpace(policyApp)) return false;
        return string.Equals(policyApp, exeName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(policyApp, appName, StringComparison.OrdinalIgnoreCase)
            || exeName.Contains(policyApp, StringComparison.OrdinalIgnoreCase)
            || appName.Contains(policyApp, StringComparison.OrdinalIgnoreCase);
    }

    private void FireTransition(Transition? transition)
    {
        // A null transition means no flip happened, so nothing is queued and the consumer is not
        // started.
        if (transition is null) return;

        if (Interlocked.Exchange(ref _consumerStarted, 1) == 0)
        {
            // LongRunning gives the blocking consumer loop its own thread instead of tying up a
            // pool thread.
            Task.Factory.StartNew(
                DispatchTransitions,
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }

        try
        {
            // After Dispose has called CompleteAdding, Add throws InvalidOperationException; the
            // catch drops the transition silently.
            _transitions.Add(transition);
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void DispatchTransitions()
    {
        // One consumer reads a FIFO queue, so handlers run one at a time off the caller's thread,
        // and start and end events arrive in the order they were decided.
        // A handler that throws is logged, so later transitions are still dispatched.
        foreach (var transition in _transitions.GetConsumingEnumerable())
        {
            try
            {
                // A transition missing the context for its direction raises nothing.
                if (transition.Entering && transition.StartContext is not null)
                {
                    OnPrivacyStart?.Invoke(transition.StartContext);
                }
                else if (!transition.Entering && transition.EndContext is not null)
                {
                    OnPrivacyEnd?.Invoke(transition.EndContext);
                }
            }
            catch (Exception ex)
            {
                // Logs a summary of the exception and the method name, then the loop continues
                // with the next queued transition.
                IxvetoLog.Recording(
                    "privacy transition handler failed: " + IxvetoLog.ExceptionSummary(ex),
                    nameof(DispatchTransitions));
            }
        }
    }

    public void Dispose()
    {
        // Stops new transitions from being added; the consumer loop, if started, drains what is
        // queued and then ends.
        _transitions.CompleteAdding();
    }
}
