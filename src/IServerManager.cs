namespace Westwind.WebConnection
{
    /// <summary>
    /// Marks a manager of back-end server instances. Nothing calls through it, so it has no members.
    /// </summary>
    public interface IServerManager
    {
    }
}
