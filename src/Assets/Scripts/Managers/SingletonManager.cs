using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;

namespace PixelStarships
{
	/// <summary>
	/// A manager that lives for the whole game: as a Singleton, Instance finds the live one or makes a GameObject
	/// that holds it, and it outlives scene loads. It keeps the server's XML answers in a cache on the device
	/// (SaveXml/LoadXML) and reads them (ReadXML), and posts the game's requests to the server (Post).
	/// </summary>
	public class SingletonManager<T> : Singleton<T> where T : MonoBehaviour
	{
		/// <summary>The folder of the cached XML tables of the server the game talks to.</summary>
		static string DataFolder
		{
			get { return SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/"; }
		}

		/// <summary>Keeps a downloaded XML answer in the cache (fileName may name sub-folders).</summary>
		public void SaveXml(string fileName, string text)
		{
			string path = DataFolder + fileName;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			System.IO.File.WriteAllText(path, text ?? string.Empty);
		}

		/// <summary>The cached XML answer, or "" when none was saved.</summary>
		public string LoadXML(string fileName)
		{
			string path = DataFolder + fileName;
			return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : string.Empty;
		}

		/// <summary>
		/// Reads a server answer on a worker thread: an errorMessage in it is a failure; otherwise the element named
		/// nodeName is handed (as XML text) to parseAction. The delegate then hears of it on the main thread.
		/// </summary>
		public void ReadXML(string url, SimpleManager.DownloadDelegate del, string xml, string nodeName, Action<string> parseAction, Action failAction = null)
		{
			SharedManager sharedManager = SharedManager.Instance;
			sharedManager.RunActionAsync(nodeName, () =>
			{
				string message = "Success";
				bool success = false;
				try
				{
					string error = ServerError(xml);
					string node = error == null ? FindNode(xml, nodeName) : null;
					if (error != null)
						message = error;
					else if (node == null)
						message = "No " + nodeName + " in the server's answer.";
					else
					{
						parseAction(node);
						success = true;
					}
				}
				catch (Exception e)
				{
					message = e.Message;
				}
				if (!success)
					Debug.LogWarning("Reading " + nodeName + " failed: " + message);
				if (del != null)
					sharedManager.SendTaskToMainThread(() => del(url, message, success, failAction));
			});
		}

		/// <summary>The server's errorMessage (attribute or element) in an answer, or null.</summary>
		static string ServerError(string xml)
		{
			if (string.IsNullOrEmpty(xml))
				return "No data.";
			Match match = Regex.Match(xml, "errorMessage(?:=\"([^\"]*)\"|>([^<]*)<)");
			if (!match.Success)
				return null;
			return System.Net.WebUtility.HtmlDecode(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).Trim();
		}

		/// <summary>Downloads a table, keeps it in its cache file and reads it (ReadXML) with parseAction; clearAction
		/// empties the manager's list first.</summary>
		protected IEnumerator DownloadXml(string url, string fileName, string nodeName, Action clearAction, Action<string> parseAction, SimpleManager.DownloadDelegate del, Action failAction)
		{
			WWW w = new WWW(url);
			yield return w;

			if (!string.IsNullOrEmpty(w.error))
			{
				Debug.Log("Error .. " + w.error + "12345");
				if (del != null)
					del(w.url, w.error, false, failAction);
			}
			else
			{
				SaveXml(fileName, w.text);
				if (clearAction != null)
					clearAction();
				ReadXML(url, del, w.text, nodeName, parseAction, failAction);
			}
		}

		/// <summary>Keeps the version of a table just read, as the settings give it (on the main thread).</summary>
		protected static void SaveVersion(string key, Func<float> version)
		{
			Singleton<SharedManager>.Instance.SendTaskToMainThread(() =>
			{
				PlayerPrefs.SetFloat(key, version());
			});
		}

		/// <summary>The first element named nodeName, as XML text, or null.</summary>
		static string FindNode(string xml, string nodeName)
		{
			return ReadElements(xml, nodeName).FirstOrDefault();
		}

		/// <summary>The server's error in an answer, or null.</summary>
		protected static ServerMessage ReadErrorMessage(string xmlText)
		{
			string error = string.IsNullOrEmpty(xmlText) ? null : ServerError(xmlText);
			return error == null ? null : new ServerMessage(error);
		}

		/// <summary>Every element of that name in an answer, as XML text.</summary>
		protected static List<string> ReadElements(string xmlText, string name)
		{
			List<string> elements = new List<string>();
			XmlTextReader reader = new XmlTextReader(new StringReader(xmlText));
			while (!reader.EOF)
			{
				if (reader.NodeType == XmlNodeType.Element && reader.Name == name)
					elements.Add(reader.ReadOuterXml());
				else
					reader.Read();
			}
			return elements;
		}

		/// <summary>Posts to the server with the player's access token.</summary>
		protected IEnumerator Post(string url, Action<ServerMessage> endAction, Action<string> readAction, params object[] fields)
		{
			return Post(url, SingletonManager<UserManager>.Instance.userLogin.accessToken, endAction, readAction, fields);
		}

		/// <summary>
		/// Posts to the server (the fields go in the query and the form, the access token last) and answers the
		/// server's error, or null; readAction gets the answer's text first when there is no error.
		/// </summary>
		protected IEnumerator Post(string url, string accessToken, Action<ServerMessage> endAction, Action<string> readAction, params object[] fields)
		{
			WWWForm form = new WWWForm();
			string query = string.Empty;
			for (int i = 0; i < fields.Length; i += 2)
			{
				form.AddField((string)fields[i], fields[i + 1].ToString());
				query += (query == string.Empty ? "?" : "&") + fields[i] + "=" + WWW.EscapeURL(fields[i + 1].ToString());
			}
			form.AddField("accessToken", accessToken);
			query += (query == string.Empty ? "?" : "&") + "accessToken=" + accessToken;

			WWW w = new WWW(url + query, form);
			yield return w;

			if (!string.IsNullOrEmpty(w.error))
			{
				Debug.Log("Error .. " + w.error + "12345");
				if (endAction != null)
					endAction(new ServerMessage(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Connection Failure.")));
			}
			else
			{
				string xmlText = w.text;
				ServerMessage errorMessage = ReadErrorMessage(xmlText);
				if (errorMessage == null && readAction != null)
					readAction(xmlText);
				if (endAction != null)
					endAction(errorMessage);
			}
		}

		public virtual void OnDestroy()
		{
		}
	}
}
