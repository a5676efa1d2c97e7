namespace Westwind.WebConnection
{
    /// <summary>
    /// How ComServerManager.GetServer picks a server from the pool.
    /// </summary>
    public enum ComServerLoadingModes
    {
        /// <summary>
        /// Starts after the last server that was handed out.
        /// </summary>
        RoundRobin,

        /// <summary>
        /// Takes the first free server, starting from the first one.
        /// </summary>
        LoadBased
    }
}
