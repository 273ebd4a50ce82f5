/*
 * Switches a recording to a newly scanned order only in Shipping or Return workflows while
 * recording, and only when both codes are non-blank and differ.
 */
using ObriVan.Core.Models;

namespace ObriVan.Core.Services;

public static class SequentialOrderRecordingPolicy
{
    public static bool ShouldSwitch(
        CameraMode cameraMode,
        WorkflowMode workflowMode,
        bool isRecording,
        string? currentOrder,
        string? scannedOrder)
    {
        if (workflowMode is not (WorkflowMode.Shipping or WorkflowMode.Return) || !isRecording)
            return false;

        // Because the codes are trimmed and compared ignoring case, ' A12 ' and 'a12' count as one
        // order, so no switch happens.
        var current = currentOrder?.Trim();
        var scanned = scannedOrder?.Trim();
        return !string.IsNullOrWhiteSpace(current)
            && !string.IsNullOrWhiteSpace(scanned)
            && !string.Equals(current, scanned, StringComparison.OrdinalIgnoreCase);
    }
}
