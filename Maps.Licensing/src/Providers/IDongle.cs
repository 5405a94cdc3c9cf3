namespace Maps.Licensing.Providers
{
    /// <summary>
    /// Provide a common interface for ML3 Bprotected and Mineralogy Bprotected licencing. 
    /// </summary>
    internal interface IDongle
    {
        /// <summary>
        /// Gets a value indicating whether this instance is dongle present.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is dongle present; otherwise, <c>false</c>.
        /// </value>
        bool IsDonglePresent { get; }
    }
}
