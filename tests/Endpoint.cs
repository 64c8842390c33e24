/*
 * Runs a throwaway HTTP server for tests. The constructor picks a free loopback port, starts an
 * HttpListener and a background thread that records each request's headers and body under a lock
 * on Headers and answers with the constructor's text. Dispose closes the listener, which makes
 * GetContext throw; the empty catch then ends the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
	/// <summary>
	/// A local HTTP endpoint on 127.0.0.1 that answers every POST with a fixed text and keeps the
	/// requests' headers and bodies.
	/// </summary>
	internal class Endpoint : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		internal readonly string Url;
		internal readonly List<WebHeaderCollection> Headers = new List<WebHeaderCollection>();
		internal readonly List<string> Bodies = new List<string>();

		internal Endpoint(string answer)
		{
			int port = FreePort();
			Url = "http://127.0.0.1:" + port + "/Routing.aspx";
			// The prefix covers the whole port, so a request to Url's /Routing.aspx path matches
			// it.
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						HttpListenerContext ctx = listener.GetContext();
						lock (Headers)
						{
							Headers.Add((WebHeaderCollection)ctx.Request.Headers);
							// The body is read as UTF-16 (Encoding.Unicode), while the answer goes
							// back as UTF-8.
							Bodies.Add(new StreamReader(ctx.Request.InputStream, Encoding.Unicode).ReadToEnd());
						}
						byte[] data = Encoding.UTF8.GetBytes(answer);
						ctx.Response.OutputStream.Write(data, 0, data.Length);
						ctx.Response.Close();
					}
				}
				catch (Exception)
				{
				}
			}) { IsBackground = true }.Start();
		}

		internal static int FreePort()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
