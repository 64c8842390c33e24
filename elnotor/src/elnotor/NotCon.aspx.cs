using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Text;

namespace elnotor
{
    /// <summary> 
    /// Simple Exchange Notification Console Forwarder
    /// </summary>
    public class NotCon
        : System.Web.UI.Page
    {
        // --------------------
        // ---=== Data ===---
        // --------------------

        /// <summary> shortname of POST/GET parameter encoding the user id </summary>
        private const string USERID = "UserId";
        /// <summary> shortname of POST/GET parameter encoding the exchange server to use </summary>
        private const string SERVER = "ExchangeServer";
        /// <summary> shortname of POST/GET parameter encoding the module </summary>
        private const string MODULE = "Module";
        /// <summary> shortname of POST/GET parameter encoding the command </summary>
        private const string COMMAND = "Command";
        /// <summary> shortname of POST/GET parameter encoding an utf-8 command message </summary>
        private const string MESSAGE = "Message";
        /// <summary> shortname of POST/GET parameter encoding xml based information  </summary>
        private const string XMLDATA = "xml";

        /// <summary> shortname of POST/GET parameter encoding listing the other (sub-) fields</summary>
        private const string SHOW = "SHOW";
        /// <summary> shortname of POST/GET parameter encoding listing the other items of the type</summary>
        private const string LISTING = "Listing";
        /// <summary> shortname of POST/GET parameter encoding changing an item of the type</summary> 
        private const string EDIT = "EDIT";
        /// <summary> shortname of POST/GET parameter encoding deleting an item of the type</summary> 
        private const string DELETE = "DELETE";
        /// <summary> shortname of POST/GET parameter encoding adding an item of the type</summary> 
        private const string ADD = "ADD";

        #region Event handlers

        // <summary>
        // Respond to the event Page Load... Nothing more to say...
        // </summary>
        private void Page_Load(object sender, System.EventArgs e)
        {
            DispatchQuery();
        }

        // ------------------
        // ---=== Code ===---
        // ------------------

        // <summary> 
        // Redirect the queries to the corresponding treatments per module
        // </summary>
        private void DispatchQuery()
        {
            string sUser;
            string sServer;
            // These start as empty strings because the catch block reads them even when an
            // exception occurs before they are assigned.
            string sModule = string.Empty;
            string sCommand = string.Empty;

            RequestHandler handler = null;

            try
            {
                // ---------------------------------------
                // ---=== Decode all input variables ===---
                sUser = Request.Headers[USERID] ?? Request[USERID];
                // A header value takes precedence over the same name found in the query string,
                // form or cookies.
                sServer = Request.Headers[SERVER] ?? Request[SERVER];
                sModule = Request[MODULE];
                sCommand = Request[COMMAND];
                string sMessage = Request[MESSAGE];
                string sData = Request[XMLDATA];

                // -------------------------------------
                // ---=== Command factory selecter ===---
                if (!Trace.IsEnabled)
                {
                    // The handler is only created and run when page tracing is off. With tracing
                    // on, the request is logged to a file and nothing is executed or written to
                    // the response.
                    handler = HandlerFactory.CreateHandler(sModule);

                    // ---------------------------------
                    // ---=== Prepare (xml) ===---
                    Response.ContentType = "text/xml";
                    // This encoding must match the one declared in the XML prolog on the next
                    // line, or clients will decode the body with the wrong charset.
                    Response.ContentEncoding = Encoding.GetEncoding("ISO-8859-1");
                    // This prolog is written before the handler runs. If ExecuteQuery throws, the
                    // error text from the catch below follows this prolog.
                    Response.Write("<?xml version='1.0' encoding='iso-8859-1'?>");

                    // -----------------------
                    // ---=== Execute ===---
                    string sResponse = handler.ExecuteQuery(sUser, sServer, sCommand, sMessage, sData);

                    Response.Write(sResponse);
                    // Flush pushes the prolog and handler output to the client immediately.
                    Response.Flush();
                }
                else
                {
                    // ------------------------------------
                    // ---=== Logging for debugging ===---
                    StreamWriter swSave = null;
                    // Any failure while logging is swallowed, so a debug request never produces an
                    // error response.
                    try
                    {
                        // The file is opened in append mode, so entries from successive requests
                        // accumulate in one file.
                        swSave = new StreamWriter(@"C:\notificationlog.txt", true);

                        // Time
                        swSave.WriteLine(DateTime.Now.ToShortTimeString());

                        // Request verb
                        swSave.WriteLine("HTTP Method:\t{0}", Request.HttpMethod);

                        // Url
                        swSave.WriteLine("Raw url:\t{0}", Request.RawUrl);

                        // Request headers
                        swSave.WriteLine("--- -- - HEADER");
                        // Credential-bearing headers are masked. The query string and form loops
                        // below write their values as received.
                        foreach (string sKey in Request.Headers.Keys)
                            swSave.WriteLine("{0} = {1}", sKey, IsSensitiveHeader(sKey) ? "***" : Request.Headers[sKey]);

                        // Query string
                        swSave.WriteLine("--- -- - QUERY");
                        foreach (string sKey in Request.QueryString.Keys)
                            swSave.WriteLine("{0} = {1}", sKey, Request.QueryString[sKey]);


                        // Form body
                        swSave.WriteLine("--- -- - FORM");
                        foreach (string sKey in Request.Form.Keys)
                            swSave.WriteLine("{0} = {1}", sKey, Request.Form[sKey]);

                        // This separator marks the end of one request's entry in the shared log
                        // file.
                        swSave.WriteLine("--- -- -");
                        swSave.Flush();
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Closing in finally releases the file even when a write above fails.
                        if (swSave != null) swSave.Close();
                    }
                }

            }
            catch (Exception ex)
            {
                // Module and command may still be null here when the parameters were absent, so
                // they fall back to empty strings.
                Response.Write(Formatter.FormatError(string.Empty, sModule ?? string.Empty, sCommand ?? string.Empty, ex.Message));
            }
        }

        // <summary>
        // Headers carrying credentials are not written to the debug log
        // </summary>
        private static bool IsSensitiveHeader(string sKey)
        {
            // A null key returns false. Header names are compared case-insensitively, as HTTP
            // header names are.
            return sKey != null
                && (string.Equals(sKey, "Authorization", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sKey, "Proxy-Authorization", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sKey, "Cookie", StringComparison.OrdinalIgnoreCase));
        }
        #endregion

        #region Web Form Designer generated code
        /// <summary> Copied from a Template. </summary>
        override protected void OnInit(EventArgs e)
        {
            // 
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            // InitializeComponent runs first, so Page_Load is attached before the base
            // initialisation runs.
            base.OnInit(e);
        }


        /// <summary> Copied from a Template
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            Load += Page_Load;
        }
        #endregion

        /// <summary> QueryData only contains the header and querystring part</summary>
        public struct QueryData
        {
            public string usr;
            public string srv;
            public string mod;
            public string cmd;
            public string iid;
            public ArrayList keys;
            public ArrayList values;
        } // struct QueryData

    }// class NotCon

}
