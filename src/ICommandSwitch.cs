namespace GalveTix.CalbeMex
{
	/// <summary>
	/// This is the interface that all command switches must implement.
	/// </summary>
	public interface ICommandSwitch
	{
		/// <summary>
		/// Untyped. BooleanSwitch stores a bool here.
		/// </summary>
		object Value { get; set; }
		bool   Explicit { get; }
		string Name { get; }
		string Description { get; }
		string[] Aliases { get; }
		string TypeName { get; }
	}
}
