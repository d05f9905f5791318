namespace Lambda.FenmeLix.NavMeshGenerator;

/// <summary>
/// Navigation area attribute flags (nav file version 16, CS:GO).
/// </summary>
[Flags]
public enum NavAttributes
{
    None = 0,
    /// <summary>
    /// Only the crouch flag is defined here; combine values as bit flags.
    /// </summary>
    Crouch = 0x00000001,
}

/// <summary>Direction constants used by nav connections and ladders.</summary>
public enum NavDir
{
    /// <summary>
    /// Values 0-3 are stored numerically, so the order must not change.
    /// </summary>
    North = 0,
    East,
    South,
    West,
}

/// <summary>Ladder direction.</summary>
public enum LadderDir
{
    /// <summary>
    /// Stored as 0 and 1; keep the order.
    /// </summary>
    Up = 0,
    Down,
}
