using UnityEngine;

public static class Aud
{
    /// <summary>
    /// Plays a clip once on a new object, which is destroyed when the clip is over.
    /// </summary>
    public static void Play2D(AudioClip clip, float volume, float pitch = 1f)
    {
        GameObject go = new GameObject("Sound " + clip.name);
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = volume;
        source.pitch = pitch;
        source.Play();
        Object.Destroy(go, clip.length / pitch);
    }
}
