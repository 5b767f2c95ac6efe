using System;

/// <summary>
/// Station and key LED states for IFrameSource.Configure; None is the empty set and the default
/// blink mask. Declared outside any namespace so it does not clash with DeviceProtocol.LockFlags.
/// </summary>
[Flags]
public enum LockFlags
{
    None = 0,
    Busy = 1,
    Idle = 2,
    Charging = 4,
    Linked = 8,
    Blink = 16
}
