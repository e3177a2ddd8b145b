/*
 * Exception thrown when a switch value cannot be parsed; EnumSwitch wraps Enum.Parse failures in
 * it.
 */
using System;

namespace GalveTix.CalbeMex
{
	/// <summary>
	/// Summary description for SwitchParsingException.
	/// </summary>
	public class SwitchParsingException : Exception
	{
		public SwitchParsingException()
		{ }

		public SwitchParsingException(string message) : base(message)
		{ }

		public SwitchParsingException(string message, Exception innerException)
			: base(message, innerException)
		{ }
	}
}
