// Stand-in for SPINACH's iSCentralDispatch (the main-thread dispatch plug-in): InitDispatchRuntime sets up the one
// dispatcher object, which runs the work handed to it (from any thread) on the frame loop, in its Update.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SPINACH.iSCentralDispatch
{
	public class iSCentralDispatch : MonoBehaviour
	{
		static iSCentralDispatch runtime;
		static readonly Queue<Action> work = new Queue<Action>();

		public static void InitDispatchRuntime()
		{
			if (runtime != null)
				return;
			runtime = new GameObject("iSCentralDispatch").AddComponent<iSCentralDispatch>();
			DontDestroyOnLoad(runtime.gameObject);
		}

		/// <summary>Queues an action to run on the main thread at the next frame.</summary>
		public static void DispatchMainThread(Action action)
		{
			lock (work)
				work.Enqueue(action);
		}

		void Update()
		{
			while (true)
			{
				Action action;
				lock (work)
				{
					if (work.Count == 0)
						return;
					action = work.Dequeue();
				}
				action();
			}
		}
	}
}
