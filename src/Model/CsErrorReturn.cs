namespace Model
{
    /// <summary>
    /// The server's reply to an operation: its error, null when none, and its Result part.
    /// </summary>
    public class CsErrorReturn
    {
        public string Error { get; set; }
        public object Result { get; set; }
    }
}
