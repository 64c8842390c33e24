namespace POConnectorRemoterHTTP
{
	using System;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Threading;
	using System.Collections;
	using System.Web;
	using POConfig;
	
	using fwFileHandling;
	
	using DataLayer.ConnectorRemoter;
	using fwError.Error;
	
	/// <summary>
	/// Class to remote the messaging operations (e.g.getMessages) to the connector webPage
	/// and start their execution there.
	/// </summary>
	public class RemoterHTTP:IConnectorRemoter
	{
		//const for the HTTP request header
		//userId
		private const string MS_HEADER_IDUSER = "IdUser";
		//targetURL - the page where the operation was called from
		private const string MS_HEADER_TARGETURL = "TargetURL";
		//applicationId - used to determine the standard- or Outlook webapp
		private const string MS_HEADER_APPID = "ApplicationId";
		//requestType
		private const string MS_HEADER_REQUESTTYPE = "RequestType";
		//mailServerName
		private const string MS_HEADER_MAILSERVERNAME = "MailServerName";
	
		//application id sent in the HTTP request header
		private const string MS_APPID= "mPim";
	
		//name of the connector page
		private const string MS_CONNECTOR_PAGE = "ConnectorHTTP.aspx";
	
		//size of the buffer that is used to read the response
		private const int MS_BUFFER_SIZE = 4096;
	
		//TimeSpan value for the LOCK function (every lock that isn't unlocked after
		//milli-secs automatic unlock is done.
		private const long ML_LOCK_TIMESPAN = 100; 
		private const int BASE_ERROR_START = 50000;
		private const int BASE_ERROR_END = 60000;
	
		//Error begins at 300
		private const int CONHTTP_ERROR = 52300;
		/// <summary>
		/// Error numbers run from 52301 to 52305. Execute advances errNum through them, so a
		/// failure reports the step it happened in.
		/// </summary>
		private const int MI_ERR_ENCODINGFAILED = CONHTTP_ERROR + 1;
		private const int MI_ERR_EXECUTEFAILED = CONHTTP_ERROR + 2;
		private const int MI_ERR_SETTINGHEADERS = CONHTTP_ERROR + 3;
		private const int MI_ERR_CREATINGWEBREQUEST = CONHTTP_ERROR + 4;
		private const int MI_ERR_READINGRESPONS = CONHTTP_ERROR + 5;
	
		/******************************************************************
		To fill the cache when the object is created
		******************************************************************/
		static RemoterHTTP()
		{
			// If any step below throws, the type initializer fails and every later use of
			// RemoterHTTP in the AppDomain throws TypeInitializationException.
			configFileHandler = null;
			ReaderWriterLock rwl = new ReaderWriterLock();
			try
			{
				rwl.AcquireWriterLock(TimeSpan.FromMilliseconds(ML_LOCK_TIMESPAN));
				POConfigFile configFile = new POConfigFile();
				configFileName = configFile.getConfigFileName();
				configFile = null;

				//call the cache Function
				SetCache();
				// The cache is filled before the watcher is created. FileDependency throws if the
				// configured file name does not exist.
				configFileHandler = new FileDependency(configFileName);
				configFileHandler.OnFileChange += new FileDependency.FileChange(configFileHandler_OnFileChange);
			}
			catch(Exception ex)
			{
				throw ex; //Error handled in next lower level
			}
			finally
			{
				//clean Up
				rwl.ReleaseWriterLock();
			}
		}
	
		/******************************************************************
		Initialize the cache
		******************************************************************/
		private static void SetCache()
		{
			POConfigFile cFile = new POConfigFile();
			// A missing mPimRoutingUrl key gives null here, and ToString then throws.
			Hashtable sHash = cFile.GetSection("root");
			// The target URL is always the connector page name, whatever the configuration holds.
			targetURL = MS_CONNECTOR_PAGE;
			httpRouterURL = sHash["mPimRoutingUrl"].ToString();
			cFile = null;
		}
	
		/******************************************************************
		Called when the configfile has changed.
		This function handles the writer lock.
		******************************************************************/
		private static void configFileHandler_OnFileChange(object sender, EventArgs e)
		{
			//acquire a writer lock for the duration of this method
			ReaderWriterLock rwl = new ReaderWriterLock();
			try
			{
				rwl.AcquireWriterLock(TimeSpan.FromMilliseconds(ML_LOCK_TIMESPAN));
				SetCache();
			}
			finally
			{
				// Ensure that the writer lock is released.
				rwl.ReleaseWriterLock();
			}
		}
	
		//http request variables
		static private string httpRouterURL;
		static private string configFileName;
		static private string targetURL;
		private static FileDependency configFileHandler;
	
		//public Methods
		/******************************************************************
		* Name:        Execute
		* Desc:        Executes the operation (e.g. getMessages) on the 
		*              connector webPage via http using the HTTP Routing Service
	     ******************************************************************/	
		public string Execute(string userId, string contentXML, string requestType, string mailServerName)
		{
			WebRequest req;
			WebResponse res = null;
			Stream strm, resstrm;
			Encoding enc;
			byte[] data;
			StringBuilder returnedData = null;
			StreamReader strmRdr = null;
			//create the reader lock and copy the routingUrl;
			ReaderWriterLock rwl = new ReaderWriterLock();
	
			//Set Inital error
			int errNum = MI_ERR_ENCODINGFAILED;
			string errSource = this.GetType().FullName +"::Execute" ;
	
			try
			{
				//encode the content-xml, so it can be used in the Form.getParam(..)
				data = Encoding.Unicode.GetBytes(contentXML);
				//acquire a reader lock for the duration of this method to copy 
				//the router url, that may be changed by the  configFile handler
				rwl.AcquireReaderLock(TimeSpan.FromMilliseconds(ML_LOCK_TIMESPAN));
				//create a WebRequest object
				errNum = MI_ERR_CREATINGWEBREQUEST;
				// httpRouterURL must parse as a URI, otherwise the failure is reported as 52304.
				req = WebRequest.Create(httpRouterURL);
				errNum = MI_ERR_SETTINGHEADERS;
				//set the HTTP request header
				req.Headers.Add(MS_HEADER_IDUSER, userId);
				req.Headers.Add(MS_HEADER_TARGETURL, targetURL);
				req.Headers.Add(MS_HEADER_APPID, MS_APPID);
				req.Headers.Add(MS_HEADER_REQUESTTYPE, requestType);
				// A null mailServerName throws here and is reported as 52303. An empty one just
				// leaves the header out.
				if (mailServerName.Length != 0)
				{
					req.Headers.Add(MS_HEADER_MAILSERVERNAME, mailServerName);
				}
				// release the reader lock
				rwl.ReleaseReaderLock();
		
				//indicate that post-data will be sent
				req.ContentType="application/x-www-form-urlencoded";
				req.Method="POST";
				// The length is in bytes of UTF-16 text, e.g. "abc" gives 6.
				req.ContentLength=data.Length;
		
				//Send the data to the server by writing the requestbody
				errNum = MI_ERR_EXECUTEFAILED;
				strm=req.GetRequestStream();
				// The stream is closed even when writing throws; an error in closing it is
				// reported like the write's.
				using(strm)
				{
					strm.Write(data,0,data.Length);
					strm.Close();
				}
				//Set a large timeout because we can't predict how long the request will take
				req.Timeout = 90000;
				//Get the response object
				res = req.GetResponse();
				
				//Read the response information in UTF-8 format
				errNum = MI_ERR_READINGRESPONS;
				resstrm =res.GetResponseStream();
				// With detection on, a byte order mark in the response overrides UTF-8.
				enc = Encoding.GetEncoding("utf-8");
				strmRdr = new StreamReader(resstrm, enc,true,MS_BUFFER_SIZE);
				//read the data first time
				char[] buf = new char[MS_BUFFER_SIZE];
				int ic = 0;
				returnedData = new StringBuilder();
				//read up to MS_BUFFER_SIZE chars to buf
				ic = strmRdr.Read(buf,0,MS_BUFFER_SIZE);
				//read until the stream is not able write any data to buf
				while(ic != 0)
				{
					// Only ic characters are appended, because the last read may fill the buffer
					// only partly.
					returnedData.Append(buf,0,ic);
					//clear the buffer
					buf = new char[MS_BUFFER_SIZE];
					ic = strmRdr.Read(buf,0,MS_BUFFER_SIZE);
				}
				// append the remaining data 
				returnedData.Append(buf,0,ic);
				strmRdr.DiscardBufferedData();
				strmRdr.Close();
			}
			catch(System.Net.WebException e)
			{
				// Both catch branches wrap the details in an ApplicationException whose message is
				// the XML from CreateXmlError; GetErrorInfo reads it back. This branch also
				// records the web status and response.
				Hashtable hstParam = new Hashtable();
				hstParam.Add("error",errNum.ToString());//error
				hstParam.Add("userID", userId.ToString());
				hstParam.Add("httprouterurl", httpRouterURL);
				hstParam.Add("targeturl", targetURL);
				hstParam.Add("webtrace", e.StackTrace);
				hstParam.Add("websource", e.Source);
				hstParam.Add("webstatus", e.Status.ToString());
				if(e.Response!=null)
				{
					hstParam.Add("webresponse",e.Response.ToString());
					// An error answer's response is closed too.
					e.Response.Close();
				}
				else
					hstParam.Add("webresponse","null");
				// returnedData is non-null only once reading the response has begun. UrlEncode
				// keeps the partial text inside one parameter value.
				if(returnedData!=null)
					hstParam.Add("returndata", HttpUtility.UrlEncode(returnedData.ToString()));
				else
					hstParam.Add("returndata","null");
				//Create the xml error string which will be written at the remote side
				string errXml =ErrorFormatter.CreateXmlError(errNum,errSource,
													e.Message,hstParam);
				//generates the exception which will be caught by a higher level
				ApplicationException appException = new ApplicationException(errXml);
				appException.Source=errSource;
				throw appException;
			}
			catch(Exception e)
			{
				Hashtable hstParam = new Hashtable();
				hstParam.Add("error",errNum.ToString());//error
				hstParam.Add("userID", userId.ToString());
				hstParam.Add("trace", e.StackTrace);
				hstParam.Add("httprouterurl", httpRouterURL);
				hstParam.Add("targeturl", targetURL);
				if(returnedData!=null)
					hstParam.Add("returndata", HttpUtility.UrlEncode(returnedData.ToString()));
				else
					hstParam.Add("returndata","null");
				//Create the xml error string which will be written at the remote side
				string errXml =ErrorFormatter.CreateXmlError(errNum,errSource,
					e.Message,hstParam);
				//generates the exception which will be caught by a higher level
				ApplicationException appException = new ApplicationException(errXml);
				appException.Source=errSource;
				throw appException;
			}
			finally
			{
				// Releases the reader lock when an exception skipped the explicit release.
				if(rwl!=null)
				{
					if(rwl.IsReaderLockHeld) rwl.ReleaseReaderLock();
					rwl=null;
				}
				// Closes the reader and response that an exception left open.
				if(strmRdr!=null) strmRdr.Close();
				if(res!=null) res.Close();
			}
			// Reached only on success, so returnedData is set here.
			return returnedData.ToString();
		}//end of Execute
	}
}
