/*
 * Loads the server's sprite list into two lookups, one by id and one by key, and gives out sprites
 * with an image attached when asked. DownloadSprites and LoadSprites both hand ParseSprites on as
 * the parser. ParseSprites fills new dictionaries and swaps them in under the lock on
 * blankSprites, so a lookup sees either the old set or the new one, never a half-filled one. Every
 * lookup goes through WithImage, which finds the image file in FileManager's fileList and builds
 * the image with AssetFileManager. Until that file is listed there, the sprite gets only a blank
 * image.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// Keeps the server's sprites: each is a rectangle of an image file. A sprite's unitySprite is made from the
    /// downloaded image file (AssetFileManager.ConvertAssetToSprite); while that file can't be had it is a blank
    /// sprite of the same size, and the image is tried again the next time the sprite is asked for.
    /// </summary>
    public class SpriteManager : SingletonManager<SpriteManager>
    {
        /// <summary>
        /// Replaced whole by ParseSprites rather than edited, and read only under the lock on
        /// blankSprites.
        /// </summary>
        Dictionary<int, Sprite> spritesById = new Dictionary<int, Sprite>();
        Dictionary<string, Sprite> spritesByKey = new Dictionary<string, Sprite>();
        /// <summary>
        /// Holds the sprites whose unitySprite is a blank placeholder. It is also the lock for both
        /// dictionaries and for every unitySprite change, so it must not be reassigned.
        /// </summary>
        readonly HashSet<Sprite> blankSprites = new HashSet<Sprite>();

        /// <summary>
        /// Passes DownloadXml the ListSprites address, the file name Sprites.txt and ParseSprites;
        /// del and failAction are handed on unchanged.
        /// </summary>
        public void DownloadSprites(SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            StartCoroutine(DownloadXml(SingletonManager<Configuration>.Instance.ServerUrl + "/FileService/ListSprites", "Sprites.txt", "Sprites", null, ParseSprites, del, failAction));
        }

        /// <summary>
        /// Reads the text saved as Sprites.txt through LoadXML and parses it with the same
        /// ParseSprites, without starting a coroutine.
        /// </summary>
        public void LoadSprites(SimpleManager.DownloadDelegate del)
        {
            ReadXML(SingletonManager<Configuration>.Instance.ServerUrl + "/FileService/ListSprites", del, LoadXML("Sprites.txt"), "Sprites", ParseSprites);
        }

        void ParseSprites(string xml)
        {
            var byId = new Dictionary<int, Sprite>();
            var byKey = new Dictionary<string, Sprite>();
            foreach (string spriteXml in ReadElements(xml, "Sprite"))
            {
                Sprite sprite = PSObject.Deserialize<Sprite>(spriteXml);
                // If an id or key appears twice, the element read last wins. A sprite with an
                // empty key can be found by id only.
                byId[sprite.SpriteId] = sprite;
                if (!string.IsNullOrEmpty(sprite.SpriteKey))
                    byKey[sprite.SpriteKey] = sprite;
            }
            lock (blankSprites)
            {
                spritesById = byId;
                spritesByKey = byKey;
            }

            SaveVersion("SpriteVersion", () => SingletonManager<SystemManager>.Instance.settings.SpriteVersion);
        }

        public Sprite GetSpriteById(int spriteId)
        {
            Sprite sprite;
            // An unknown id leaves sprite null, and WithImage then returns null.
            lock (blankSprites)
                spritesById.TryGetValue(spriteId, out sprite);
            return WithImage(sprite);
        }

        public Sprite GetSpriteByKey(string spriteKey)
        {
            Sprite sprite = null;
            lock (blankSprites)
            {
                // TryGetValue throws on a null key, so a null key is treated as not found.
                if (spriteKey != null)
                    spritesByKey.TryGetValue(spriteKey, out sprite);
            }
            return WithImage(sprite);
        }

        /// <summary>Gives the sprite its image, from its image file when that has been downloaded, else a blank one.</summary>
        Sprite WithImage(Sprite sprite)
        {
            if (sprite == null)
                return null;
            lock (blankSprites)
            {
                // A sprite with a real image is returned at once. A blank one falls through so its
                // image file is tried again.
                if (sprite.unitySprite != null && !blankSprites.Contains(sprite))
                    return sprite;
                UnityEngine.Sprite image = null;
                File file = SingletonManager<FileManager>.Instance.fileList.Find(f => f.Id == sprite.ImageFileId);
                if (file != null)
                    image = SingletonManager<AssetFileManager>.Instance.ConvertAssetToSprite(file.AwsFilename, sprite.X, sprite.Height + sprite.Y, sprite.Width, sprite.Height);
                if (image == null)
                {
                    // A blank from an earlier miss is kept rather than rebuilt. A new blank is a
                    // Width x Height texture with a centred pivot and 100 pixels per unit.
                    if (sprite.unitySprite == null)
                        sprite.unitySprite = UnityEngine.Sprite.Create(new Texture2D(sprite.Width, sprite.Height), new Rect(0, 0, sprite.Width, sprite.Height), new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.Tight, new Vector4(0, 0, 0, 0));
                    blankSprites.Add(sprite);
                }
                else
                {
                    sprite.unitySprite = image;
                    blankSprites.Remove(sprite);
                }
            }
            return sprite;
        }
    }
}
