using System;
using System.Xml;
using System.Collections;
using System.Text;
using System.IO;

namespace fwError.Error
{
	/// <summary>
	/// Summary description for ErrorFormatter.
	/// </summary>
	public class ErrorFormatter
	{
		//Error XML-Tags (OERR)
		private const string ROOT="OERR";
		/// <summary>
		/// These tag names form the format GetErrorInfo parses. Renaming one breaks reading error
		/// strings built with the old name.
		/// </summary>
		private const string INFO ="info";
		private const string PARAMETER_LIST="plist";
		private const string PARAMETER="p";
		private const string NAME="n";
		private const string VALUE="v";
		private const string ERROR="err";
		private const string SOURCE="s";
		private const string DESCRIPTION="d";

		/// <summary>Get the Error Information</summary>
		/// <param name="errorXml">Parameter information in xml format</param>
		/// <param name="number">out Error Number</param>
		/// <param name="source">out Error source</param>
		/// <param name="description">out Error description</param>
		/// <returns>void</returns>
		public static void GetErrorInfo(string errorXml, out int number,
			out string source, out string description)
		{
			try 
			{
				XmlDocument doc = new XmlDocument();
				// With no resolver, LoadXml resolves no external DTDs or entities.
				doc.XmlResolver = null;
				doc.PreserveWhitespace = false;
				doc.LoadXml(errorXml);
				// A missing err, n, s or d element gives null and a NullReferenceException. A
				// non-numeric n throws FormatException.
				XmlNode xErrNode = doc.SelectSingleNode("descendant::"+INFO+"/"+ERROR,null);
				number = Convert.ToInt32(xErrNode.SelectSingleNode("descendant::"+NAME,null).InnerText);
				source = xErrNode.SelectSingleNode("descendant::"+SOURCE,null).InnerText;
				description = xErrNode.SelectSingleNode("descendant::"+DESCRIPTION,null).InnerText;
			}
			catch (Exception) 
			{
				throw;
			}
		}//end of GetErrorInfo
	
		/// <summary>Creates an xml description of an error</summary>
		/// <param name="errorNumber">A number for the error</param>
		/// <param name="source">The source of the error</param>
		/// <param name="description">A description</param>
		/// <param name="parameters">A Hashtable with Key, Value parameters(optional, pass null if not applicable)</param>
		/// <returns>Xml</returns>
	
		public static string CreateXmlError(int errorNumber, string source, string description, Hashtable parameters)
		{
			StringBuilder sbXml	= new StringBuilder();
			XmlTextWriter xtw = null;
			try 
			{
				// Output shape: OERR > info > plist (p > n, v per parameter), then err > n
				// (number), s (source), d (description).
				xtw = new XmlTextWriter(new StringWriter(sbXml));
				//ROOT element
				xtw.WriteStartElement(ROOT);
				
				//Info element
				xtw.WriteStartElement(INFO);
				//parameter list		
				xtw.WriteStartElement(PARAMETER_LIST);
				if(parameters!=null)
				{
					// Hashtable key order is unspecified, so parameter order can vary. A
					// non-string key throws InvalidCastException, and a null value throws on
					// ToString.
					foreach(string sName in parameters.Keys)
					{
						xtw.WriteStartElement(PARAMETER);
						xtw.WriteStartElement(NAME);
						xtw.WriteString(sName);
						xtw.WriteEndElement();//NAME
						xtw.WriteStartElement(VALUE);
						xtw.WriteString(parameters[sName].ToString());
						xtw.WriteEndElement();//VALUE
						xtw.WriteEndElement();//PARAMETER
					}
				}
				xtw.WriteEndElement();//PARAMETERLIST
				//Error
				xtw.WriteStartElement(ERROR);
				xtw.WriteStartElement(NAME);
				xtw.WriteString(Convert.ToString(errorNumber));
				xtw.WriteEndElement();
				xtw.WriteStartElement(SOURCE);
				xtw.WriteString(source);
				xtw.WriteEndElement();
				xtw.WriteStartElement(DESCRIPTION);
				xtw.WriteString(description);
				xtw.WriteEndElement();
				xtw.WriteEndElement();//Error
				xtw.WriteEndElement();//Info
				xtw.WriteEndElement();//Root
				xtw.Flush();
			}
			catch (Exception e) 
			{
				// On a writing failure the exception message is returned instead of XML, so the
				// result is not guaranteed to parse.
				return e.Message;
			}
			return sbXml.ToString();
		}// End of CreateXmlError

	}
}
