using System;

using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Text;




using System.IO;


using Framework.Directory;
using POConfig;
using fwDBRouting = fwDBRoutingNET.DBRoutingClass;

namespace PODirectory
{
	/// <summary>
	/// Summary description for PODirectory.
	/// </summary>
	public class POUsers : IDirectoryCleaner, IDirectoryQuery, IDisposable
	{
		SqlConnection conMC;
		SqlConnection conDir; 

		string userDbUserView;
		string userDbParamView;

		#region IDirectoryCleaner Implementation
		public POUsers()
		{
			POConfigFile config;
			fwDBRouting dbRouter;
			Hashtable sect;

			try
			{
				config = new POConfigFile();
					
				// Get user DB info
				sect = config.GetSection("userdb");
				string strUserDBCatalog		= sect["Catalog"].ToString();
				string strUserDBUserId		= sect["UserId"].ToString(); 
				string strUserDBPwd			= sect["Pwd"].ToString();
				string strUserDBServer		= sect["Server"].ToString();

				userDbUserView  = sect["Source:Users"].ToString();
				userDbParamView = sect["Source:Parameters"].ToString();

				config = null;

				StringBuilder conStr = new StringBuilder();
				conStr.AppendFormat("Server={0};", strUserDBServer);
				conStr.AppendFormat("Database={0};", strUserDBCatalog);
				conStr.AppendFormat("User id={0};", strUserDBUserId);
				conStr.AppendFormat("Password={0};", strUserDBPwd);
				conMC  = new SqlConnection(conStr.ToString());
				conMC.Open();
			
				// Directory database
				dbRouter = new fwDBRouting();
				string directoryConnection = dbRouter.GetDirectoryConnection();

				// Provider is in the string, and it's not 'SQLOLEDB' so we have to do a little work here...
				int iProvIdx = directoryConnection.IndexOf("Provider");
				if(iProvIdx != -1)
				{
					int semiColonPosition = directoryConnection.IndexOf(";", iProvIdx);
					// A last entry with no ';' after it runs to the end of the string.
					if(semiColonPosition == -1)
						semiColonPosition = directoryConnection.Length - 1;
					if(iProvIdx == 0)
						directoryConnection = directoryConnection.Substring(semiColonPosition+1);
					else
						directoryConnection = directoryConnection.Substring(0, iProvIdx) + directoryConnection.Substring(semiColonPosition+1);
				}
				conDir = new SqlConnection(directoryConnection);
				conDir.Open();
				dbRouter = null;
			}
			catch(Exception ex)
			{
				// The user database connection is not left open when the directory one fails.
				if(conMC != null)
					conMC.Close();
				throw ex;
			}
			finally
			{
				sect = null;
				config = null;
				dbRouter = null;
			}
		}

