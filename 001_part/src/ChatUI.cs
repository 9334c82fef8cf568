using UnityEngine;
using TMPro;
using UnityEngine.Events;
using UnityEngine.UI;
using System;
using I2.Loc;
using System.Collections.Generic;

/// <summary>
/// Runs a dialogue panel that types out each line of a ChatDefinition. FillWindow starts at the
/// first line. SwitchCharSet picks one of two panels from the line's set ID, shows the speaker's
/// model, starts talking audio and resets the reveal. Update grows the visible character count from
/// elapsed time, then fades in and bobs the next button once the line is fully shown. HitContinue
/// completes a line that is still typing; a later press advances, or runs the end action after the
/// last line.
/// </summary>
public class ChatUI : MonoBehaviour
{
    public GameObject chatSet1;
    public GameObject chatSet2;

    /// <summary>
    /// Characters revealed per second.
    /// </summary>
    public float textSpeed;
    public float buttonMashForgivenessTime;

    public Animator set1Animator;
    public TextMeshProUGUI set1Text;
    public Text set1Title;
    public Animator set2Animator;
    public TextMeshProUGUI set2Text;
    public Text set2Title;
    public Graphic nextButton;

    public float buttonFadeInTime;
    public AnimationCurve buttonFadeInCurve;
    Vector3 nextButtonStartPos;

    public float buttonBounceInterval;
    public AnimationCurve buttonBounceCurve;

    int chatIndex;
    /// <summary>
    /// Time when the current line's reveal began; it may lie in the future to delay the reveal.
    /// </summary>
    float prevStart;
    ChatDefinition currentDef;
    TextMeshProUGUI currentText;

    [Header("Audio")]
    public AudioGroup continueFX;

    AudioGroupPlayer audioPlayer;
    string currentString;

    Dictionary<CharacterDefinition, GameObject> characterMap;

    public void FillWindow(ChatDefinition def, float delay = 0)
    {
        currentDef = def;
        chatIndex = 0;
        SwitchCharSet();
        // Set after SwitchCharSet, which resets prevStart to now, so that the delay takes effect.
        prevStart = Time.time + delay;

        ChatUICameraHookup.staticCamera.gameObject.SetActive(true);
    }

    void Start()
    {
        nextButtonStartPos = nextButton.transform.localPosition;
    }

