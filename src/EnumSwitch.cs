/*
 * Binds an enum-typed property to a switch that requires a value word. The word is parsed
 * case-insensitively into a member of that enum. The switch starts out holding the first value
 * that Enum.GetValues returns for the type.
 */
using System;
using System.Reflection;

namespace GalveTix.CalbeMex
{
	/// <summary>
	/// Summary description for EnumSwitch.
	/// </summary>
	public class EnumSwitch : CommandSwitch
	{
		protected Type enumType;


		public EnumSwitch(CommandLineSwitchAttribute switchAttribute, Type type, object clientObject, PropertyInfo clientPropertyInfo)
			: base(switchAttribute, clientObject, clientPropertyInfo)
		{
			initialise(type);
		}

		public EnumSwitch(string name, string description, bool p_Documented, Type type, object clientObject, PropertyInfo clientPropertyInfo)
			: base(name, description, p_Documented, clientObject, clientPropertyInfo)
		{
			initialise(type);
		}

		private void initialise(Type type)
		{
			enumType = type;
			//take the first enumeration as default enumeration
			switchValue = Enum.GetValues(type).GetValue(0);
			// Unlike StringSwitch, the value here is required. It is either the shortest text
			// between double quotes or a run of non-whitespace, and both forms are captured as
			// "value".
			valuePattern = @")" +            // closing match section
                           @"((?:"")(?<value>.+?)(?:"")|(?<value>\S+))";

			typeName = "Enum";
		}

		public override bool ParseValue(string value)
		{
			try
			{
				// For example, "red" matches a member named Red. An unknown name makes Enum.Parse
				// throw, and that error is rethrown wrapped with the switch name.
				Value = Enum.Parse(enumType, value, true);
			}
			catch (Exception ex)
			{
				throw new SwitchParsingException("Error parsing value \"" + value + "\" for enum switch " + Name, ex);
			}
			return true;
		}

		public string[] Enumerations
		{
			get
			{
				return Enum.GetNames(enumType);
			}
		}
	}
}
