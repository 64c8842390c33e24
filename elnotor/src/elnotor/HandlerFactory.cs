/*
 * Turns a module name from the request into a new handler instance. Because every call constructs
 * a fresh object, a handler's parsed fields and table start empty for each request. Each paired
 * name, such as MAIL and USERMAIL, selects the same handler class.
 */
using System;

namespace elnotor
{
	///////////////////////////////////////////////////////////////////////////
	// File: HandlerFactory.cs
	// Description: Factory methods and classes for client request handling.
	///////////////////////////////////////////////////////////////////////////
	internal class HandlerFactory
	{
		///////////////////////////////////////////////////////////////////////////
		//////////////////////////// MODULE DEFINITIONS  ///////////////////////////
		///////////////////////////////////////////////////////////////////////////
		private const string NOTES     = @"NOTES";
		private const string UNOTES    = @"USERNOTES";
		private const string CALENDAR  = @"CALENDAR";
		private const string UCALENDAR = @"USERCALENDAR";
		private const string CONTACTS  = @"CONTACTS";
		private const string UCONTACTS = @"USERCONTACTS";
		private const string MAIL      = @"MAIL";
		private const string UMAIL     = @"USERMAIL";
		private const string TASKS     = @"TASKS";
		private const string UTASKS    = @"USERTASKS";
		private const string FOLDER    = @"FOLDER";
		private const string SUBFOLDER = @"SUBFOLDER";
		private const string GAL       = @"GAL";

		////////////////////////////////////////////////////////////////////////
		//////////////////////////// METHODS ///////////////////////////////////
		////////////////////////////////////////////////////////////////////////	
		internal static RequestHandler CreateHandler(string module)
		{
			// The name is trimmed and upper-cased, so " mail " matches MAIL. A null module throws
			// NullReferenceException before any match.
			switch(module.Trim().ToUpper())
			{
				case MAIL      :
				case UMAIL     : return new MailHandler();
				case TASKS     :
				case UTASKS    : return new TaskHandler();
				case NOTES     :
				case UNOTES    : return new NoteHandler();
				case CONTACTS  :
				case UCONTACTS : return new ContactHandler();
				case CALENDAR  :
				case UCALENDAR : return new CalendarHandler();
				case GAL       : return new GalHandler();
				case FOLDER    : return new FolderHandler();
			}				
			// Unlike the handlers, which return error XML, an unknown module throws
			// ApplicationException, so the caller must catch it.
			throw new ApplicationException("Could Not Find Handler for: " + module);
		}
	}
}
