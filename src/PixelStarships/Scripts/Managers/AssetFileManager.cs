/*
 * Downloads asset files from the configured file server into an AssetFiles folder under device
 * storage, then loads stored images back as point-filtered textures or cropped sprites. A batch
 * download shares one stack and one set of callback fields across several coroutines: each
 * coroutine pops a file, downloads it, and on success pops the next. Failed downloads are retried
 * per file name, and progress or failure is reported through whichever delegate was set. Sprite
 * creation reads the same folder that downloads write to, so a file must be downloaded before it
 * can be converted.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using PixelStarships;

namespace PixelStarships
{
    public class AssetFileManager : SingletonManager<AssetFileManager>
    {
        /// <summary>
        /// Textures cleared by DestroyTexturesInMemory; that method destroys each entry and then
        /// empties the stack.
        /// </summary>
        private Stack textureStack = new Stack();

        /// <summary>
        /// Adds the user's serverTimeDiff to the local write time; a missing file yields the
        /// configured OriginDate.
        /// </summary>
        public System.DateTime GetLastModifiedDateOfFile(string filepath)
        {
            if (System.IO.File.Exists(filepath))
            {
                FileInfo fi = new FileInfo(filepath);
                return fi.LastWriteTime + SingletonManager<UserManager>.Instance.user.serverTimeDiff;
            }
            return SingletonManager<Configuration>.Instance.OriginDate;
        }

        /// <summary>
        /// Maps a content type to a file extension by exact, case-sensitive match, so "Image/png"
        /// matches but "image/png" returns an empty string. Both wav types map to ".wav", and
        /// octet-stream maps to ".caf".
        /// </summary>
        public string GetContentType(string type)
        {
            switch (type)
            {
                case "Image/png":
                    return ".png";
                case "audio/x-wav":
                    return ".wav";
                case "audio/wav":
                    return ".wav";
                case "audio/ogg":
                    return ".ogg";
                case "audio/mp3":
                    return ".mp3";
                case "application/octet-stream":
                    return ".caf";
                default:
                    return string.Empty;                
            }
        }
        
        /// <summary>
        /// fileProgress is a percentage from 0 to 100, and success is false on a stall or on final
        /// failure.
        /// </summary>
        public delegate void DownloadAssetsDelegate(string url, int fileProgress, string message, bool success, System.Action failAction = null);

        /// <summary>
        /// Protected, so code outside the class hierarchy cannot construct it with new.
        /// </summary>
        protected AssetFileManager()
        {
        }

        /// <summary>
        /// Shared work queue, popped by every download coroutine of the current batch.
        /// </summary>
        private Stack requiredArray;

        /// <summary>
        /// Retry count per file name; an entry is removed on success or after the last retry.
        /// </summary>
        private Dictionary<string, int> fileFails = new Dictionary<string, int>();
        private SimpleManager.DownloadDelegate Del;
        private DownloadAssetsDelegate AssetsDel;
        /// <summary>
        /// Starts up to threadLimit coroutines; downloadNext does nothing on an empty stack, so 3
        /// files with a limit of 10 start only 3. Only AssetsDel is set here, so a Del from an
        /// earlier call stays active.
        /// </summary>
        public void downloadAssets(Stack fileStacks, DownloadAssetsDelegate del, int threadLimit = 10)
        {
            requiredArray = fileStacks;
            AssetsDel = del;
            for(int i=0;i<threadLimit;i++){
                downloadNext();
            }
        }

        /// <summary>
        /// Same as the overload above but sets Del, leaving any earlier AssetsDel in place.
        /// </summary>
        public void downloadAssets(Stack fileStacks, SimpleManager.DownloadDelegate del, int threadLimit = 10)
        {
            requiredArray = fileStacks;
            Del = del;
            for(int i=0;i<threadLimit;i++){
                downloadNext();
            }
        }

        /// <summary>
        /// Pops one File and downloads it by its AwsFilename; called again after each success to
        /// keep the pool busy.
        /// </summary>
        private void downloadNext()
        {
            if(requiredArray.Count > 0){
                File file = requiredArray.Pop() as File;
                this.StartCoroutine(downloadAsset(file.AwsFilename));
            }
        }

        public IEnumerator downloadAsset(string fileName, System.Action failAction = null)
        {
            string fullPath = SingletonManager<Configuration>.Instance.DeviceStoragePath + "/AssetFiles/" + fileName;
            Debug.LogWarning("Downloading " + fileName);
            // Removing the old copy first means a failed download leaves no outdated file behind.
            if (System.IO.File.Exists(fullPath))
                System.IO.File.Delete(fullPath);
            string urlPath = (SingletonManager<Configuration>.Instance.IsUsingWebPlayer) ?
                SingletonManager<Configuration>.Instance.FileServerUrl :
                ((Debug.isDebugBuild || Application.isEditor) ? SingletonManager<Configuration>.Instance.FileServerUrl : SingletonManager<Configuration>.Instance.FileServerUrl);
            WWW w = new WWW(urlPath + fileName);
            float lastProgress = 0;
            float lastProgressTimeElapsed = 0;
            if (SingletonManager<Configuration>.Instance.IsUsingWebPlayer)
            {
                yield return w;
            }else{
                // Polls once per frame. Progress is reported only while AssetsDel is set and the
                // download is unfinished, as a ceiling percentage, so 0.421 becomes 43.
                while (!w.isDone && string.IsNullOrEmpty(w.error))
                {
                    yield return null;
                    if (AssetsDel != null && w.progress < 1)
                    {
                        if (lastProgress != w.progress)
                        {
                            lastProgress = w.progress;
                            lastProgressTimeElapsed = 0;
                            AssetsDel(w.url, Mathf.CeilToInt(w.progress * 100), fileName, true);
                        }else
                        {
                            // The timer grows only while progress is unchanged and resets on any
                            // change. After more than 60 seconds of frame time it reports failure
                            // and ends without retrying or starting the next file.
                            if (lastProgressTimeElapsed > 60f)
                            {
                                AssetsDel(w.url, Mathf.CeilToInt(w.progress * 100), fileName, false);
                                yield break;
                            }
                            lastProgressTimeElapsed += Time.deltaTime;
                        }
                        
                    }
                    

                }
            }
            // Bytes are written only when there is no error, so a failed attempt creates no file.
            if (w.bytes != null && string.IsNullOrEmpty(w.error))
            {
                System.IO.File.WriteAllBytes(fullPath, w.bytes);
            }
            if (!string.IsNullOrEmpty(w.error))
            {
                Debug.LogWarning("Fail file: " + fileName);
                int fails;
                // Unknown names leave fails at 0.
                fileFails.TryGetValue(fileName, out fails);
                // Failures 1 to 3 raise the count and restart this file. On the fourth failure
                // fails is 3, so the entry is removed and failure is reported: four attempts in
                // all.
                if (fails < 3)
                {
                    fileFails[fileName] = fails + 1;
                    this.StartCoroutine(downloadAsset(fileName));
                }
                else
                {
                    fileFails.Remove(fileName);
                    if (Del != null)
                        Del(w.url, "Failed to download " + fileName, false);

                    if (AssetsDel != null)
                        AssetsDel(w.url, Mathf.CeilToInt(w.progress * 100), fileName, false);
                }
            }
            else
            {
                // Both delegates are notified, AssetsDel with 100. The next file is then popped,
                // which is how the pool advances.
                if (Del != null)
                    Del(w.url, fileName, true);

                if (AssetsDel != null)
                    AssetsDel(w.url, 100, fileName, true);
                Debug.Log("Download file: " + fileName);
                fileFails.Remove(fileName);
                downloadNext();
            }
        }

        /// <summary>
        /// A 0×0 texture is created, and LoadImage then resizes it to the image. Returns null when
        /// the file is absent.
        /// </summary>
        public Texture2D ConvertAssetToTexture(string fileName)
        {
            string fullPath = SingletonManager<Configuration>.Instance.DeviceStoragePath + "/AssetFiles/" + fileName;
            if (System.IO.File.Exists(fullPath))
            {
                Texture2D tex;
                tex = new Texture2D(0, 0, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Point;
                tex.LoadImage(System.IO.File.ReadAllBytes(fullPath));                
                return tex;
            }
            return null;
        }

        /// <summary>
        /// yStart is measured from the top of the image. The region is copied into a new texture,
        /// and the sprite is built from that copy.
        /// </summary>
        public UnityEngine.Sprite ConvertAssetToSprite(string fileName, float xStart, float yStart, float width, float height, float xPivot = 0.5f, float yPivot = 0.5f, bool customBorder = false, float borderX = 0, float borderY = 0, float borderZ = 0, float borderW = 0)
        {
            string fullPath = SingletonManager<Configuration>.Instance.DeviceStoragePath + "/AssetFiles/" + fileName;
            if (System.IO.File.Exists(fullPath))
            {
                Texture2D tex;
                tex = new Texture2D(0, 0, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Point;
                tex.LoadImage(System.IO.File.ReadAllBytes(fullPath));

                // Converts to Unity's bottom-left origin. Example: texture height 256 and yStart
                // 42 give y = 214.
                Rect offset = new Rect(xStart, tex.height - yStart, width, height);

                int x = Mathf.FloorToInt(offset.x);
                int y = Mathf.FloorToInt(offset.y);
                int w = Mathf.FloorToInt(offset.width);
                int h = Mathf.FloorToInt(offset.height);

                Color[] newTexture = new Color[w * h];

                // GetPixels returns its own array and replaces the one allocated just above. x, y,
                // w and h are floored from the float inputs.
                newTexture = tex.GetPixels(x, y, w, h);

                Texture2D croppedImage = new Texture2D(w, h, TextureFormat.RGBA32, false);
                croppedImage.filterMode = FilterMode.Point;
                croppedImage.SetPixels(newTexture);
                croppedImage.Apply();

                // The full source texture is destroyed once its pixels are copied, so only the
                // cropped texture survives.
                Object.Destroy(tex);
                tex = croppedImage;

                UnityEngine.Sprite sprite;
                if (customBorder)
                {
                    sprite = UnityEngine.Sprite.Create(tex, new Rect(0, 0, width, height), new Vector2(xPivot, yPivot), 100, 0, SpriteMeshType.Tight, new Vector4(borderX, borderY, borderZ, borderW));
                }
                else
                {
                    // Default borders are a third of each side, so a 48×30 sprite gets 16, 10, 16,
                    // 10.
                    sprite = UnityEngine.Sprite.Create(tex, new Rect(0, 0, width, height), new Vector2(xPivot, yPivot), 100, 0, SpriteMeshType.Tight, new Vector4(width / 3f, height / 3f, width / 3f, height / 3f));
                }
                return sprite;
            }
            return null;
        }

        

        public void DestroyTexturesInMemory()
        {
            var textures = textureStack.ToArray();
            foreach(Texture2D tex in textures)
            {
                Object.Destroy(tex);
            }
            textureStack.Clear();
        }

        /// <summary>
        /// Passes Height + Y as yStart so the crop's bottom edge lines up. With Y 10, Height 32 and
        /// a texture of height 256, the crop starts at row 214.
        /// </summary>
        public void SetImage(Image img, Sprite sprite, string file, bool nativeSize = true, bool sliced = false)
        {
            img.sprite = ConvertAssetToSprite(file, sprite.X, sprite.Height + sprite.Y, sprite.Width, sprite.Height, 0.5f, 0.5f);
            if (sliced)
                img.type = Image.Type.Sliced;
            if (nativeSize)
                img.SetNativeSize();
        }

        
    }
}
