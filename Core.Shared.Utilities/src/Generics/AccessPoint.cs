namespace Core.Shared.Utilities.Generics {
    /// <summary>
    /// Assists in retrieving the type used for resolution in an IOC container.
    /// </summary>
    public static class AccessPoint<T> {
        /// <summary>
        /// Gets or sets the instance of type T.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static T Instance { get; set; }
    }
}
