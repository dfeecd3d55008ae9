// Stand-in for the bank's online-banking site, which cannot be had here: a small web server on
// 127.0.0.1 and a free port that serves the pages of a folder (a page per state the scraper
// passes through), answers a form post with the page at the form's action path, and keeps the
// requests it received.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace Portal
{
	public class PortalRequest
	{
		public string Method;
		public string Path;
		public NameValueCollection Fields;
	}

	public class PortalServer
	{
		public readonly string Url;
		public readonly List<PortalRequest> Requests = new List<PortalRequest>();
		private readonly string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal");
		private readonly HttpListener listener = new HttpListener();

		/// <summary>Serves the portal pages beside this assembly.</summary>
		public PortalServer()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
			probe.Stop();
			listener.Prefixes.Add(Url);
			listener.Start();
			new Thread(Run) { IsBackground = true }.Start();
		}

		private void Run()
		{
			while (listener.IsListening)
			{
				Serve(listener.GetContext());
			}
		}

		private void Serve(HttpListenerContext context)
		{
			string fields = context.Request.Url.Query.TrimStart('?');
			if (context.Request.HasEntityBody)
			{
				fields = new StreamReader(context.Request.InputStream, Encoding.ASCII).ReadToEnd();
			}
			string path = context.Request.Url.AbsolutePath;
			lock (Requests)
			{
				Requests.Add(new PortalRequest { Method = context.Request.HttpMethod, Path = path, Fields = HttpUtility.ParseQueryString(fields, Encoding.UTF8) });
			}
			string file = Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/'));
			if (File.Exists(file))
			{
				context.Response.ContentType = file.EndsWith(".csv") ? "text/csv; charset=utf-8" : file.EndsWith(".pdf") ? "application/pdf" : "text/html; charset=utf-8";
				byte[] page = File.ReadAllBytes(file);
				context.Response.OutputStream.Write(page, 0, page.Length);
			}
			else
			{
				context.Response.StatusCode = 404;
			}
			context.Response.Close();
		}
	}
}
