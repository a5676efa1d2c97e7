namespace Westwind.WebConnection
{
    /// <summary>
    /// Marks one back-end server instance in a pool. Nothing calls through it, so it has no members.
    /// </summary>
    public interface IServerInstance
    {
    }
}
