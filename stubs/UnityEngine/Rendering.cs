// Stand-in for Unity's rendering types (Camera, Canvas, CanvasGroup, Material, Texture2D, Sprite, ParticleSystem):
// nothing is drawn; they keep the values the game sets and do the arithmetic their names say.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TextureFormat
	{
		RGBA32 = 4
	}

	public enum FilterMode
	{
		Point,
		Bilinear,
		Trilinear
	}

	public enum SpriteMeshType
	{
		FullRect,
		Tight
	}

	public class Camera : Behaviour
	{
		// Stands for the scenes' setting: a pixel-art scene's camera is pixel-perfect, one world unit a screen pixel
		// (Unity's own default, 5, would make the screen 18 units wide while the ship's grid cells are 25 apart).
		public float orthographicSize = Screen.height / 2f;

		/// <summary>An orthographic camera at its transform's position: the screen's centre is the camera's position.</summary>
		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			float unitsPerPixel = 2f * orthographicSize / Screen.height;
			Vector3 camera = transform.position;
			// The given z is kept and the camera's rotation ignored, whereas Unity reads z as a
			// distance in front of the camera.
			return new Vector3(camera.x + (position.x - Screen.width / 2f) * unitsPerPixel, camera.y + (position.y - Screen.height / 2f) * unitsPerPixel, position.z);
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			float pixelsPerUnit = Screen.height / (2f * orthographicSize);
			Vector3 camera = transform.position;
			return new Vector3((position.x - camera.x) * pixelsPerUnit + Screen.width / 2f, (position.y - camera.y) * pixelsPerUnit + Screen.height / 2f, position.z - camera.z);
		}
	}

	public class Canvas : Behaviour
	{
		public Camera worldCamera;
	}

	public class CanvasGroup : Behaviour
	{
		public float alpha = 1f;
		public bool interactable = true;
		public bool blocksRaycasts = true;
		public bool ignoreParentGroups;
	}

	public class Material : Object
	{
		readonly Dictionary<string, float> floats = new Dictionary<string, float>();

		Material() { }
		/// <summary>
		/// Only the float properties are copied, so the copy's color starts white and its offset
		/// zero, unlike Unity, which copies every property.
		/// </summary>
		public Material(Material source) { if (source != null) foreach (var p in source.floats) floats[p.Key] = p.Value; }

		public Color color { get; set; } = Color.white;
		public Vector2 mainTextureOffset { get; set; }
		public float GetFloat(string name) { return floats.TryGetValue(name, out float v) ? v : 0f; }
		public void SetFloat(string name, float value) { floats[name] = value; }
	}

	public class Texture : Object
	{
		public FilterMode filterMode { get; set; }
		public virtual int width { get; protected set; }
		public virtual int height { get; protected set; }
	}

	/// <summary>Images are not decoded: LoadImage reads a PNG's size and the pixels stay blank.</summary>
	public class Texture2D : Texture
	{
		Color[] pixels;

		Texture2D() : this(0, 0) { }
		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

		public Texture2D(int width, int height, TextureFormat format, bool mipChain)
		{
			Resize(width, height);
		}

		void Resize(int w, int h)
		{
			width = Math.Max(0, w);
			height = Math.Max(0, h);
			pixels = new Color[width * height];
		}

		public bool LoadImage(byte[] data)
		{
			byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
			// Only a PNG header is recognised, while Unity's LoadImage also accepts JPG data.
			if (data == null || data.Length < 24)
				return false;
			for (int i = 0; i < signature.Length; i++)
				if (data[i] != signature[i])
					return false;
			Resize(ReadBigEndian(data, 16), ReadBigEndian(data, 20));
			return true;
		}

		static int ReadBigEndian(byte[] data, int offset) { return data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]; }

		public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
		{
			var block = new Color[Math.Max(0, blockWidth) * Math.Max(0, blockHeight)];
			for (int j = 0; j < blockHeight; j++)
				for (int i = 0; i < blockWidth; i++)
					if (x + i >= 0 && x + i < width && y + j >= 0 && y + j < height)
						block[j * blockWidth + i] = pixels[(y + j) * width + x + i];
			return block;
		}

		/// <summary>
		/// This copies as many colours as both arrays hold, whereas Unity rejects an array shorter
		/// than width times height.
		/// </summary>
		public void SetPixels(Color[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
		public void Apply() { }
	}

	public class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }
		public Vector2 pivot { get; private set; }

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
		{
			return new Sprite { texture = texture, rect = rect, pivot = pivot };
		}
	}

	public class ParticleSystem : Component
	{
		int maxParticles = 1000;
		float duration = 5f;
		float rateOverTime = 10f;
		float velocityY;

		public MainModule main { get { return new MainModule(this); } }
		public EmissionModule emission { get { return new EmissionModule(this); } }
		public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(this); } }

		public struct MinMaxCurve
		{
			public float constant;
			public MinMaxCurve(float constant) { this.constant = constant; }
			public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
		}

		public struct MainModule
		{
			readonly ParticleSystem system;
			internal MainModule(ParticleSystem system) { this.system = system; }
			public int maxParticles { get { return system.maxParticles; } set { system.maxParticles = value; } }
			public float duration { get { return system.duration; } }
		}

		public struct EmissionModule
		{
			readonly ParticleSystem system;
			internal EmissionModule(ParticleSystem system) { this.system = system; }
			public MinMaxCurve rateOverTime { get { return system.rateOverTime; } set { system.rateOverTime = value.constant; } }
		}

		public struct VelocityOverLifetimeModule
		{
			readonly ParticleSystem system;
			internal VelocityOverLifetimeModule(ParticleSystem system) { this.system = system; }
			public MinMaxCurve y { get { return system.velocityY; } set { system.velocityY = value.constant; } }
		}
	}
}