    void SetupAudio()
    {
        // Audio components are added once and reused; the source is fully 3D under VR and 2D
        // otherwise.
        if (audioPlayer == null)
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.spatialBlend = GlobalVREnabler.enabled ? 1 : 0;
            source.playOnAwake = false;
            audioPlayer = gameObject.AddComponent<AudioGroupPlayer>();
        }
    }

    public void Close()
    {
        ChatUICameraHookup.staticCamera.gameObject.SetActive(false);
    }

    void Update()
    {
        // Stops once chatIndex passes the last line, as it does after HitContinue runs the end
        // action.
        if (currentDef != null && currentDef.characters.Length > chatIndex)
        {
            // Example: textSpeed 30 with 1 s elapsed shows 30 characters; during a FillWindow
            // delay the value is negative and is clamped to 0.
            float d = (Time.time - prevStart) * textSpeed;
            if (d < 0)
            {
                d = 0;
            }
            currentText.maxVisibleCharacters = (int)d;

            // Restarts the speaker's talking sound whenever it stops, for as long as a line is on
            // screen.
            if (!audioPlayer.source.isPlaying)
            {
                CharacterDefinition character = currentDef.characters[chatIndex];
                if (character != null)
                {
                    audioPlayer.PlayAudioGroup(character.talking);
                }
            }

            if (d >= currentString.Length && nextButton != null)
            {
                //There is no upper bound and we clamp
                float endTime = (prevStart + (currentString.Length / textSpeed));
                Color c = nextButton.color;
                c.a = buttonFadeInCurve.Evaluate((Time.time - endTime) / buttonFadeInTime);
                nextButton.color = c;

                // Repeat wraps time into one bounce interval, so the curve loops.
                nextButton.transform.localPosition = nextButtonStartPos + Vector3.up * buttonBounceCurve.Evaluate(Mathf.Repeat(Time.time, buttonBounceInterval));
            }
        }
    }

    void SwitchCharSet()
    {
        chatSet1.SetActive(false);
        chatSet2.SetActive(false);
        currentText = null;
        Animator currentAnim = null;

        // The button is hidden at the start of every line and fades in only after the line is
        // fully typed.
        if (nextButton != null)
        {
            Color c = nextButton.color;
            c.a = 0f;
            nextButton.color = c;
        }

        // Set ID 0 uses the first panel; any other value uses the second.
        int charSet = currentDef.setIDs[chatIndex];
        CharacterDefinition character = currentDef.characters[chatIndex];

        if (charSet == 0)
        {
            currentText = set1Text;
            currentAnim = set1Animator;

            if (character != null)
            {
                set1Title.text = LocalizationManager.GetTranslation(character.displayName);
                ShowCharacter(character);
            }

            chatSet1.SetActive(true);
        }
        else
        {
            currentText = set2Text;
            currentAnim = set2Animator;

            if (character != null)
            {
                set2Title.text = LocalizationManager.GetTranslation(character.displayName);
                ShowCharacter(character);
            }

            chatSet2.SetActive(true);
        }
        CharacterDefinition prevCharacter = null;

        if (chatIndex > 0) {
            prevCharacter = currentDef.characters[chatIndex - 1];
        }

        SetupAudio();

        // Talking audio restarts only for a new speaker or when nothing is playing, so consecutive
        // lines from one speaker don't cut the sound.
        if (character != null && (character != prevCharacter || !audioPlayer.source.isPlaying))
        {
            audioPlayer.PlayAudioGroup(character.talking);
        }

        currentString = LocalizationManager.GetTranslation(currentDef.texts[chatIndex], true, 0, true, true);
        currentText.text = currentString;
        // The reveal restarts from zero for the new line.
        currentText.maxVisibleCharacters = 0;

        currentAnim.Play(currentDef.anims[chatIndex]);

        prevStart = Time.time;
    }



    public void ShowCharacter(CharacterDefinition c)
    {
        if (characterMap == null)
        {
            characterMap = new Dictionary<CharacterDefinition, GameObject>();

        }

        // Every cached model is hidden first, so only the current speaker shows; a speaker without
        // a model leaves none visible.
        foreach (KeyValuePair<CharacterDefinition, GameObject> pair in characterMap)
        {
            pair.Value.SetActive(false);
        }

        if (!characterMap.ContainsKey(c))
        {
            if (c.model != null)
            {
                // Each character's model is created once and reused on later lines.
                GameObject res = Instantiate(c.model);
                res.transform.SetParent(ChatUICharacterHookup.characterParent, false);
                res.transform.localPosition = Vector3.zero;
                res.transform.localRotation = Quaternion.identity;
                characterMap[c] = res;
            }
            else
            {
                return;
            }
        }

        characterMap[c].SetActive(true);
    }

    public void HitContinue(Action endAction)
    {
        // A press while typing only finishes the line. Setting prevStart to 0 makes the next
        // Update compute its count from the whole of Time.time, normally past the line's length.
        if (Time.time - prevStart <= (currentString.Length / textSpeed))
        {
            //Snap it, do not progress
            prevStart = 0;
        }
        else
        {
            chatIndex++;

            // After the last line the index stays past the end, which also stops Update; no
            // continue sound plays.
            if (chatIndex >= currentDef.characters.Length)
            {
                if (endAction != null)
                {
                    endAction();
                }
            }
            else
            {
                SwitchCharSet();
                AudioGroupSystem.fxSystem.PlayUIFXGroup(continueFX, transform);
            }
        }
    }
}
