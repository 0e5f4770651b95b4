// Stand-in for the game's server (not the server): it listens on 127.0.0.1 only and answers each service path the
// game calls, /{Service}/{Method}, with the file data/{Service}/{Method}.xml, whatever the query; where it has no
// file it answers an `errorMessage`, as the game's server does on a failure. Any other path is a file download
// (sprites, sounds): it gets a blank placeholder. Each service request is written to standard error.
// usage: GameServer <port> [data folder]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace GameServer
{
	public sealed class Server : IDisposable
	{
		// A 1x1 transparent PNG: the blank placeholder for every image the game downloads.
		static readonly byte[] BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

		readonly HttpListener listener = new HttpListener();
		readonly string dataFolder;

		public int Port { get; }

		public Server(int port, string dataFolder = null)
		{
			Port = port;
			this.dataFolder = dataFolder ?? Path.Combine(AppContext.BaseDirectory, "data");
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(Serve) { IsBackground = true, Name = "GameServer" }.Start();
		}

		void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (HttpListenerException)
				{
					return;
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(_ => Answer(context));
			}
		}

		void Answer(HttpListenerContext context)
		{
			string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
			byte[] body;
			string type;
			if (parts.Length == 2 && parts[1].IndexOf('.') < 0)
			{
				Console.Error.WriteLine("GameServer: " + context.Request.Url.PathAndQuery);
				string file = Path.Combine(dataFolder, parts[0], parts[1] + ".xml");
				body = File.Exists(file)
					? File.ReadAllBytes(file)
					: Encoding.UTF8.GetBytes("<" + parts[1] + " errorMessage=\"" + parts[0] + "/" + parts[1] + " is not answered by this server.\" />");
				type = "text/xml; charset=utf-8";
			}
			else
			{
				bool image = context.Request.Url.AbsolutePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
				body = image ? BlankPng : new byte[0];
				type = image ? "image/png" : "application/octet-stream";
			}
			try
			{
				context.Response.ContentType = type;
				context.Response.ContentLength64 = body.Length;
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
			catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
			{
				// The listener closed (the run ended) under an answer still being written.
			}
		}

		public void Dispose()
		{
			listener.Close();
		}

		public static void Main(string[] args)
		{
			if (args.Length < 1 || !int.TryParse(args[0], out int port))
			{
				Console.Error.WriteLine("usage: GameServer <port> [data folder]");
				Environment.ExitCode = 2;
				return;
			}
			using (new Server(port, args.Length > 1 ? Path.GetFullPath(args[1]) : null))
			{
				Console.Error.WriteLine("Game server stand-in listening on http://127.0.0.1:" + port + "/");
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
