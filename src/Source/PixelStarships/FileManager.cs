using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using UnityEngine;

namespace PixelStarships
{
	/// <summary>Keeps the server's list of asset files (images, sounds) with the dates they last changed.</summary>
	public class FileManager : SingletonManager<FileManager>
	{
		public List<File> fileList = new List<File>();
		public string fileXML;

		public void DownloadFiles(SimpleManager.DownloadDelegate del, Action failAction = null)
		{
			StartCoroutine(DownloadFiles(SingletonManager<Configuration>.Instance.ServerUrl + "/FileService/ListFiles", del, failAction));
		}

		IEnumerator DownloadFiles(string url, SimpleManager.DownloadDelegate del, Action failAction)
		{
			WWW w = new WWW(url);
			yield return w;
			if (!string.IsNullOrEmpty(w.error))
			{
				Debug.Log("Error .. " + w.error);
				del(w.url, w.error, false, failAction);
			}
			else
			{
				SaveXml("Files.txt", w.text);
				ReadXML(url, del, w.text, "Files", ParseFiles, failAction);
			}
		}

		public void LoadFiles(SimpleManager.DownloadDelegate del)
		{
			ReadXML(SingletonManager<Configuration>.Instance.ServerUrl + "/FileService/ListFiles", del, LoadXML("Files.txt"), "Files", ParseFiles);
		}

		void ParseFiles(string xml)
		{
			List<File> files = new List<File>();
			XmlTextReader reader = new XmlTextReader(new StringReader(xml));
			while (!reader.EOF)
			{
				if (reader.NodeType == XmlNodeType.Element && reader.Name == "File")
					files.Add(PSObject.Deserialize<File>(reader.ReadOuterXml()));
				else
					reader.Read();
			}
			fileList = files;
			fileXML = xml;

			SharedManager.Instance.SendTaskToMainThread(() =>
			{
				PlayerPrefs.SetFloat("FileVersion", SingletonManager<SystemManager>.Instance.settings.FileVersion);
			});
		}
	}
}
