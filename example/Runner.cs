/*
 * Runs the game from text commands and reports what changed on screen. The constructor must run
 * first: it resets shared game state, releases every control, builds and loads scene 0, steps one
 * frame and prints the opening texts. Each Do call then turns control names into Input buttons,
 * axes and keys and steps Host a whole number of fixed frames. The held set feeds the two axes so
 * that opposite directions cancel. lastTexts keeps each Text's last printed string between
 * commands, so only differences are printed. Look gives a full listing on demand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

/// <summary>
/// The host: loads scene 0 and runs frames of a fixed 1/30 s, one command at a time.
/// After each command it prints each UI text whose content changed, as [object name] text.
/// </summary>
public class Runner
{
    /// <summary>
    /// Every Host.Step gets this same delta, so game time advances one thirtieth of a second per
    /// frame whatever the wall clock does.
    /// </summary>
    public const float FrameTime = 1f / 30f;
    /// <summary>
    /// Printed whenever a line fits none of these forms.
    /// </summary>
    public const string Commands =
        "Commands, one a line:\n" +
        "  hold NAME      hold a control down and run one frame\n" +
        "  release NAME   let it go and run one frame\n" +
        "  tap NAME       hold it for one frame, release it, run one more frame\n" +
        "  wait SECONDS   run frames for that much game time\n" +
        "  look           print what the screen shows\n" +
        "NAME: confirm, left, right, up, down, escape, r, return";

    /// <summary>
    /// IsControl accepts only these exact lower-case names, and Do lowercases the argument before
    /// checking. The constructor releases them in this order.
    /// </summary>
    static readonly string[] Controls = { "confirm", "left", "right", "up", "down", "escape", "r", "return" };

    readonly TextWriter output;
    /// <summary>
    /// Names currently down. Only the axis controls read it, through Axis.
    /// </summary>
    readonly HashSet<string> held = new HashSet<string>();
    /// <summary>
    /// Keyed by the Text component itself, so two texts with the same object name are tracked
    /// apart. A Text not seen before counts as empty.
    /// </summary>
    readonly Dictionary<Text, string> lastTexts = new Dictionary<Text, string>();

    public Runner(TextWriter output) : this(output, null)
    {
    }

    /// <summary>With a seed, the galaxy and every roll come out the same each run.</summary>
    public Runner(TextWriter output, int? seed)
    {
        this.output = output;
        if (seed.HasValue)
        {
            UnityEngine.Random.InitState(seed.Value);
        }
        // Debug.Log writes to Console.Out: send it to the same place, in order.
        if (output != Console.Out)
        {
            Console.SetOut(output);
        }
        // Resets process-wide state a previous run may have left, so Quit starts false and game
        // time runs at normal speed.
        Application.quitRequested = false;
        Time.timeScale = 1f;
        // Releases everything, so no button, key or axis stays set from an earlier run.
        foreach (string name in Controls)
        {
            SetControl(name, false);
        }
        // Scene0.Build makes the scene when it loads. The single step afterwards gives the new
        // objects one frame before the opening texts are printed.
        SceneManager.Register(0, Scene0.Build);
        SceneManager.LoadScene(0);
        Host.Step(FrameTime);
        PrintChangedTexts();
    }

    public bool Quit
    {
        get { return Application.quitRequested; }
    }

    /// <summary>Runs one command; returns false once the game has quit.</summary>
    public bool Do(string line)
    {
        // Once the game has quit, every command is refused, look included.
        if (Quit) return false;
        // Splits on runs of spaces and tabs. Words past the second are ignored, except that look
        // must stand alone.
        string[] words = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        string command = words[0].ToLowerInvariant();
        string arg = words.Length > 1 ? words[1].ToLowerInvariant() : null;
        float seconds;

        if (command == "look" && words.Length == 1)
        {
            Look();
        }
        else if (command == "wait" && arg != null && float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds >= 0)
        {
            // Rounded to whole frames: wait 0.5 runs 15 frames and wait 1 runs 30. wait 0.01
            // rounds to 0 and runs none, but still prints any changes.
            Frames((int)Math.Round(seconds * 30));
        }
        else if ((command == "hold" || command == "release" || command == "tap") && IsControl(arg))
        {
            // hold and tap press the control and release lets it go. One frame runs either way, so
            // holding an already held control just steps a frame.
            SetControl(arg, command != "release");
            Frames(1);
            // The press lasts a full frame before the release, so code that polls once per frame
            // sees it down, then up on the next frame.
            if (command == "tap")
            {
                SetControl(arg, false);
                Frames(1);
            }
        }
        else
        {
            // Bad input runs no frame, prints no text changes and keeps the runner going.
            output.WriteLine(Commands);
            return true;
        }
        PrintChangedTexts();
        return !Quit;
    }

    void Frames(int count)
    {
        // Stops as soon as the game asks to quit, so a long wait never steps past the quit frame.
        for (int i = 0; i < count && !Quit; i++)
        {
            Host.Step(FrameTime);
        }
    }

    static bool IsControl(string name)
    {
        return Array.IndexOf(Controls, name) >= 0;
    }

    void SetControl(string name, bool down)
    {
        // The set is updated before the switch so that Axis reads the new state.
        if (down) held.Add(name);
        else held.Remove(name);
        switch (name)
        {
            case "confirm": Input.SetButton("Confirm", down); break;
            case "left":
            // Both directions rebuild the axis from the set. Hold right gives 1; holding left as
            // well gives 0; releasing right then gives -1.
            case "right": Input.SetAxis("Horizontal", Axis("right", "left")); break;
            case "up":
            case "down": Input.SetAxis("Vertical", Axis("up", "down")); break;
            case "escape": Input.SetKey(KeyCode.Escape, down); break;
            case "r": Input.SetKey(KeyCode.R, down); break;
            case "return": Input.SetKey(KeyCode.Return, down); break;
        }
    }

    float Axis(string positive, string negative)
    {
        return (held.Contains(positive) ? 1 : 0) - (held.Contains(negative) ? 1 : 0);
    }

    void PrintChangedTexts()
    {
        foreach (Text t in UnityEngine.Object.FindObjectsOfType<Text>())
        {
            string now = t.text ?? string.Empty;
            string before;
            // For a new Text, before stays null and compares as empty: a new empty text prints
            // nothing, a new non-empty one prints.
            lastTexts.TryGetValue(t, out before);
            if (now != (before ?? string.Empty))
            {
                output.WriteLine("[" + t.gameObject.name + "] " + now);
            }
            // Stored even when unchanged, so every Text found on this pass is remembered.
            lastTexts[t] = now;
        }
    }

    /// <summary>
    /// Prints, in the order the objects were made, each active object with a visible sprite in the
    /// camera's view (path, sprite, colour, position), each active image and each looping sound
    /// that plays aloud; then each active text that is not empty.
    /// </summary>
    public void Look()
    {
        Camera cam = Camera.main;
        foreach (Component c in UnityEngine.Object.FindObjectsOfType<Component>())
        {
            SpriteRenderer sr = c as SpriteRenderer;
            Image image = c as Image;
            AudioSource source = c as AudioSource;
            // Sprites with zero alpha are skipped, so a fully transparent overlay stays out of the
            // listing until its colour changes. Each component matches at most one branch, and the
            // sprite test comes first.
            if (sr != null && sr.enabled && sr.sprite != null && sr.color.a > 0 && InView(sr.bounds, cam))
            {
                string sheet;
                string sprite = sr.sprite.name;
                // Clothing sheets reuse the same frame names, so the sheet is prefixed to tell
                // them apart: sheet suit with frame guy_idle prints as suit/guy_idle.
                if (Scene0.SheetOf.TryGetValue(sr.sprite, out sheet)) sprite = sheet + "/" + sprite;
                Vector3 p = sr.transform.position;
                output.WriteLine(Path(c.transform) + " [" + sprite + "] " + Format(sr.color) + " at " + Format(p.x) + ", " + Format(p.y));
            }
            else if (image != null)
            {
                Color shown = image.color;
                // Multiplies in the canvas renderer's alpha so that a fading image shows the alpha
                // actually drawn. Colour alpha 1 with renderer alpha 0.5 prints 0.5.
                shown.a *= image.canvasRenderer.GetAlpha();
                output.WriteLine(Path(c.transform) + " [image] " + Format(shown));
            }
            else if (source != null && source.isPlaying && source.loop && source.volume > 0)
            {
                output.WriteLine(Path(c.transform) + " [sound " + source.clip.name + "] playing");
            }
        }
        foreach (Text t in UnityEngine.Object.FindObjectsOfType<Text>())
        {
            if (!string.IsNullOrEmpty(t.text))
            {
                output.WriteLine("[" + t.gameObject.name + "] " + t.text);
            }
        }
    }

    static bool InView(Bounds b, Camera cam)
    {
        Vector3 c = cam.transform.position;
        // Orthographic half height; the half width is that times the aspect. Size 5 with aspect
        // 1.6 gives a box 16 wide and 10 high around the camera. Bounds that overlap the box at
        // all count as in view.
        float h = cam.orthographicSize;
        float w = h * cam.aspect;
        return b.max.x >= c.x - w && b.min.x <= c.x + w && b.max.y >= c.y - h && b.min.y <= c.y + h;
    }

    static string Path(Transform t)
    {
        // Built leaf first, prepending each parent in turn, as in Scene/Ship/Contents/Player/Guy.
        string path = t.name;
        for (Transform p = t.parent; p != null; p = p.parent)
        {
            path = p.name + "/" + path;
        }
        return path;
    }

    static string Format(float f)
    {
        // At most two decimals, with trailing zeros dropped and a dot whatever the culture: 0.5
        // prints 0.5, 1 prints 1 and 0.333 prints 0.33.
        return f.ToString("0.##", CultureInfo.InvariantCulture);
    }

    static string Format(Color c)
    {
        return "rgba(" + Format(c.r) + ", " + Format(c.g) + ", " + Format(c.b) + ", " + Format(c.a) + ")";
    }
}
