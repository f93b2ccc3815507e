namespace Model
{
    /// <summary>
    /// The Result part of the server's reply.
    /// </summary>
    public class CsSuccess
    {
        public bool Success { get; set; }
    }
}
