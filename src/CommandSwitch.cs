using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Collections;

namespace GalveTix.CalbeMex
{
	/// <summary>
	/// Abstract class for all commmand line switches
	/// </summary>
	public abstract class CommandSwitch : ICommandSwitch
	{
		protected bool used = false;
		// the switch specified on the commandline
		protected string typeName;
		public bool foundOnCommandLine = false;

		private string name = "";
		private ArrayList aliases = new ArrayList();
		private string description = "";
		private bool documented = true;
			//whether we document the command lineswitch in the user findable help


		internal PropertyInfo clientPropertyInfo;
		protected object switchValue;
		internal object clientObject;

		//property taking and setting the value of type object
		public object Value
		{
			get
			{
				//use proptery on object, if there is one or use private member
				object ret;
				// GetGetMethod without arguments returns only a public getter; without one, or
				// without a client object, the cached switchValue is returned instead.
				MethodInfo getMethod = clientPropertyInfo.GetGetMethod();

				if (clientObject != null && getMethod != null)
				{
					ret = getMethod.Invoke(clientObject, null);
				}
				else
				{
					ret = switchValue;
				}

				return ret;
			}

			set
			{
				//set use proptery on object, if there is one or use private member
				MethodInfo setMethod = clientPropertyInfo.GetSetMethod();

				// The value goes to the client property only through a public setter, is always
				// cached in switchValue as well, and marks the switch as used even when set in
				// code rather than parsed.
				if (clientPropertyInfo != null && setMethod != null)
				{
					setMethod.Invoke(clientObject, new object[] { value });
				}
				switchValue = value;
				used = true;
			}
		}

		//property checking if there was a switch in the command line for this
		//command switch
		public bool Explicit
		{
			get
			{
				return used;
			}
		}

		//name of switch in the command line
		public string Name
		{
			get
			{
				return name;
			}
		}

		//description of switch
		public string Description
		{
			get
			{
				return description;
			}
		}

		//shall we document this switch?
		public bool Documented
		{
			get
			{
				return documented;
			}
		}

		public string[] Aliases
		{
			get
			{
				return (string[])aliases.ToArray(typeof(string));
			}
		}

		//return wheter switch accepts additional parameter
		//default behaviour: no additional parameter,
		//if you shall accept additional parameter, override in inheriting class
		public string TypeName
		{
			get
			{
				return typeName;
			}
		}
		public bool Used
		{
			get
			{
				return used;
			}
		}

		//return pattern of the additional parameter
		//used by parsing function built in this class
		protected string valuePattern = "";

		//construct des command switch, fill name and description with
		//values taken of attribute
		//value pattern default: no value, if there is an additional parameter
		//within switchattribute, redefine this!
		public CommandSwitch(CommandLineSwitchAttribute switchAttribute, object clientObject, PropertyInfo clientPropertyInfo)
		{
			// Name, description and aliases are read from the attribute once, here, so a resource
			// manager set later does not change this switch.
			this.initialise(switchAttribute.Name, switchAttribute.Description, switchAttribute.Documented,
				clientObject, clientPropertyInfo);

			foreach (string alias in switchAttribute.Aliases)
			{
				AddAlias(alias);
			}
		}

		public CommandSwitch(string name, string description, bool p_Documented, object clientObject, PropertyInfo clientPropertyInfo)
		{
			this.initialise(name, description, p_Documented, clientObject, clientPropertyInfo);
		}

		private void initialise(string name, string description, bool p_Documented, object clientObject, PropertyInfo clientPropertyInfo)
		{
			this.name = name;
			this.description = description;
			this.documented = p_Documented;
			this.clientObject = clientObject;
			this.clientPropertyInfo = clientPropertyInfo;
		}


		//utility function to examine property of object for attributes which are switches
		//build switches and return list of switches
		//main function to generate switch handler for programming
		public static CommandSwitch[] CreateCommandSwitchHandlers(object applicationSettingsObject)
		{
			//elements are of type CommandSwitch
			ArrayList switches = new ArrayList();


			//get type of object - the applicationSettings object and get all members of type
			//property below
			Type type = applicationSettingsObject.GetType();

			// GetMembers returns public members only, so only public properties can become
			// switches, and reflection does not promise declaration order.
			MemberInfo[] members = type.GetMembers();

			foreach (MemberInfo member in members)
			{
				//get all properties of settingsobject and cycle through their attributes
				//pick out those attributes marked as switches
				if (member is PropertyInfo)
				{
					object[] attribs = member.GetCustomAttributes(false);
					foreach (Attribute attrib in attribs)
					{
						//if attribute is one marked as switch, create appropriate handler
						//for switch and bind it to the attributes property
						if (attrib is CommandLineSwitchAttribute)
						{
							//handler object : CommandSwitch, handler is able to handle given attribute
							CommandSwitch cmdSwitch = NewSwitch(applicationSettingsObject, attrib as CommandLineSwitchAttribute, (PropertyInfo)member);
							switches.Add(cmdSwitch);

							//proceed with next propertyinfo
							break;
						}
					}
				}
			}

			//convert arraylist into an array: needed for go only with command switches
			return (CommandSwitch[])switches.ToArray(typeof(CommandSwitch));
		}

