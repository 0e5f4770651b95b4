using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;

namespace PixelStarships
{
	/// <summary>
	/// A manager that lives for the whole game: as a Singleton, Instance finds the live one or makes a GameObject
	/// that holds it, and it outlives scene loads. It keeps the server's XML answers in a cache on the device
	/// (SaveXml/LoadXML) and reads them (ReadXML).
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

		/// <summary>The first element named nodeName, as XML text, or null.</summary>
		static string FindNode(string xml, string nodeName)
		{
			XmlTextReader reader = new XmlTextReader(new StringReader(xml));
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element && reader.Name == nodeName)
					return reader.ReadOuterXml();
			}
			return null;
		}

		public virtual void OnDestroy()
		{
		}
	}
}
