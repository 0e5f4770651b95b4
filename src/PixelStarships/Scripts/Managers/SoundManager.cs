using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// The game's music and sound effects. This machine has no audio: the manager keeps the current track and the
    /// volumes (the options' "MusicVolume" and "SoundVolume") and plays nothing.
    /// </summary>
    public class SoundManager : SingletonManager<SoundManager>
    {
        string currentMusic;
        float currentMusicVolume = 1f;

        public void PlayMusic(string musicName)
        {
            if (musicName == currentMusic)
                return;
            currentMusic = musicName;
            currentMusicVolume = PlayerPrefs.GetFloat("MusicVolume", 1f);
        }

        public void SetCurrentMusicSourceVolume(float volume)
        {
            currentMusicVolume = volume;
        }

        public void PlaySound(string soundName)
        {
        }

        public void PlaySound(string soundName, Vector3 position)
        {
        }

        /// <summary>A sound the server lists as a file (a design's sound file id).</summary>
        public void PlaySound(int soundFileId, Vector3 position)
        {
        }
    }
}