		//parse command line for existing switch, call correct parse function
		//return the rest of the command line after the parse session
		public string ParseNextSwitch(string commandLine)
		{
			//compose pattern
			string pattern = getPattern();
			//pattern ready

			Regex regexp = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
			// IgnoreCase lets "/DB" match a switch named "db"; ExplicitCapture keeps only the
			// named groups "switch" and "value".
			MatchCollection matches = regexp.Matches(commandLine);

			//check for matches
			foreach (Match match in matches)
			{
				// Stays null when the value group is missing or unmatched, which tells ParseValue
				// the switch carried no parameter.
				string theValue = null; //value to pass to parse for modification of client object

				if (match.Groups != null)
				{
					//check for switch existence and store flag as needed
					if (match.Groups["switch"] != null && match.Groups["switch"].Success)
					{
						//we found a match. MAtch is of type match, clearing the flack for FoundOnCommandLine must
						//be done AFTER the last command
						//in a series of multi command lines (which contain same commands!!!!)
						FoundOnCommandLine = true;
					}
					//get value - if there is one only
					if (match.Groups["value"] != null && match.Groups["value"].Success)
					{
						theValue = match.Groups["value"].Value;
					}
				}

				//call parse function, return value as success flag
				if (!ParseValue(theValue))
				{
					// Later occurrences are not parsed after a false return, yet the Replace below
					// still removes every occurrence from the returned command line.
					break;
				}
			}

			//cut parsed switches from command line and return as return value
			return regexp.Replace(commandLine, " ");
		}

		public bool FoundOnCommandLine
		{
			get
			{
				return foundOnCommandLine;
			}
			set
			{
				foundOnCommandLine = value;
			}
		}

		//test functions for control
		public virtual void Validate()
		{
		}

		//is called by the parse function and can be used to modify the values of the
		//client object or to do whatever needed when the switch is found
		//when value is not null, the switch specified a parameter
		//return value shows in parsesession of commandline whether we shall stop parsing
		//the command line or not
		//return true: proceed
		//false: stop
		public virtual bool ParseValue(string value)
		{
			// By default every occurrence is accepted and parsing continues.
			return true;
		}

		public void AddAlias(string alias)
		{
			this.aliases.Add(alias);
		}

		private string getPattern()
		{
			//check if value pattern is set
			if (valuePattern.Length == 0)
			{
				// Subclasses must set valuePattern; left empty, every parse attempt throws.
				throw new ArgumentException();
			}


			//command line separator are white space and ";" ":"
			//add commandswitch beginning indicators in given format ("/" or "-" or "--")
			//add commandswitches using their names
			string pattern = @"(\s+|^)(?<match>(-{1,2}|/)(?<switch>(" + Name;


			//add aliases here do not forget the "|"!!!	
			foreach (string myAlias in this.Aliases)
			{
				// Names and aliases are inserted without Regex.Escape, so any regex metacharacters
				// in them act as pattern syntax.
				pattern = pattern + "|" + myAlias;
			}
			//add valuepattern - added onto the end of the pattern starting with the leading ")" to complete the
			//switch group

			pattern = pattern + @"))(?:\s+|:|=|$)";


			// The "match" group is still open at this point, so valuePattern must supply its
			// closing ")". For name "db", alias "d" this gives
			// (\s+|^)(?<match>(-{1,2}|/)(?<switch>(db|d))(?:\s+|:|=|$) followed by valuePattern,
			// accepting -db, --db or /d followed by whitespace, ':', '=' or end.
			pattern += valuePattern;
			return pattern;
		}
		//utility function to create a handler for each command line switch and bind
		//it to the correct attribute within the object specified at first parameter clientObject
		//clientobject is the object specified as type T within Go<T> for a command line parsing session
		//switchAttrib is of CommandLineSwitchAttribute	provided by the client programmer
		//propertyinfo is of PropertyInfo - needed to set and get the attribute addressed by the switch
		//creates a commandswitch object according to the type of the attribute - if possible
		//e.g. attribute is of type bool - creates a booleanSwitch which derives from the abstract commandswitch object
		//attribut is of type enum - creates enum switch which derives from commandswitch
		//attribut is of type string - creates a StringSwitch ...
		private static CommandSwitch NewSwitch(object clientObject, CommandLineSwitchAttribute switchAttrib, PropertyInfo propertyInfo)
		{
			CommandSwitch ret;
			Type propertyType;

			propertyType = propertyInfo.PropertyType;

			//switch object to the type of the propertyinfo address by the attributes of the settingsobject
			if (propertyType == typeof(bool))
			{
				ret = new BooleanSwitch(switchAttrib, clientObject, propertyInfo);
			}
			else if (propertyType == typeof(string))
			{
				ret = new StringSwitch(switchAttrib, clientObject, propertyInfo);
			}
			else if (propertyType == typeof(Int32))
			{
				ret = new IntSwitch(switchAttrib, clientObject, propertyInfo);
			}
			else if (propertyType.IsEnum)
			{
				ret = new EnumSwitch(switchAttrib, propertyType, clientObject, propertyInfo);
			}
			else
			{
				throw new System.ArgumentException("Unable to find a CommandSwitch to handle given type.");
			}
			return ret;
		}
	}
}
