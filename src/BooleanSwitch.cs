using System;
using System.Reflection;

namespace GalveTix.CalbeMex
{
	/// <summary>
	/// A boolean command line switch
	/// </summary>
	public class BooleanSwitch : CommandSwitch
	{

		#region Attribute/Property constructors and initialisers.

		/// <summary>
		/// Create a command switch from an attribute.
		/// </summary>

		public BooleanSwitch(CommandLineSwitchAttribute switchAttribute, object clientObject, PropertyInfo clientPropertyInfo)
			: base(switchAttribute, clientObject, clientPropertyInfo)
		{
			initialise();
		}

		/// <summary>
		/// Create a command switch from attribute parameters.
		/// </summary>
		public BooleanSwitch(string name, string description, bool p_Documented, object clientObject, PropertyInfo clientPropertyInfo)
			: base(name, description, p_Documented, clientObject, clientPropertyInfo)
		{
			initialise();
		}

		/// <summary>
		/// Perform common setup operations.
		/// </summary>
		private void initialise()
		{
			// The value is a run of non-blank characters that cannot start with '-' or '/', so a
			// following switch is never taken as this switch's value. It may also be empty.
			valuePattern = ")(?<value>((?!-|/)(\\S+)){0,1})";
			// Stays false unless the switch appears on the command line.
			switchValue = false;
			typeName = "true/false";
		}

		#endregion

		#region Implement/Override CommandSwitch Methods and Properties

		/// <summary>
		/// Parse a string for the boolean value of the switch.
		/// </summary>
		/// <param name="value">The string to be parsed. Values of true/yes/on/enable/1 or
		/// false/no/off/disable/0 are accepted (not case sensitive). If empty the switch
		/// is set to true.</param>
		/// <returns>Return false to indicate that the switch was set with out using the 
		/// value pattern to grab the matching value from the command line. In this case the next
		/// switch name is the value of this one.</returns>
		public override bool ParseValue(string value)
		{

			// The value must not be null, because ToLower would throw NullReferenceException.
			switch (value.ToLower())
			{
				case "true":
				case "yes":
                case "on":
                case "enable":
                case "1":
					Value = true;
					break;
				case "false":
				case "no":
                case "off":
                case "disable":
                case "0":
					Value = false;
					break;
                // A bare switch with no value turns the option on.
                case "":
					Value = true;
					break;

				// Unknown words are rejected rather than read as false.
				default:
					throw new System.ArgumentException("Boolean switch does not recognise \"" + value + "\"");
			}

			return false;
		}


		/// <summary>
		/// Retrieve/set the value of the switch as a bool.
		/// </summary>
		public bool BoolValue { get { return (bool)Value; } set { Value = value; } }
		#endregion
	}
}
