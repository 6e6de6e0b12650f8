using System;

namespace DrareNo
{
    /// <summary>
    /// Object to carry error message and code.
    /// </summary>
    public class ErrorMessage
    {
        /// <summary>
        /// Message was send when there is an error.
        /// </summary>
        public string Text = "";
        /// <summary>
        /// Error code to catch UI message.
        /// </summary>
        public ErrorCode Code;

        /// <summary>
        /// Level is the only field without a Get method, so callers read it directly.
        /// </summary>
        public ErrorLevel Level;
        /// <summary>
        /// Starts empty, like Text, so GetMessage returns null only if a caller assigns null.
        /// </summary>
        public string Message = "";
	/// <summary>
	/// May stay null. GetException returns it as is.
	/// </summary>
	public System.Exception Exception;



        /// <summary>
        /// Get the error code
        /// </summary>
        /// <return>
        /// ErrorCode instance of current Error Message
        /// </return>
        public ErrorCode GetCode() {
		return this.Code;
	}


        /// <summary>
        /// Get the text message
        /// </summary>
        /// <return>
        /// text message of current Error Message
        /// </return>
        public string GetText() {
		return this.Text;
	}

        /// <summary>
        /// Get the message
        /// </summary>
        /// <return>
        /// message of current Error Message
        /// </return>
        public string GetMessage() {
		return this.Message;
	}


        /// <summary>
        /// Get the exception
        /// </summary>
        /// <return>
        /// exception of current Error Message
        /// </return>
        public System.Exception GetException() {
		return this.Exception;
	}
    }
}
