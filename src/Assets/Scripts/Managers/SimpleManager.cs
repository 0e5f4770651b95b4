using System;
using System.Collections;
using System.Collections.Generic;

namespace PixelStarships
{
	/// <summary>
	/// The shapes of the callbacks the managers answer with once a server call or a read has finished:
	/// the url asked, a message ("Success" or the reason of the failure), whether it succeeded, and an action to retry with.
	/// </summary>
	public static class SimpleManager
	{
		public delegate void GenericDelegate();

		public delegate void DownloadDelegate(string url, string message, bool success, Action failAction = null);

		public delegate void DownloadStackDelegate(Stack stack, string url, string message, bool success, Action failAction = null);

		public delegate void DownloadListDelegate<T>(List<T> list, string url, string message, bool success, Action failAction = null);
	}
}
