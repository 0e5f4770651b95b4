// Stand-in for EasyTTSUtil (the text-to-speech plug-in): there is no speech here, so it speaks nothing.
public static class EasyTTSUtil
{
	public static void SpeechFlush(string text, float volume, float rate, float pitch) { }
	public static void StopSpeech() { }
}
