namespace TorvoTec.Input;

/// <summary>
/// プライバシーヘッダに載せる入力焦点コンテキスト。
/// </summary>
public sealed record PrivacyContext(
    string Type,
    string Detail,
    string ExeName,
    string WindowTitle,
    string AppName,
    int DisplayIndex,
    string BrowserUrl);
