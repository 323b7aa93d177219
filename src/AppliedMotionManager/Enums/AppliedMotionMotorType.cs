namespace AppliedMotionManager.Enums
{
    /// <summary>
    /// Represents the supported applied motion motors.
    /// </summary>
    public enum AppliedMotionMotorType
    {
        /// <summary>
        /// The only value. The descriptor stores it under the MotorType key.
        /// </summary>
        TSM23X3BIP
    }
}
