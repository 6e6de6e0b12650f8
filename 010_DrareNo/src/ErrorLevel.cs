namespace DrareNo
{
    /// <summary>
    /// Severity of an error; Logger traces a level at 3 - level (Critical always, Debug as verbose).
    /// </summary>
    public enum ErrorLevel
    {
        None = -2,
        Debug = -1,
        Info = 0,
        Warning = 1,
        eWarning = Warning,
        Error = 2,
        Critical = 3,
        CRITICAL = Critical,
        Undefined = None,
        Success = Info,
        none = None,
        OK = Info,
        ERROR = Error
    }
}
