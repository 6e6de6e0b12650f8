namespace ECMConnectors
{
    /// <summary>
    /// Error of an export, carrying the connector's last error.
    /// </summary>
    public class Exception : System.Exception
    {
        /// <summary>
        /// The connector's error as GetLastError gave it.
        /// </summary>
        public DrareNo.ErrorMessage Error { get; }

        public Exception(DrareNo.ErrorMessage error)
            : base(error == null ? null : error.Text + ": " + error.Message)
        {
            Error = error;
        }
    }
}
