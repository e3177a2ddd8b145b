using System;
using GalveTix.CalbeMex.Properties;
using System.Data.SqlClient;

namespace GalveTix.CalbeMex
{
	/// <summary>
	/// Database Updater Program class.
	/// </summary>
	class Program
	{
		/// <summary>
		/// Database Updater Main program entry point.
		/// </summary>
		/// <param name="args">The command line arguments to this program.</param>
		/// <returns>0 if the program is successful, 1 otherwise.</returns>
		static int Main(string[] args)
		{
			bool success;

			try
			{
				DatabaseUpdater updater = new DatabaseUpdater();

				// Run the calbemex
				success = updater.Execute(args, Console.Out, Console.Error);
			}
			catch (Exception ex)
			{
				// Any exception escaping the updater yields exit code 1, with message and stack
				// trace written to the console.
				success = false;
				LogWriter.GetInstance().WriteLineToConsole(ex.Message);
				LogWriter.GetInstance().WriteLineToConsole(ex.StackTrace);
			}

			return (success ? 0 : 1);
		}
	}
}
