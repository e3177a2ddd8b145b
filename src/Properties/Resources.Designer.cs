namespace GalveTix.CalbeMex.Properties
{
	/// <summary>
	/// A strongly-typed resource class, for looking up localized strings, etc.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	internal class Resources
	{
		private static global::System.Resources.ResourceManager resourceMan;

		private static global::System.Globalization.CultureInfo resourceCulture;

		internal Resources()
		{
		}

		/// <summary>
		/// Returns the cached ResourceManager instance used by this class.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GalveTix.CalbeMex.Properties.Resources", typeof(Resources).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}

		/// <summary>
		/// Overrides the current thread's CurrentUICulture property for all
		/// resource lookups using this strongly typed resource class.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		internal static string ApplicationVersionInfo
		{
			get { return ResourceManager.GetString("ApplicationVersionInfo", resourceCulture); }
		}

		internal static string ARLInstalled
		{
			get { return ResourceManager.GetString("ARLInstalled", resourceCulture); }
		}

		internal static string ARLNotInstalled
		{
			get { return ResourceManager.GetString("ARLNotInstalled", resourceCulture); }
		}

		internal static string ARLRequired
		{
			get { return ResourceManager.GetString("ARLRequired", resourceCulture); }
		}

		internal static string ARLRequirmentsNotMet
		{
			get { return ResourceManager.GetString("ARLRequirmentsNotMet", resourceCulture); }
		}

		internal static string CheckingForExistingConnections
		{
			get { return ResourceManager.GetString("CheckingForExistingConnections", resourceCulture); }
		}

		internal static string CommandLineFormat
		{
			get { return ResourceManager.GetString("CommandLineFormat", resourceCulture); }
		}

		internal static string CommandLineOptionsLabel
		{
			get { return ResourceManager.GetString("CommandLineOptionsLabel", resourceCulture); }
		}

		internal static string CommandSwitchSyntax
		{
			get { return ResourceManager.GetString("CommandSwitchSyntax", resourceCulture); }
		}

		internal static string DatabaseNameSwitch
		{
			get { return ResourceManager.GetString("DatabaseNameSwitch", resourceCulture); }
		}

		internal static string DatabaseNameSwitchDescription
		{
			get { return ResourceManager.GetString("DatabaseNameSwitchDescription", resourceCulture); }
		}

		internal static string DifferentOwnershipDetected
		{
			get { return ResourceManager.GetString("DifferentOwnershipDetected", resourceCulture); }
		}

		internal static string DontTestOwnerSwitch
		{
			get { return ResourceManager.GetString("DontTestOwnerSwitch", resourceCulture); }
		}

		internal static string DontTestOwnerSwitchDescription
		{
			get { return ResourceManager.GetString("DontTestOwnerSwitchDescription", resourceCulture); }
		}

		internal static string ErrorLoadingFileSteps
		{
			get { return ResourceManager.GetString("ErrorLoadingFileSteps", resourceCulture); }
		}

		internal static string ErrorReadingConnectionString
		{
			get { return ResourceManager.GetString("ErrorReadingConnectionString", resourceCulture); }
		}

		internal static string ErrorRerievingARLInstalled
		{
			get { return ResourceManager.GetString("ErrorRerievingARLInstalled", resourceCulture); }
		}

		internal static string ErrorRerievingARLVersion
		{
			get { return ResourceManager.GetString("ErrorRerievingARLVersion", resourceCulture); }
		}

		internal static string ErrorRerievingDBCompatibilityLevel
		{
			get { return ResourceManager.GetString("ErrorRerievingDBCompatibilityLevel", resourceCulture); }
		}

		internal static string ErrorRerievingVersion
		{
			get { return ResourceManager.GetString("ErrorRerievingVersion", resourceCulture); }
		}

		internal static string ExecutingStep
		{
			get { return ResourceManager.GetString("ExecutingStep", resourceCulture); }
		}

		internal static string ExistingConnectionDetail
		{
			get { return ResourceManager.GetString("ExistingConnectionDetail", resourceCulture); }
		}

		internal static string FailureAddingFileStep
		{
			get { return ResourceManager.GetString("FailureAddingFileStep", resourceCulture); }
		}

		internal static string FailureAddingUpdateStep
		{
			get { return ResourceManager.GetString("FailureAddingUpdateStep", resourceCulture); }
		}

		internal static string FileStepError
		{
			get { return ResourceManager.GetString("FileStepError", resourceCulture); }
		}

		internal static string FileStepsFailed
		{
			get { return ResourceManager.GetString("FileStepsFailed", resourceCulture); }
		}

		internal static string FileStepsSuccess
		{
			get { return ResourceManager.GetString("FileStepsSuccess", resourceCulture); }
		}

		internal static string ForceSingleUserSwitch
		{
			get { return ResourceManager.GetString("ForceSingleUserSwitch", resourceCulture); }
		}

		internal static string ForceSingleUserSwitchDescription
		{
			get { return ResourceManager.GetString("ForceSingleUserSwitchDescription", resourceCulture); }
		}

		internal static string FoundConnectionCount
		{
			get { return ResourceManager.GetString("FoundConnectionCount", resourceCulture); }
		}

		internal static string FoundDBCompabilityLevel
		{
			get { return ResourceManager.GetString("FoundDBCompabilityLevel", resourceCulture); }
		}

		internal static string FoundVersion
		{
			get { return ResourceManager.GetString("FoundVersion", resourceCulture); }
		}

		internal static string HelpSwitch1
		{
			get { return ResourceManager.GetString("HelpSwitch1", resourceCulture); }
		}

		internal static string HelpSwitch2
		{
			get { return ResourceManager.GetString("HelpSwitch2", resourceCulture); }
		}

		internal static string HelpSwitch3
		{
			get { return ResourceManager.GetString("HelpSwitch3", resourceCulture); }
		}

		internal static string HelpSwitchDescription
		{
			get { return ResourceManager.GetString("HelpSwitchDescription", resourceCulture); }
		}

		internal static string InputFileNameSwitch
		{
			get { return ResourceManager.GetString("InputFileNameSwitch", resourceCulture); }
		}

		internal static string InputFileNameSwitchDescription
		{
			get { return ResourceManager.GetString("InputFileNameSwitchDescription", resourceCulture); }
		}

		internal static string InstalledARLVersion
		{
			get { return ResourceManager.GetString("InstalledARLVersion", resourceCulture); }
		}

		internal static string KillConnection
		{
			get { return ResourceManager.GetString("KillConnection", resourceCulture); }
		}

		internal static string LogFileNameSwitch
		{
			get { return ResourceManager.GetString("LogFileNameSwitch", resourceCulture); }
		}

		internal static string LogFileNameSwitchDescription
		{
			get { return ResourceManager.GetString("LogFileNameSwitchDescription", resourceCulture); }
		}

		internal static string FenlerenDatabaseNotSpecified
		{
			get { return ResourceManager.GetString("FenlerenDatabaseNotSpecified", resourceCulture); }
		}

		internal static string FenlerenForceSingleUserAndNoSingleUserCannotBothSpecified
		{
			get { return ResourceManager.GetString("FenlerenForceSingleUserAndNoSingleUserCannotBothSpecified", resourceCulture); }
		}

		internal static string MigrationHaltedSeeKB
		{
			get { return ResourceManager.GetString("MigrationHaltedSeeKB", resourceCulture); }
		}

		internal static string MinDBCompatability
		{
			get { return ResourceManager.GetString("MinDBCompatability", resourceCulture); }
		}

		internal static string MinDBCompatilityLevelNotMetMigrationCannotContinue
		{
			get { return ResourceManager.GetString("MinDBCompatilityLevelNotMetMigrationCannotContinue", resourceCulture); }
		}

		internal static string MsgCommandLineError
		{
			get { return ResourceManager.GetString("MsgCommandLineError", resourceCulture); }
		}

		internal static string MsgFileDoesNotExist
		{
			get { return ResourceManager.GetString("MsgFileDoesNotExist", resourceCulture); }
		}

		internal static string NonDBOObjectsFound
		{
			get { return ResourceManager.GetString("NonDBOObjectsFound", resourceCulture); }
		}

		internal static string NoProgessSwitch
		{
			get { return ResourceManager.GetString("NoProgessSwitch", resourceCulture); }
		}

		internal static string NoSingleUserSwitch
		{
			get { return ResourceManager.GetString("NoSingleUserSwitch", resourceCulture); }
		}

		internal static string NoSingleUserSwitchDescription
		{
			get { return ResourceManager.GetString("NoSingleUserSwitchDescription", resourceCulture); }
		}

		internal static string ObjectedOwnedbyNonDBO
		{
			get { return ResourceManager.GetString("ObjectedOwnedbyNonDBO", resourceCulture); }
		}

		internal static string PercentComplete
		{
			get { return ResourceManager.GetString("PercentComplete", resourceCulture); }
		}

		internal static string PreparingStep
		{
			get { return ResourceManager.GetString("PreparingStep", resourceCulture); }
		}

		internal static string PrintExistingConnection
		{
			get { return ResourceManager.GetString("PrintExistingConnection", resourceCulture); }
		}

		internal static string RequiredARLVersion
		{
			get { return ResourceManager.GetString("RequiredARLVersion", resourceCulture); }
		}

		internal static string RequiredVersion
		{
			get { return ResourceManager.GetString("RequiredVersion", resourceCulture); }
		}

		internal static string RunningFileStep
		{
			get { return ResourceManager.GetString("RunningFileStep", resourceCulture); }
		}

		internal static string SettingMultiUserFailed
		{
			get { return ResourceManager.GetString("SettingMultiUserFailed", resourceCulture); }
		}

		internal static string SettingSingleUserFailed
		{
			get { return ResourceManager.GetString("SettingSingleUserFailed", resourceCulture); }
		}

		internal static string SkippingStep
		{
			get { return ResourceManager.GetString("SkippingStep", resourceCulture); }
		}

		internal static string SQLServerNameSwitch
		{
			get { return ResourceManager.GetString("SQLServerNameSwitch", resourceCulture); }
		}

		internal static string SQLServerNameSwitchDescription
		{
			get { return ResourceManager.GetString("SQLServerNameSwitchDescription", resourceCulture); }
		}

		internal static string SQLStatement
		{
			get { return ResourceManager.GetString("SQLStatement", resourceCulture); }
		}

		internal static string SQLUserNameSwitch
		{
			get { return ResourceManager.GetString("SQLUserNameSwitch", resourceCulture); }
		}

		internal static string SQLUserNameSwitchDescription
		{
			get { return ResourceManager.GetString("SQLUserNameSwitchDescription", resourceCulture); }
		}

		internal static string SQLUserPasswordSwitch
		{
			get { return ResourceManager.GetString("SQLUserPasswordSwitch", resourceCulture); }
		}

		internal static string SQLUserPasswordSwitchDescription
		{
			get { return ResourceManager.GetString("SQLUserPasswordSwitchDescription", resourceCulture); }
		}

		internal static string StackTrace
		{
			get { return ResourceManager.GetString("StackTrace", resourceCulture); }
		}

		internal static string TestingAllObjectsOwnedByDBO
		{
			get { return ResourceManager.GetString("TestingAllObjectsOwnedByDBO", resourceCulture); }
		}

		internal static string ToggleToMultiUserMode
		{
			get { return ResourceManager.GetString("ToggleToMultiUserMode", resourceCulture); }
		}

		internal static string ToggleToSingleUserMode
		{
			get { return ResourceManager.GetString("ToggleToSingleUserMode", resourceCulture); }
		}

		internal static string UpdateFailed
		{
			get { return ResourceManager.GetString("UpdateFailed", resourceCulture); }
		}

		internal static string UpdateFinished
		{
			get { return ResourceManager.GetString("UpdateFinished", resourceCulture); }
		}

		internal static string UpdateStart
		{
			get { return ResourceManager.GetString("UpdateStart", resourceCulture); }
		}

		internal static string Validated
		{
			get { return ResourceManager.GetString("Validated", resourceCulture); }
		}
	}
}
