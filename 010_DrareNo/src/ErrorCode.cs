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
        NoError = None,
        none = None,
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
        // the older framework (012) and the SkyDrive connector (006)
        Invalid_Command,
        Missing_File,
        Invalid_File,
        Obsolete_File,
        Invalid_Xml,
        File_Not_Found,
        Unauthorized,
        UnknownServer,
        CreateObjectError,
        SoftwareKeyMissing,
        InvalidExpression
    }
}
