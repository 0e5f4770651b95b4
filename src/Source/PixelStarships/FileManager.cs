/*
 * Loads the server's file list, either downloaded or read from Files.txt. It keeps the list parsed
 * in fileList and as raw text in fileXML. SpriteManager looks files up here by Id to build sprite
 * images.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PixelStarships
{
	/// <summary>Keeps the server's list of asset files (images, sounds) with the dates they last changed.</summary>
	public class FileManager : SingletonManager<FileManager>
	{
		public List<File> fileList = new List<File>();
		public string fileXML;

		public void DownloadFiles(SimpleManager.DownloadDelegate del, Action failAction = null)
		{
			StartCoroutine(DownloadXml(SingletonManager<Configuration>.Instance.ServerUrl + "/FileService/ListFiles", "Files.txt", "Files", null, ParseFiles, del, failAction));
		}

		public void LoadFiles(SimpleManager.DownloadDelegate del)
		{
			ReadXML(SingletonManager<Configuration>.Instance.ServerUrl + "/FileService/ListFiles", del, LoadXML("Files.txt"), "Files", ParseFiles);
		}

		void ParseFiles(string xml)
		{
			// A new list replaces the old one, so no entry from an earlier list remains.
			fileList = ReadElements(xml, "File").Select(PSObject.Deserialize<File>).ToList();
			fileXML = xml;
			SaveVersion("FileVersion", () => SingletonManager<SystemManager>.Instance.settings.FileVersion);
		}
	}
}
