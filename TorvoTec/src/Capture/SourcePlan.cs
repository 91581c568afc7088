/*
 * Holds a source string together with the reason text for its plan.
 */
namespace TorvoTec.Capture;

internal readonly record struct SourcePlan(string Source, string PlanReason);
