/*
 * Plays a dialogue sequence on a story text, with a sound fade-in and an optional splash screen at
 * start. Start lowers the global audio volume and begins Fadeout, which hides the splash and then
 * either plays dialogue 0 or ends the intro and starts the phone ringing once. UseInfoBooth locks
 * player movement and picks a sequence from the call stage. Sequence types out each Dialogue,
 * waits for Confirm, runs the entry's event, and stops at an entry marked end. Every start of a
 * sequence first stops all coroutines on this object, so only one sequence, fade or end-game timer
 * runs at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class Story : MonoBehaviour
{
    #region Singleton
    /// <summary>
    /// Set in Awake, so the last instance to wake is the one other scripts reach.
    /// </summary>
    public static Story e;
    #endregion

    /// <summary>
    /// Confirm presses count in Sequence only while this is true; Start clears it.
    /// </summary>
    public bool input;
    public bool skipAll;
    public bool noIntroOnStart;

    [Header("Sound")]
    public bool fadeSound = true;
    public float maxVolume = 1f;

    public Image blackScreen;

    public bool pressToAdvanceStory;

    public Text storyText;

    [Header("Time")]
    public float scrambleTime = 1f;

    [Header("Splash")]
    public Image splashScreen;
    public bool pressToEndSplash;
    public float splashFadeOutStart;
    public float splashFadeOutDuration;
    static bool hasRepeated = false;

    [Serializable]
    public class Dialogue
    {
        /// <summary>
        /// Holds the text shown on screen; its length also sets the typing time.
        /// </summary>
        [Multiline]
        public string name;
        public float timeToStart = 1f;
        public float timeToEnd = 1f;
        /// <summary>
        /// Used for both the fade-in and the fade-out of this entry.
        /// </summary>
        public float fadeTime;
        public string eventName;
        /// <summary>
        /// Stops the sequence after this entry and slides the screen out; without it the loop runs
        /// to the next entry.
        /// </summary>
        public bool end;
    }
    public Dialogue[] dialogues;

    Vector3 startPos;

    public AudioSource scrambleSource;

    public Transform introRoot;

    private void Awake()
    {
        e = this;
    }

    // Start is called before the first frame update
    void Start()
    {
        input = false;

        // Kept just above zero, then raised by SoundFadeIn.
        AudioListener.volume = 0.0001f;

        if (storyText)
        {
            storyText.text = string.Empty;
        }

        skipAll = false;

        if (!skipAll)
        {
            StartCoroutine(Fadeout());

            // With no splash screen, StartSequence stops the Fadeout just started, so the intro
            // plays at once rather than after the splash delay.
            if (!splashScreen && !noIntroOnStart)
            {
                StartSequence(0);
            }

            // Started after StartSequence, which stops every coroutine on this object.
            StartCoroutine(SoundFadeIn());
        }
        else
        {
            StartCoroutine(SoundFadeIn());

            splashScreen.gameObject.SetActive(false);

            EndIntro();
        }
    }

    private IEnumerator SoundFadeIn()
    {
        yield return new WaitForSeconds(0.2f);

        if (fadeSound)
        {
            while(AudioListener.volume < maxVolume)
            {
                // Rises by the frame time, so reaching a maxVolume of 1 takes about one second.
                AudioListener.volume += Time.deltaTime;
                yield return null;
            }

            AudioListener.volume = maxVolume;
        }
    }

    private IEnumerator Fadeout()
    {
        yield return null;
        yield return null;
        yield return new WaitForSeconds(splashFadeOutStart);

        if (splashScreen)
        {
            splashScreen.CrossFadeAlpha(0f, splashFadeOutDuration, false);
        }

        yield return new WaitForSeconds(splashFadeOutDuration);

        if (splashScreen)
        {
            splashScreen.gameObject.SetActive(false);
        }

        if (!noIntroOnStart)
        {
            StartSequence(0);
        }
        else
        {
            EndIntro();

            // Static, so the phone rings on this path only once while the program runs, even if a
            // new Story is created.
            if (firstTime)
            {
                firstTime = false;

                Phone.e.StartRinging();
            }
        }
    }

    public void StartSequenceByEventName(string eventName)
    {
        // The first entry with a matching eventName wins; later duplicates are never reached.
        for(int i=0;i<dialogues.Length;i++)
        {
            if (dialogues[i].eventName == eventName)
            {
                StartSequence(i);
                return;
            }
        }

        Debug.Log("Sequence with eventName " + eventName + " not found");
    }

    float endTime;
    public void StartSequence(int i)
    {
        if (!storyText)
        {
            return;
        }

        // Also stops a Fadeout, SoundFadeIn or EndGame that is still running.
        StopAllCoroutines();

        StarMap.e.ScreenSlideIn();
        StarMap.e.ShowScreenContents(introRoot, new Text[] { storyText });

        StartCoroutine(Sequence(i));
    }

    #region Call

    public enum Call { Intro, Info, End }
    public Call call = Call.Intro;

    static bool firstTime = true;

    #endregion

    #region Call
    public void UseInfoBooth()
    {
        Phone.e.EndRinging();

        Converse();

        switch (call)
        {
            case Call.Intro:
                StartIntro();
                StartSequence(0);
                // Only the Intro case moves call on, to Info.
                call++;
                break;
            case Call.Info:
                StartSequenceByEventName("StartInfo");
                break;
            case Call.End:
                StartSequenceByEventName("EndGame");
                break;
        }
    }

    private void Converse()// called on Booth active
    {
        Writer.e.Hide();

        Movement.e.enabled = false;
        Movement.e.GetComponent<Collider2D>().enabled = false;
        Movement.e.animator.SetInteger("walk", 0);
    }

    private void EndConverse()
    {
        Movement.e.enabled = true;
        Movement.e.GetComponent<Collider2D>().enabled = true;
    }
    #endregion

    private IEnumerator Sequence(int i)
    {
        while (i < dialogues.Length)
        {
            storyText.gameObject.SetActive(true);

            storyText.horizontalOverflow = HorizontalWrapMode.Wrap;

            // Zero duration with ignoreTimeScale hides the text at once, before the start delay.
            storyText.CrossFadeAlpha(0f, 0f, true);

            yield return new WaitForSeconds(dialogues[i].timeToStart);

            storyText.CrossFadeAlpha(1f, dialogues[i].fadeTime, false);

            storyText.text = string.Empty;

            if (scrambleSource)
            {
                scrambleSource.Play();
            }

            if (scrambleTime > 0)
            {
                // Typing time grows with the text: 20 characters at a scrambleTime of 0.05 take 1
                // second.
                float sTime = dialogues[i].name.Length * scrambleTime;

                storyText.DOText(dialogues[i].name, sTime, true, ScrambleMode.None).SetEase(Ease.Linear);
            }
            else
            {
                storyText.text = dialogues[i].name;
            }


            if (!pressToAdvanceStory)
            {
                yield return new WaitForSeconds(dialogues[i].timeToEnd);
            }
            else
            {
                // Exits when Confirm is pressed or when the typed text reaches full length, so an
                // early press cuts the typing short.
                while (!(Input.GetButtonDown("Confirm") && input) && storyText.text.Length != dialogues[i].name.Length)
                {
                    yield return null;
                }
            }

            if (scrambleSource)
            {
                scrambleSource.Stop();
            }

            NextSound();

            // Kills the typing tween and writes the full text, so a skipped line still shows
            // completely.
            storyText.DOKill();
            storyText.text = dialogues[i].name;

            // Waits a frame so the press that ended typing is not read again as the confirm below.
            yield return null;

            while (!(Input.GetButtonDown("Confirm") && input))
            {
                yield return null;
            }
            ConfirmSound();

            storyText.CrossFadeAlpha(0f, dialogues[i].fadeTime, false);

            storyText.text = string.Empty;

            // Runs after the text is cleared; an event such as EndGame starts its coroutine
            // alongside this one.
            DoEvent(dialogues[i].eventName);

            if (dialogues[i].end)
            {
                EndSequence();
                break;
            }

            i++;
        }
    }

    void NextSound()
    {
        Aud.Play2D(StarMap.e.selectClip, StarMap.e.selectVolume);
    }

    void ConfirmSound()
    {
        Aud.Play2D(StarMap.e.confirmClip, StarMap.e.confirmVolume);
    }

    public void StopSequence()
    {
        StopAllCoroutines();
    }

    private void EndSequence()
    {
        StarMap.e.ScreenSlideOut();
        StarMap.e.HideScreenContents(introRoot, new Text[] { storyText });
    }

    private void DoEvent(string eventName)
    {
        // Empty names return here, and names with no case fall through the switch, so neither does
        // anything.
        if (eventName == string.Empty)
        {
            return;
        }

        switch (eventName)
        {
            case "StartIntro":
                StartIntro();
                break;
            case "EndIntro":
                EndIntro();
                break;
            case "EndGame":
                StartCoroutine(EndGame());
                break;
            case "StartInfo":
                StarMap.e.ShowProtoArrows();
                break;
            case "ShowArrows":
                StarMap.e.ShowProtoArrows();
                break;
            case "ShowItems":
                StarMap.e.ShowProtoTrinkets();
                break;
        }
    }

    void StartIntro()
    {
        StarMap.e.starFieldGraphical.SetActive(true);
    }

    void EndIntro()
    {
        StarMap.e.DestroyProtoArrows();

        EndConverse();
    }

    IEnumerator EndGame()
    {
        // Restarts after a two-second delay unless a new sequence stops this coroutine first.
        yield return new WaitForSeconds(2f);

        StarMap.e.Restart();
    }
}
