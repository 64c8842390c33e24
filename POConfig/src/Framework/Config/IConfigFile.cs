using System;
using System.Runtime.InteropServices;

namespace Framework.Config
{
	/// <summary>
	///  COM Interface Configuration file Framework
	///  -> COM only export GetSectionArray(string SectionName)
	///  -> COM's Method in return type is string only  
	/// </summary>
	[Guid("E2FD8732-0AE9-4190-A885-A9A137C248C8")]
	public interface IConfigFile
	{
		/// <summary>
		/// This is the one member exposed to COM. It returns plain strings because COM clients read
		/// the settings as "key|#|value" text.
		/// </summary>
		string[] GetSectionArray(string sectionName);
	}
}
