namespace ShieldSledding;

/// <summary>
/// Pure timing rules for arming and expiring a sled ride.
/// </summary>
internal static class SledActivation {
    /// <summary>
    /// Both flags must be false to count as airborne, so either ground signal cancels it.
    /// </summary>
    internal static bool IsAirborne(bool onGround, bool groundContact) {
        return !onGround && !groundContact;
    }

    /// <summary>
    /// The request counts only while its buffer window is open; equality with the buffer time still
    /// arms.
    /// </summary>
    internal static bool CanArm(bool airborne, bool requested, float now, float inputBufferedUntil) {
        return airborne && requested && now <= inputBufferedUntil;
    }

    internal static bool ShouldExpire(bool grounded, float now, float armedUntil) {
        return grounded && now > armedUntil;
    }
}