		#region GetUserData
		public string[] GetUserData(string hostUserID)
		{
			string[] retVal = null;
			Hashtable userVals = null;
			int i = 0;
			try
			{
				userVals = GetMCUser(hostUserID);

				// The array is sized from the count so every entry is filled exactly once by the
				// loop below.
				retVal = new string[userVals.Count];
				
				IDictionaryEnumerator parms = userVals.GetEnumerator();
				while(parms.MoveNext())
				{
					string[] row = new string[2];
					row[0] = parms.Key.ToString();
					row[1] = parms.Value.ToString();
					// Each entry is key and value joined by "|#|", e.g. "firstname|#|Ann";
					// Hashtable order is not defined, so callers must not rely on position.
					retVal[i] = string.Join("|#|", row);
					i++;
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
			finally
			{
				userVals = null;
			}

			return retVal;
		}

		#endregion GetUserData


		public void Clean()
		{
			Hashtable userVals		= null;
			SqlCommand dirUserCmd	= null;
			SqlDataReader dirUsers	= null;
			ArrayList removeUsers	= null;
			try 
			{
				// No use checking if there are no users
				if(TableRowCount("fwtUser", conDir) != 0)
				{
					removeUsers	= new ArrayList();

					// Get all users from the user database.
					userVals  = GetMCUsers();

					// Get all users from the directory that were provisioned under this Host
					string dirCmdSp = "fwupDirectoryUsersInHostDirectoryGet";
					dirUserCmd = new SqlCommand(dirCmdSp, conDir);
					dirUsers = dirUserCmd.ExecuteReader();

					// Add the ones in the directory not in the user database to an array.
					// We will delete those from the directory.
					while(dirUsers.Read())
						if(!userVals.ContainsKey(dirUsers["HostUserID"].ToString()))
							removeUsers.Add(dirUsers["HostUserID"].ToString());
					dirUsers.Close();

					// Removet the ones we have to from our directory.
					RemoveUsersFromDirectory(removeUsers);
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
			finally
			{
				dirUserCmd  = null;
				dirUsers	= null;
				userVals	= null;
				removeUsers = null;
			}

		}

		private Hashtable GetMCUsers()
		{
			Hashtable ht;
			SqlCommand cmdUsers;
			SqlDataReader users = null;
			// The row count only presizes the table; a duplicate idUser from the view makes ht.Add
			// throw.
			int htSize = TableRowCount(userDbUserView, conMC);

			try
			{
				ht = new Hashtable(htSize);
				string mcCmd = "Select idUser from " + userDbUserView;
				cmdUsers = new SqlCommand(mcCmd, conMC);
				// conMC stays open when this reader closes, for the object's later queries.
				users = cmdUsers.ExecuteReader(CommandBehavior.Default);
				while(users.Read())
					ht.Add(users["idUser"].ToString(), "");
				users.Close();
			}
			catch(Exception ex)
			{
				throw ex;
			}
			finally
			{
				cmdUsers  = null;
				// A reader left open by an exception would block every later command on conMC.
				if(users != null) users.Close();
				users	 = null;
			}

			return ht;
		}

		public Hashtable GetMCUser(string hostUserID)
		{
			Hashtable userVals;
			StringBuilder mcSql = new StringBuilder();
			// Both SELECTs go in one batch sharing @idUser; the reader walks the name result first
			// and then NextResult moves to the key/value rows.
			mcSql.AppendFormat("SELECT strFirstName, strLastName FROM {0} WHERE idUser = @idUser\n", userDbUserView);
			mcSql.AppendFormat("SELECT strKey, strValue FROM {0} WHERE idUser = @idUser", userDbParamView);
			SqlCommand mcCmd;
			SqlDataReader userReader = null;

			try
			{
				userVals = new Hashtable();
				mcCmd = new SqlCommand(mcSql.ToString(), conMC);
				mcCmd.Parameters.AddWithValue("@idUser", (object)hostUserID ?? DBNull.Value);
				userReader = mcCmd.ExecuteReader(CommandBehavior.Default);
				// If more than one user row matches, the second Add of "firstname" throws; no
				// match leaves the names out entirely.
				while(userReader.Read())
				{
					userVals.Add("firstname", userReader[0].ToString());
					userVals.Add("lastname", userReader[1].ToString());
				}
				userReader.NextResult();
				while(userReader.Read())
				{
					// A parameter whose strKey is "firstname" or "lastname", or repeats, throws on
					// Add rather than overwriting.
					userVals.Add(userReader[0].ToString(), userReader[1].ToString());
				}
	
				userReader.Close();
			}
			catch(Exception ex)
			{
				throw ex;
			}
			finally
			{
				mcCmd = null;
				if(userReader != null) userReader.Close();
				userReader = null;
			}
			return userVals;

		}

		private void RemoveUsersFromDirectory(ArrayList rowsToRemove)
		{
			// None to remove.
			if(rowsToRemove.Count <= 0)
				return;

			SqlCommand cmd = new SqlCommand("dbo.fwupDirectoryUserInHostDirectoryDelete");
			SqlParameter userParam = new SqlParameter("@HostUserID", SqlDbType.BigInt);
			try
			{
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.Parameters.Add(userParam);
				cmd.Connection = conDir;

				foreach(Object row in rowsToRemove)
				{
					// IDs are converted to Int64, as the parameter is BigInt.
					long userVal = Convert.ToInt64(row);
					userParam.Value = userVal;
					cmd.ExecuteNonQuery();
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
			finally 
			{
				userParam	= null;
				cmd = null;
			}
		}

		private int TableRowCount(string table, SqlConnection con)
		{
			SqlCommand cmd = new SqlCommand();
			int recCount = 0;
			try
			{
				cmd.CommandText = "Select Count(*) From " + table;
				cmd.Connection = con;
				// COUNT(*) returns an int, so the cast holds; the table name is inserted into the
				// SQL text as given.
				recCount = (int)cmd.ExecuteScalar();
			}
			finally
			{
				cmd = null;
			}
			return recCount;
		}
		#endregion IDirectoryCleaner Implementation

		/// <summary>
		/// Closes both connections; the finalizer then has nothing left to do.
		/// </summary>
		public void Dispose()
		{
			conDir.Close();
			conMC.Close();
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The finalizer closes whichever connections are still set when Dispose was not called.
		/// </summary>
		~POUsers()
		{			
			if(conDir != null)
			{
				conDir.Close();
				conDir = null;
			}

			if(conMC != null)
			{
				conMC.Close();
				conMC = null;
			}
		}
	}
}
