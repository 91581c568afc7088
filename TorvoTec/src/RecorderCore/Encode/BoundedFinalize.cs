/*
 * Runs a drain step on the thread pool and waits at most the timeout, then reports Ok, Wedged or
 * Error; by default the step ends the sink writer's segment and then finalizes it.
 */
using System;
using System.Threading.Tasks;
using Vortice.MediaFoundation;

namespace TorvoTec.RecorderCore.Encode;

internal static class BoundedFinalize
{
    public static BoundedFinalizeOutcome Drain(
        IMFSinkWriter writer,
        int streamIndex,
        TimeSpan timeout,
        out Exception? error)
        => Drain(() =>
        {
            writer.NotifyEndOfSegment(streamIndex);
            writer.Finalize();
        }, timeout, out error);

    internal static BoundedFinalizeOutcome Drain(
        Action drainBody,
        TimeSpan timeout,
        out Exception? error)
    {
        error = null;
        var task = Task.Run(drainBody);
        try
        {
            // On Wedged the body is not cancelled and keeps running in the background, and error
            // stays null.
            return task.Wait(timeout) ? BoundedFinalizeOutcome.Ok : BoundedFinalizeOutcome.Wedged;
        }
        catch (Exception ex)
        {
            // Wait wraps a faulting body's exception in an AggregateException, so the first inner
            // exception is unwrapped to give callers the body's own exception.
            error = ex is AggregateException { InnerException: { } inner } ? inner : ex;
            return BoundedFinalizeOutcome.Error;
        }
    }
}
