/*
 * Marks a settings property as a command-line switch and holds its name, description, aliases and
 * a flag for whether it appears in help. When the static ResourceManager is set, Name, Description
 * and each alias act as resource keys and are looked up on every read. Otherwise the raw strings
 * are returned. The shorter constructors wrap zero, one or two aliases in an array and pass it to
 * the array constructor.
 */
using System;
using System.Collections;
using System.Resources;

namespace GalveTix.CalbeMex
{
	[AttributeUsage(AttributeTargets.Property)]
	public class CommandLineSwitchAttribute : Attribute
	{
		private string name = "";
		private string description = "";
		private ArrayList aliases = new ArrayList();

		// NB The resource manager needs to be static because the attribute
		// is instantiated differently by .NET at run time.
		private static ResourceManager resourceManager = null;

		/// <summary>
		///  Provides a ResourceManager to use for localisation of the attributes.
		/// </summary>
		public static ResourceManager ResourceManager
		{
			get
			{
				return resourceManager;
			}

			set
			{
				resourceManager = value;
			}
		}

		public bool Localised
		{
			get
			{
				// The field is static, so once any code sets ResourceManager, every instance
				// becomes localised.
				return (resourceManager != null);
			}
		}

		public string Name
		{
			get
			{
				if (!Localised)
				{
					return name;
				}
				else
				{
					return resourceManager.GetString(name);
				}
			}
		}

		public string Description
		{
			get
			{
				if (!Localised)
				{
					return description;
				}
				else
				{
					return resourceManager.GetString(description);
				}
			}
		}

		public string[] Aliases
		{
			get
			{
				// ToArray builds a new array on each read, so swapping in looked-up strings leaves
				// the stored alias keys unchanged for the next call.
				string[] localisedArray = (string[])aliases.ToArray(typeof(string));

				if (Localised)
				{
					for (int index = 0; index < localisedArray.Length; index++)
					{
						localisedArray[index] = resourceManager.GetString(localisedArray[index]);
					}
				}

				return localisedArray;
			}
		}

		private bool documented;
        //if false do not include this either in the command line help or in the documentation

        public bool Documented
        {
            get
            {
                return documented;
            }

            set
            {
                documented = value;
            }
        }

		public CommandLineSwitchAttribute(string name, string description, bool p_Documented)
			: this(name, description, p_Documented, new string[] { })
		{ }

		public CommandLineSwitchAttribute(string name, string description, bool p_Documented, string alias)
			: this(name, description, p_Documented, new string[] { alias })
		{ }

		public CommandLineSwitchAttribute(string name, string description, bool p_Documented, string alias1, string alias2)
			: this(name, description, p_Documented, new string[] { alias1, alias2 })
		{ }

		public CommandLineSwitchAttribute(string name, string description, bool p_Documented, string[] aliases)
		{
			this.name = name;
			this.description = description;
            this.Documented = p_Documented;
			// A null aliases array makes AddRange throw ArgumentNullException. An empty array
			// leaves the alias list empty.
			this.aliases.AddRange(aliases);
		}
	}
}
