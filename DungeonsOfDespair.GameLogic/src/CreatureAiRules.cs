/*
 * Holds creature AI distance settings with defaults, and rejects unsupported values when
 * validated.
 */
using System;

namespace DungeonsOfDespair.GameLogic;

public sealed record CreatureAiRules(
    int DetectionRange = 10,
    int DisengagementDistance = 10,
    int Version = 1)
{
    public void Validate()
    {
        // Bounds are inclusive: detection range 128 passes, 129 throws; only version 1 is
        // accepted.
        if (Version != 1 ||
            DetectionRange is < 1 or > 128 ||
            DisengagementDistance is < 1 or > 256)
        {
            throw new ArgumentException("Unsupported creature AI rules.");
        }
    }
}
