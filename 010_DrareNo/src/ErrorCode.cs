namespace DrareNo
{
    /// <summary>
    /// Error codes; the names are written to logs and JSON errors.
    /// </summary>
    public enum ErrorCode
    {
        None = 0,
        Ok = None,
        Success = None,
        Unknown,
        UnknownError,
        Exception,
        Internal,
        InternalError,
        External,
        FileNotFound,
        NotSupported,
        InvalidParameter,
        InvalidConnection,
        InvalidCredentials,
        InvalidResponse,
        AccessDenied,
        AlreadyExists,
        MissingConfiguration,
        BadOrExpiredToken,
        ICE_BADPARAMETER,
        ICE_INTERNALERROR,
        ICE_LOGINFAIL,
        ICE_ACCESSFAIL,
        eRobotAPIErr,
        eRobotParseErr,
        eNotInitializedErr,
        eObjectNotInitializedErr,
        eNotSupportedErr,
        eInvalidRegCodeErr,
        eInvalidObjectErr,
        eNoMatchingRuleErr,
        eNoFileErr,
        JsonNone,
        JsonGetFailed,
        JsonRequestFailed,
        // the IRIS Next connector (013); numbered apart from the blocks other connectors append
        OK = None,
        ERROR = 100,
        ERROR_ALREADY_EXISTS,
        ERROR_CONFLICT,
        ERROR_EXTERNAL,
        ERROR_INTERNAL,
        ERROR_INVALID_CONFIG,
        ERROR_INVALID_FORMAT,
        ERROR_INVALID_PARAMETER,
        ERROR_UNEXPECTED,
        ERROR_UNHANDLED,
        LOGIN_FAILURE,
        LOGIN_REJECTED
    }
}
