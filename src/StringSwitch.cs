/*
 * Binds a string property to a switch whose value is optional, starting from an empty string. A
 * parsed value, or null when none is given, is written through Value to the client property.
 */
namespace GalveTix.CalbeMex
{
	using System.Reflection;

	/// <summary>
	/// Summary description for StringSwitch.
	/// </summary>
	public class StringSwitch : CommandSwitch
	{
		public StringSwitch(CommandLineSwitchAttribute switchAttribute, object clientObject, PropertyInfo clientPropertyInfo)
			: base(switchAttribute, clientObject, clientPropertyInfo)
		{
			initialise();
		}

		public StringSwitch(string name, string description, bool p_Documented, object clientObject, PropertyInfo clientPropertyInfo)
			: base(name, description, p_Documented, clientObject, clientPropertyInfo)
		{
			initialise();
		}

		private void initialise()
		{
			// The trailing {0,1} lets a bare switch such as "/log" match with no value, which
			// passes null to ParseValue. A quoted value such as "/log \"a b\"" captures a b
			// without the quotes.
			valuePattern = @")" +            // closing match section
                           @"(((?:"")(?<value>.+?)(?:""))" +
                           @"|(?<value>\S+))" +  //do not include whitespaces
                           @"{0,1}"                   //zero or one occurence

                           ;
			switchValue = "";
			typeName = "<name>";
		}

		public override bool ParseValue(string value)
		{
			// The Value setter also sets used, so Explicit becomes true even when the value is
			// null.
			Value = value;
			return true;
		}

		public string StringValue
		{
			get
			{
				return (string)Value;
			}
			set
			{
				Value = value;
			}
		}

		public override void Validate()
		{
			if (FoundOnCommandLine == true)
			{
				if (StringValue == null)
				{
					// do nothing.
				}
				else if (StringValue == string.Empty)
				{
					// do nothing.
				}
			}
		}
	}
}
