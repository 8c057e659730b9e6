/*
 * Shows prompts in one UI text. A warning started by Warn covers the kept prompt for warnTime
 * seconds, then ForceStopWarn puts the kept prompt back. Display and Hide change the kept prompt
 * but write the text only when no warning runs.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class Writer : MonoBehaviour
{
    public static Writer e;

    public Text text;
    public GameObject pausePrompt;
    public string confirmName = "Confirm";
    public string moveName = "Arrows";
    public float warnTime = 3f;

    string kept = string.Empty;
    bool warning;

    void Awake()
    {
        e = this;
    }

    /// <summary>
    /// Shows a prompt and keeps it. A running warning stays on top until it ends.
    /// </summary>
    public void Display(string message)
    {
        kept = Controls(message);
        if (!warning)
        {
            text.text = kept;
        }
    }

    public void Warn(string message)
    {
        // A new warning cancels the running one's timer, so it lasts the full warnTime.
        StopAllCoroutines();
        StartCoroutine(Warning(Controls(message)));
    }

    IEnumerator Warning(string message)
    {
        warning = true;
        text.text = message;
        yield return new WaitForSeconds(warnTime);
        ForceStopWarn();
    }

    /// <summary>
    /// Clears the kept prompt. A running warning is left to finish.
    /// </summary>
    public void Hide()
    {
        kept = string.Empty;
        if (!warning)
        {
            text.text = kept;
        }
    }

    public void ForceStopWarn()
    {
        // Called early, this ends the warning at once and cancels its pending timer.
        StopAllCoroutines();
        warning = false;
        text.text = kept;
    }

    public void ShowPausePrompt()
    {
        pausePrompt.SetActive(true);
    }

    public void HidePausePrompt()
    {
        pausePrompt.SetActive(false);
    }

    string Controls(string message)
    {
        // With the default names, "Press _CONFIRM_" becomes "Press Confirm".
        return message.Replace("_CONFIRM_", confirmName).Replace("_MOVE_", moveName);
    }
}
