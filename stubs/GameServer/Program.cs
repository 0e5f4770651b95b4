// Stand-in for the game's server (not the server): it listens on 127.0.0.1 only and answers each service path the
// game calls, /{Service}/{Method}, from its data folder, computing nothing: the file {Service}/{Method}.{value}.xml
// where the request sends that value (in its query or form), else {Service}/{Method}.xml; in the answer, each `{name}`
// becomes the request's value of `name`. Where it has no file it answers an `errorMessage`, as the game's server does
// on a failure. Folders given after the port overlay the sample data (data/): their files answer first. An empty
// part of a path is left out (and logged). /Pusher/{channel} answers the realtime channel's messages (the Pusher
// stand-in asks for them): Pusher/{channel}.xml, or none. Any other path is a file download (sprites, sounds): it
// gets a blank placeholder. Each service request is written to standard error.
// usage: GameServer <port> [overlay folder]...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GameServer
{
	public sealed class Server : IDisposable
	{
		// A 1x1 transparent PNG: the blank placeholder for every image the game downloads.
		static readonly byte[] BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

		readonly HttpListener listener = new HttpListener();
		// The folders answering, the first that holds a file answering first: the overlays, then the data folder.
		readonly string[] folders;

		public int Port { get; }

		public Server(int port, string dataFolder = null, params string[] overlays)
		{
			Port = port;
			folders = overlays.Append(dataFolder ?? Path.Combine(AppContext.BaseDirectory, "data")).ToArray();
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
				ThreadPool.QueueUserWorkItem(_ =>
				{
					try
					{
						Answer(context);
					}
					catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
					{
						// The listener closed (the run ended) under a request still being read or answered.
					}
				});
			}
		}

		void Answer(HttpListenerContext context)
		{
			string path = context.Request.Url.AbsolutePath;
			string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
			byte[] body;
			string type;
			if (parts.Length == 2 && parts[1].IndexOf('.') < 0)
			{
				List<KeyValuePair<string, string>> values = Values(context.Request);
				bool realtime = parts[0] == "Pusher";
				if (!realtime)
					Console.Error.WriteLine("GameServer: " + context.Request.Url.PathAndQuery);
				if (path.Trim('/').Contains("//"))
					Console.Error.WriteLine("GameServer: an empty part of " + path + " left out: answered as /" + parts[0] + "/" + parts[1]);
				string file = values.Select(v => parts[1] + "." + v.Value).Append(parts[1])
					.Where(name => name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
					.SelectMany(name => folders.Select(folder => Path.Combine(folder, parts[0], name + ".xml")))
					.FirstOrDefault(File.Exists);
				string answer = file != null ? File.ReadAllText(file)
					: realtime ? "<Channel />"
					: "<" + parts[1] + " errorMessage=\"" + parts[0] + "/" + parts[1] + " is not answered by this server.\" />";
				answer = Regex.Replace(answer, @"\{(\w+)\}", m => values.Where(v => v.Key == m.Groups[1].Value).Select(v => SecurityElement.Escape(v.Value)).DefaultIfEmpty(m.Value).First());
				body = Encoding.UTF8.GetBytes(answer);
				type = "text/xml; charset=utf-8";
			}
			else
			{
				bool image = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
				body = image ? BlankPng : new byte[0];
				type = image ? "image/png" : "application/octet-stream";
			}
			context.Response.ContentType = type;
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}

		// The request's values: its query's, then its form's (the game posts url-encoded forms).
		static List<KeyValuePair<string, string>> Values(HttpListenerRequest request)
		{
			string form = "";
			if (request.HasEntityBody)
				using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
					form = reader.ReadToEnd();
			return (request.Url.Query.TrimStart('?') + "&" + form).Split('&', StringSplitOptions.RemoveEmptyEntries)
				.Select(pair => pair.Split('=', 2))
				.Select(pair => new KeyValuePair<string, string>(Uri.UnescapeDataString(pair[0].Replace('+', ' ')), pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : ""))
				.ToList();
		}

		public void Dispose()
		{
			listener.Close();
		}

		public static void Main(string[] args)
		{
			if (args.Length < 1 || !int.TryParse(args[0], out int port))
			{
				Console.Error.WriteLine("usage: GameServer <port> [overlay folder]...");
				Environment.ExitCode = 2;
				return;
			}
			using (new Server(port, null, args.Skip(1).Select(Path.GetFullPath).ToArray()))
			{
				Console.Error.WriteLine("Game server stand-in listening on http://127.0.0.1:" + port + "/");
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
