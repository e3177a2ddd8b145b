using System;
using System.Reflection;

namespace GalveTix.CalbeMex
{

	/// <summary>
	/// A command line switch with an integer value
	/// </summary>
	public class IntSwitch : CommandSwitch
	{
		#region Attribute/Property Constructors and initialisers
		/// <summary>
		/// Create a command switch from an attribute.
		/// </summary>

		public IntSwitch(CommandLineSwitchAttribute switchAttribute, object clientObject, PropertyInfo clientPropertyInfo)
			: base(switchAttribute, clientObject, clientPropertyInfo)
		{
			initialise();
		}

		/// <summary>
		/// Create a command switch from attribute parameters.
		/// </summary>
		public IntSwitch(string name, string description, bool p_Documented, object clientObject, PropertyInfo clientPropertyInfo)
			: base(name, description, p_Documented, clientObject, clientPropertyInfo)
		{
			initialise();
		}

		/// <summary>
		/// Perform common setup operations.
		/// </summary>
		private void initialise()
		{
			// The value is the next run of non-whitespace, with no quote handling.
			valuePattern = ")((?<value>\\S+))";
			// The switch keeps 0 when it is absent from the command line.
			Value = 0;
			typeName = "Integer";
		}
		#endregion


		#region Implement/Override CommandSwitch methods and Properties
		/// <summary>
		/// Parse a string for the integer value of the switch.
		/// </summary>
		public override bool ParseValue(string value)
		{
			try
			{
				// Empty text, decimals, and numbers outside the Int32 range all fail here and are
				// rethrown as SwitchParsingException naming the switch.
				Value = Int32.Parse(value);
			}
			catch (Exception ex)
			{
				throw new SwitchParsingException("Unable to parse value \"" + value + "\" for integer switch " + Name, ex);
			}
			return true;
		}

		/// <summary>
		/// Retrieve/set the value of the switch as an integer.
		/// </summary>
		public int IntValue { get { return (int)Value; } set { Value = value; } }
		#endregion

	}
}
