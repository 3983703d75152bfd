namespace midaLio
{
    /// <summary>
    /// An entry of MessageResponse's "messages" list; nothing reads its contents.
    /// </summary>
    internal sealed class ApiMessage
    {
    }
}
