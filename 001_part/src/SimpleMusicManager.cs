/*
 * Plays one music clip on loop. Setup receives the clip through injection. Initialize then builds
 * an audio group system on the database's music group and starts the clip as looping 2D sound.
 */
using UnityEngine;
using Zenject;

public class SimpleMusicManager : IInitializable
{
    private AudioGroup musicClip;

    private AudioGroupSystem musicSystem;
    
    [Inject]
    public void Setup(AudioGroup musicClip)
    {
        this.musicClip = musicClip;
    }
    
    public void Initialize()
    {
        musicSystem = AudioGroupSystem.BuildSystem(2, 0, ItemDatabase.singleton.musicGroup).GetComponent<AudioGroupSystem>();
        
        musicSystem.PlayFXGroup2DLooping(musicClip);
    }
}
