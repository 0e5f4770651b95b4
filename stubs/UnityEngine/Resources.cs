// Stand-in for Unity (Resources): the game's assets are not in this build, so every load answers a blank placeholder
// of the asked type, the same one for the same path. A load without a type answers a prefab (a placeholder
// GameObject in no scene) unless the start named the path's type with Engine.RegisterAsset; a component type named so
// is a component the prefab's root carries (its scripts).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Resources
	{
		static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
		static readonly Dictionary<string, Type[]> assetTypes = new Dictionary<string, Type[]>();

		internal static void Clear()
		{
			loaded.Clear();
			assetTypes.Clear();
		}

		internal static void RegisterAsset(string path, Type[] types) { assetTypes[path] = types; }

		public static Object Load(string path)
		{
			return Load(path, assetTypes.TryGetValue(path, out Type[] types) && !typeof(Component).IsAssignableFrom(types[0]) ? types[0] : typeof(GameObject));
		}

		public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

		public static Object Load(string path, Type systemTypeInstance)
		{
			string key = systemTypeInstance.FullName + ":" + path;
			if (loaded.TryGetValue(key, out Object asset) && asset)
				return asset;
			string name = path.Substring(path.LastIndexOf('/') + 1);
			if (systemTypeInstance == typeof(GameObject) || systemTypeInstance == typeof(Object))
			{
				asset = Engine.CreatePlaceholder(name, null, true);
				if (assetTypes.TryGetValue(path, out Type[] scripts))
					foreach (Type script in scripts)
						if (typeof(Component).IsAssignableFrom(script))
							Engine.AddComponent((GameObject)asset, script, true, true);
			}
			else if (typeof(Component).IsAssignableFrom(systemTypeInstance))
				asset = Engine.AddComponent(Engine.CreatePlaceholder(name, null, true), systemTypeInstance, true, true);
			else
			{
				asset = (Object)Activator.CreateInstance(systemTypeInstance, true);
				asset.name = name;
			}
			loaded[key] = asset;
			return asset;
		}

		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation { finished = true }; }
	}
}
