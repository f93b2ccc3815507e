namespace Model
{
    /// <summary>
    /// The server's reply to a login: the session id, empty when the login is refused.
    /// </summary>
    public class CSIdu
    {
        public string Idu { get; set; }
    }
}
