/*
 * Carries the new auth state; other fields default to null or false.
 */
using System.Text.Json;

namespace TorvoTec.Auth;

public record AuthStateChangedEventArgs(
    AuthState State,
    UserSessionSummary? Session = null,
    JsonElement? Notice = null,
    string? LinkedEmail = null,
    bool EnteredBan = false);
