using System;
using System.Reflection;
using System.Text;
using GalveTix.CalbeMex.Properties;

namespace GalveTix.CalbeMex
{
	/// <summary>
	/// Summary description for ApplicationInfo.
	/// </summary>
	public class ApplicationInfo
	{
		public ApplicationInfo()
		{
		}

		#region Application Info
		// Returns Application's Copyright, Version and Description info
		// fields from the Assembly Info.
		public static string GetAppInfo(Assembly assembly)
		{
			// Get Application's Title
			object[] titleAry = assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
			// An attribute is used only when exactly one instance is present; with none or several
			// it stays null and its text is left out of the message.
			AssemblyTitleAttribute title = ((titleAry.Length == 1) ? (AssemblyTitleAttribute)titleAry[0] : null);

			// Get Application's Copyright
			object[] copyrightAry = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
			AssemblyCopyrightAttribute copyright = ((copyrightAry.Length == 1) ? (AssemblyCopyrightAttribute)copyrightAry[0] : null);

			// Get Application's Description
			object[] dscAry = assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
			AssemblyDescriptionAttribute dsc = ((dscAry.Length == 1) ? (AssemblyDescriptionAttribute)dscAry[0] : null);

			// Get Application's Product
			object[] prodAry = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
			AssemblyProductAttribute product = ((prodAry.Length == 1) ? (AssemblyProductAttribute)prodAry[0] : null);

			// Get Application's Version
			Version version = assembly.GetName().Version;

			// Build application version information message
			StringBuilder message = new StringBuilder();

			if (product != null)
			{
				message.AppendFormat("{0}\n", product.Product);
			}

			// The arguments go in the order Major, Minor, Revision, Build, so placeholder {2} of
			// the resource format receives Revision and {3} receives Build.
			message.AppendFormat(Resources.ApplicationVersionInfo, version.Major, version.Minor, version.Revision, version.Build);

			if (copyright != null)
			{
				message.AppendFormat("{0}\n", copyright.Copyright);
			}

			message.AppendFormat("\n");

			return message.ToString();
		}
		#endregion
	}
}
