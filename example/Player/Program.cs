// The start. Unity would load the game's first scene, LoadingScene, and run frames; this does that part and no more.
// It fills the engine stand-in's scene table (each scene with its root components, and the lengths of the arrays
// that the game's code indexes on them), loads LoadingScene, runs frames, and reads commands on standard input,
// as a person's taps would reach the game through the scenes' buttons:
//   frames N                  run N frames
//   call Type.Method [args]   call a public method of the active component of that type
//   set Type.field value      set an InputField's text or a Slider's value (or a plain field)
//   screen                    print the active texts, with the scene's name
// At the end of its input it prints the screen once and exits.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Player
{
	public static class Program
	{
		public static void Main()
		{
			Start();
			string line;
			while ((line = Console.In.ReadLine()) != null)
				Execute(line, Console.Out);
			PrintScreen(Console.Out);
		}

		public static void Start()
		{
			Scenes.Register();
			SceneManager.LoadScene("LoadingScene");
			Engine.RunFrames(1);
		}

		public static void Execute(string line, TextWriter output)
		{
			List<string> words = Split(line);
			if (words.Count == 0 || words[0].StartsWith("#"))
				return;
			switch (words[0])
			{
				case "frames":
					Engine.RunFrames(int.Parse(words[1], CultureInfo.InvariantCulture));
					break;
				case "screen":
					PrintScreen(output);
					break;
				case "call":
					Call(words[1], words.Skip(2).ToArray(), output);
					break;
				case "set":
					Set(words[1], words.Count > 2 ? words[2] : "", output);
					break;
				default:
					output.WriteLine("unknown command: " + words[0]);
					break;
			}
		}

		public static void PrintScreen(TextWriter output)
		{
			output.WriteLine("[" + Engine.ActiveSceneName + "]");
			foreach (string text in Engine.ScreenTexts())
				output.WriteLine(text);
		}

		static Component Find(string typeName, TextWriter output)
		{
			Type type = Scenes.GameType(typeName);
			Component component = type == null ? null : UnityEngine.Object.FindObjectOfType(type) as Component;
			if (component == null)
				output.WriteLine("no active " + typeName);
			return component;
		}

		static void Call(string target, string[] args, TextWriter output)
		{
			int dot = target.LastIndexOf('.');
			Component component = Find(target.Substring(0, dot), output);
			if (component == null)
				return;
			string name = target.Substring(dot + 1);
			MethodInfo method = component.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
				.FirstOrDefault(m => m.Name == name && args.Length <= m.GetParameters().Length && args.Length >= m.GetParameters().Count(p => !p.IsOptional));
			if (method == null)
			{
				output.WriteLine("no method " + target + " taking " + args.Length + " arguments");
				return;
			}
			ParameterInfo[] parameters = method.GetParameters();
			object[] values = parameters.Select((p, i) => i < args.Length ? Convert(args[i], p.ParameterType) : p.DefaultValue).ToArray();
			object result = method.Invoke(component, values);
			if (result is IEnumerator routine && component is MonoBehaviour behaviour)
				behaviour.StartCoroutine(routine);
		}

		static void Set(string target, string value, TextWriter output)
		{
			int dot = target.LastIndexOf('.');
			Component component = Find(target.Substring(0, dot), output);
			if (component == null)
				return;
			FieldInfo field = component.GetType().GetField(target.Substring(dot + 1), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			object current = field?.GetValue(component);
			if (current is InputField input)
				input.text = value;
			else if (current is Slider slider)
				slider.value = float.Parse(value, CultureInfo.InvariantCulture);
			else if (field != null)
				field.SetValue(component, Convert(value, field.FieldType));
			else
				output.WriteLine("no field " + target);
		}

		static object Convert(string value, Type type)
		{
			if (type.IsEnum)
				return Enum.Parse(type, value);
			return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		static List<string> Split(string line)
		{
			var words = new List<string>();
			int i = 0;
			while (i < line.Length)
			{
				if (char.IsWhiteSpace(line[i]))
				{
					i++;
					continue;
				}
				int end;
				if (line[i] == '"')
				{
					end = line.IndexOf('"', i + 1);
					if (end < 0)
						end = line.Length;
					words.Add(line.Substring(i + 1, end - i - 1));
					i = end + 1;
				}
				else
				{
					end = i;
					while (end < line.Length && !char.IsWhiteSpace(line[end]))
						end++;
					words.Add(line.Substring(i, end - i));
					i = end;
				}
			}
			return words;
		}
	}

	/// <summary>The scenes of the game's build, with their root components: what the scene files would hold.</summary>
	public static class Scenes
	{
		static readonly Assembly Game = typeof(PixelStarships.FadeAnimator).Assembly;

		public static Type GameType(string name)
		{
			return Game.GetType("PixelStarships." + name) ?? Game.GetType(name);
		}

		static void Add(string scene, params string[] roots)
		{
			Engine.RegisterScene(scene, roots.Select(GameType).Where(t => t != null).ToArray());
		}

		public static void Register()
		{
			Add("LoadingScene", "DownloadSceneController");
			Add("IntroScene", "IntroSceneController");
			Add("MainScene", "MainSceneController", "MainSceneUIManager");
			Add("BattleScene", "BattleSceneController", "BattleSceneUIManager");
			Add("AdventureScene", "AdventureSceneController", "AdventureSceneUIManager");
			Add("InspectScene", "InspectSceneController", "InspectSceneUIManager");
			Add("LotteryScene", "LotterySceneController");
			Add("RewardCollectionScene", "RewardCollectionSceneController");
			Add("CrewDisplayScene", "CrewDisplaySceneController");
			Add("CrewMergeScene", "CrewMergeSceneController");
			Add("StoryScene", "StorySceneController");
			// Entities refer to each other at run time; the prefabs leave those references empty.
			Engine.LeaveUnset(GameType("GameEntity"));
			Engine.LeaveUnset(GameType("Grid"));
			Engine.SetArrayLength(typeof(UnityEngine.UI.Extensions.UILineRenderer), "Points", 2);
			foreach (string controller in new[] { "MainSceneController", "BattleSceneController", "InspectSceneController", "AdventureSceneController" })
				Engine.SetArrayLength(GameType(controller), "canvas", 1);
			Engine.SetArrayLength(GameType("IntroSceneController"), "storyTexts", 6);
			Engine.SetArrayLength(GameType("IntroSceneController"), "storyObjects", 1);
			Engine.SetArrayLength(GameType("CharacterEntity"), "parts", 3);
			Engine.SetArrayLength(GameType("AIMenuPanel"), "aiMenuSelectionPosition", 1);
			Engine.SetArrayLength(GameType("AdventureSceneController"), "battleLines", 1);
			Engine.SetArrayLength(GameType("RewardItemBox"), "layers", 1);
			Engine.RegisterAsset("BackgroundScroller", typeof(Material));
			Engine.RegisterAsset("HSBMaterial", typeof(Material));
		}
	}
}
