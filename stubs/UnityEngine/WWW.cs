// Stand-in for Unity (WWW, WWWForm): real HTTP to the address given, done in the background.
// A request is done from the frame after the one that made it (its answer waited for then): runs repeat frame for frame.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class WWWForm
	{
		internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

		public void AddField(string fieldName, string value) { fields.Add(new KeyValuePair<string, string>(fieldName, value ?? "")); }
		public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString()); }
	}

	public class WWW : CustomYieldInstruction, IDisposable
	{
		static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
		readonly Task task;
		readonly string address;
		readonly int frame = Time.frameCount;
		byte[] body = new byte[0];
		string failure;

		public WWW(string url) : this(url, (WWWForm)null) { }

		public WWW(string url, WWWForm form)
		{
			address = url;
			HttpContent content = form == null ? null : new FormUrlEncodedContent(form.fields);
			task = Fetch(content);
		}

		public WWW(string url, byte[] postData)
		{
			address = url;
			task = Fetch(postData == null ? null : new ByteArrayContent(postData));
		}

		async Task Fetch(HttpContent content)
		{
			try
			{
				using (HttpResponseMessage response = content == null ? await client.GetAsync(address).ConfigureAwait(false) : await client.PostAsync(address, content).ConfigureAwait(false))
				{
					body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
					if (!response.IsSuccessStatusCode)
						failure = (int)response.StatusCode + " " + response.ReasonPhrase;
				}
			}
			catch (Exception e)
			{
				failure = e.InnerException?.Message ?? e.Message;
			}
		}

		void Wait() { task.Wait(); }

		// A request is in progress during the frame that made it; from the next frame on it is done, its answer
		// waited for if need be, so that a run takes the same frames whatever the network's speed.
		public bool isDone { get { if (Time.frameCount == frame) return false; Wait(); return true; } }
		public override bool keepWaiting { get { return !isDone; } }
		public string url { get { return address; } }
		public float progress { get { return isDone ? 1f : 0f; } }
		public string error { get { return isDone ? failure : null; } }
		public byte[] bytes { get { Wait(); return body; } }
		public string text { get { Wait(); return Encoding.UTF8.GetString(body); } }

		public static string EscapeURL(string s) { return Uri.EscapeDataString(s ?? ""); }

		public void Dispose() { }
	}
}
