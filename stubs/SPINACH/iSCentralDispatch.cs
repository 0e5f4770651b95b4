// Stand-in for SPINACH's iSCentralDispatch (the main-thread dispatch plug-in). The game only starts its runtime
// (InitDispatchRuntime) and hands it no work, so the runtime is one idle object that outlives scene loads.
using UnityEngine;

namespace SPINACH.iSCentralDispatch
{
	public class iSCentralDispatch : MonoBehaviour
	{
		static iSCentralDispatch runtime;

		public static void InitDispatchRuntime()
		{
			if (runtime != null)
				return;
			runtime = new GameObject("iSCentralDispatch").AddComponent<iSCentralDispatch>();
			DontDestroyOnLoad(runtime.gameObject);
		}
	}
}
