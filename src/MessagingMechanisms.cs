namespace Westwind.WebConnection
{
    /// <summary>
    /// How a handled request is passed to the back-end application server.
    /// </summary>
    public enum MessagingMechanisms
    {
        File,
        Com,
        SingleInstanceCom
    }
}
