/*
 * Holds one log record: a description, an OptionState severity defaulting to None and an optional
 * exception. All three are set in the constructor and can be read or replaced afterwards.
 */
using System;
using Options;

namespace Logging
{
	internal class LogEntry
	{
		private OptionState severity;

		private Exception exception;

		public string Description
		{
			get;
			set;
		}

		internal OptionState GetSeverity()
		{
			return this.severity;
		}

		internal void SetSeverity(OptionState e)
		{
			this.severity = e;
		}

		public Exception GetException()
		{
			return this.exception;
		}

		public void SetException(Exception e)
		{
			this.exception = e;
		}

		public LogEntry(string description, OptionState severity = OptionState.None, Exception exception = null)
		{
			this.Description = description;
			this.severity = severity;
			this.exception = exception;
		}
	}
}
