/*
 * Looks up the global address list through ExGAL. GetXmlData keeps the last trimmed User element.
 * ExecuteQuery calls Show with that user and iid whatever cmd is, and uses cmd only in an error
 * reply.
 */
using System;
using System.Xml;
using ElnoTorBTI;

namespace elnotor
{
	internal class GalHandler : RequestHandler
	{
		private string		user	= string.Empty;

		public GalHandler()
		{
		}

		public override string
			ExecuteQuery(string userId, string serverName, string cmd, string iid, string xml)
		{
            int[]	keys	= null;
            string[]	values	= null;

			try
			{
	            GetParameters(xml, out keys, out values);

				ExGAL	gal	= new ExGALClass();
				return	gal.Show(serverName, user, userId, iid, PROVIDER_EXCHANGE);
			}
			catch (Exception e)
			{
				return Formatter.FormatError("", "GalHandler", cmd, e.Message);
			}
		}

		protected override void GetXmlData(string xml)
		{
			XmlDocument	doc	= new XmlDocument();
			doc.XmlResolver	= null;
			// Parsing happens outside the try, so malformed XML propagates to the caller. Errors
			// inside the loop are swallowed.
			doc.LoadXml(xml);
				
			XmlNode		root = doc.DocumentElement;
			
			try
			{
				foreach (XmlNode node in root.ChildNodes)
					if (node.Name == "User")
						user = node.InnerText.Trim();
			}
			catch (Exception)
			{
			}
		}
	}
}
