/*
 * Exposes the error record kept in the shared Config: GetLastError returns it, and ClearLastError
 * replaces it with a new ErrorMessage.
 */
namespace DrareNo
{
    public abstract class BaseApi
    {
        internal abstract Config Config { get; }

        public abstract bool SetParameter(string label, string value);

        #region Extra Methods

        public ErrorMessage GetLastError()
        {
            return Config.Error;
        }

        public void ClearLastError()
        {
            Config.Error = new ErrorMessage();
        }

        #endregion Extra Methods
    }
}
