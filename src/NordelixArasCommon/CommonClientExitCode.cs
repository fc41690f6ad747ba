namespace NordelixArasCommon
{
    /// <summary>
    /// Results of SoapClient: an error and a failed item check both give 2; the four exceptions
    /// shown in a message box give -21 to -24.
    /// </summary>
    public enum CommonClientExitCode
    {
        Success = 0,
        Error = 2,
        CheckItemException = 2,
        ObjectDisposedException = -21,
        SecurityException = -22,
        IOException = -23,
        UnauthorizedAccessException = -24
    }
}
