using System.Runtime.InteropServices;

namespace Framework.Directory
{
	/// <summary>
	///  IDirectoryCleaner - provides the base COM interface for removing from the directory the users that the user database no longer has.
	/// </summary>
	[GuidAttribute("6F0B2A3E-58D4-4C1B-9E27-3A4D8C71B5F0")]
	public interface IDirectoryCleaner
	{
		/// <summary>
		/// Removes the directory's users that the user database no longer holds
		/// </summary>
		void Clean();
	}
}
