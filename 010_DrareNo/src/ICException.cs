using System;
using System.Text;

namespace DrareNo {
	/// <summary>
	/// IRIS Connect specific exception.
	/// </summary>
	[Serializable]
	public sealed class ICException : Exception {
		/// <summary>
		/// Underlying error code.
		/// </summary>
		public ErrorCode Code;
		/// <summary>
		/// Underlying error level.
		/// </summary>
		public ErrorLevel Level;
		/// <summary>
		/// Short description of the error.
		/// </summary>
		public string Title;

		/// <summary>
		/// Create a new IRIS Connect error exception.
		/// </summary>
		/// <param name="code">The error code.</param>
		/// <param name="title">A short description of the error.</param>
		public ICException(ErrorCode code, string title) : this(code, title, string.Empty) { }

		/// <summary>
		/// Create a new IRIS Connect error exception.
		/// </summary>
		/// <param name="code">The error code.</param>
		/// <param name="title">A short description of the error.</param>
		/// <param name="message">The error message of the exception.</param>
		public ICException(ErrorCode code, string title, string message) : this(code, title, message, null) {}

		/// <summary>
		/// Create a new IRIS Connect error exception.
		/// </summary>
		/// <param name="level">The error level.</param>
		/// <param name="code">The error code.</param>
		/// <param name="title">A short description of the error.</param>
		public ICException(ErrorLevel level, ErrorCode code, string title) : this(level, code, title, string.Empty) { }

		/// <summary>
		/// Create a new IRIS Connect error exception.
		/// </summary>
		/// <param name="level">The error level.</param>
		/// <param name="code">The error code.</param>
		/// <param name="title">A short description of the error.</param>
		/// <param name="message">The error message of the exception.</param>
		public ICException(ErrorLevel level, ErrorCode code, string title, string message) : this(level, code, title, message, null) {}

		/// <summary>
		/// Create a new IRIS Connect error exception.
		/// </summary>
		/// <param name="code">The error code.</param>
		/// <param name="title">A short description of the error.</param>
		/// <param name="inner">The originating error exception.</param>
		public ICException(ErrorCode code, string title, Exception inner) : this(ErrorLevel.Critical, code, title, inner) { }

		/// <summary>
		/// Create a new IRIS Connect error exception.
		/// </summary>
		/// <param name="code">The error code.</param>
		/// <param name="title">A short description of the error.</param>
		/// <param name="message">The error message of the exception.</param>
		/// <param name="inner">The originating error exception.</param>
		public ICException(ErrorCode code, string title, string message, Exception inner) : this(ErrorLevel.Critical, code, title, message, inner) { }

		/// <summary>
		/// Create a new IRIS Connect error exception.
		/// </summary>
		/// <param name="level">The error level.</param>
		/// <param name="code">The error code.</param>
		/// <param name="title">A short description of the error.</param>
		/// <param name="inner">The originating error exception.</param>
		public ICException(ErrorLevel level, ErrorCode code, string title, Exception inner) : this(level, code, title, string.Empty, inner) { }

		/// <summary>
		/// Create a new IRIS Connect error exception.
		/// </summary>
		/// <param name="level">The error level.</param>
		/// <param name="code">The error code.</param>
		/// <param name="title">A short description of the error.</param>
		/// <param name="message">The error message of the exception.</param>
		/// <param name="inner">The originating error exception.</param>
		public ICException(ErrorLevel level, ErrorCode code, string title, string message, Exception inner) : base(message, inner) {
			// Every constructor ends here. Overloads without a level pass ErrorLevel.Critical, and
			// overloads without a message pass string.Empty. Message and InnerException are held
			// by the base class, so only these three fields are set here.
			Level = level;
			Code = code;
			Title = title;
		}

		/// <summary>
		/// Writes out the entire exception object as a readable string.
		/// </summary>
		/// <returns>The formatted string for the exception</returns>
		public override string ToString() {
			// Produces for example "DrareNo.ICException: (Critical) (None) Title: text". Unlike
			// the base ToString, it leaves out the inner exception and the stack trace. An empty
			// message leaves a trailing space after the colon.
			return new StringBuilder()
				.Append("DrareNo.ICException:")
				.Append($" ({Level})")
				.Append($" ({Code})")
				.Append($" {Title}:")
				.Append($" {Message}")
				.ToString();
		}
	}
}
