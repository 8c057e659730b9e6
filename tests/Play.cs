using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A game played through the example's runner, as a user types it. Any exception that the game
/// throws while it runs fails the test.
/// </summary>
public class Play : IDisposable
{
    public readonly StringWriter Output = new StringWriter();
    public readonly Runner Runner;
    readonly StringWriter errors = new StringWriter();

    public Play(int seed = 1)
    {
        // A new program run: the statics that a run starts with.
        typeof(Story).GetField("firstTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
        Movement.firstAct = false;
        Console.SetError(errors);
        Runner = new Runner(Output, seed);
        Wait(0.1f);
    }

    public void Dispose()
    {
        Assert.Equal(string.Empty, errors.ToString());
    }

    public void Do(params string[] commands)
    {
        foreach (string command in commands)
        {
            Runner.Do(command);
        }
    }

    public void Wait(float seconds)
    {
        Do("wait " + seconds.ToString(CultureInfo.InvariantCulture));
    }

    public void Confirm()
    {
        Do("tap confirm");
    }

    public void WaitFor(Func<bool> done, float seconds = 30f)
    {
        for (float t = 0; !done(); t += 0.1f)
        {
            Assert.True(t < seconds, "timed out");
            Wait(0.1f);
        }
    }

    public static string Prompt => Writer.e.text.text;

    public static StarMap Map => StarMap.e;

    public void WalkTo(Collider2D spot)
    {
        string way = spot.transform.position.x < Movement.e.transform.position.x ? "left" : "right";
        Do("hold " + way);
        WaitFor(() => Mathf.Abs(spot.transform.position.x - Movement.e.transform.position.x) < 0.3f, 10);
        Do("release " + way);
    }

    /// <summary>The system under the map's cursor.</summary>
    public static StarMap.StarSystem Selected()
    {
        foreach (StarMap.StarSystem s in Map.stars)
        {
            if (s != null && Mathf.Abs(s.starMapSprite.position.x - Map.starCursor.position.x) < 0.01f && Mathf.Abs(s.starMapSprite.position.y - Map.starCursor.position.y) < 0.01f)
            {
                return s;
            }
        }
        return null;
    }

    /// <summary>Moves s to cell (x, y) of the grid; what was there takes s's cell.</summary>
    public static void Put(StarMap.StarSystem s, int x, int y)
    {
        StarMap.StarSystem old = Map.stars[x, y];
        Map.stars[s.coordX, s.coordY] = old;
        if (old != null)
        {
            old.coordX = s.coordX;
            old.coordY = s.coordY;
        }
        Map.stars[x, y] = s;
        s.coordX = x;
        s.coordY = y;
    }

    /// <summary>Puts s where another system stands, with its place on the map.</summary>
    public static T Replace<T>(StarMap.StarSystem old, T s) where T : StarMap.StarSystem
    {
        s.coordX = old.coordX;
        s.coordY = old.coordY;
        s.starMapSprite = old.starMapSprite;
        Map.stars[s.coordX, s.coordY] = s;
        return s;
    }

    public static T First<T>() where T : StarMap.StarSystem
    {
        foreach (StarMap.StarSystem s in Map.stars)
        {
            if (s is T t)
            {
                return t;
            }
        }
        return null;
    }

    public static StarMap.Planet[] Planets(int count)
    {
        StarMap.Planet[] found = new StarMap.Planet[count];
        int n = 0;
        foreach (StarMap.StarSystem s in Map.stars)
        {
            if (n < count && s is StarMap.Planet p)
            {
                found[n++] = p;
            }
        }
        return found;
    }

    /// <summary>A planet with no folk dress, no trinkets in its ritual and no gift.</summary>
    public static StarMap.Planet EasyPlanet(int which = 0)
    {
        StarMap.Planet p = Planets(which + 1)[which];
        p.requiredClothing = null;
        p.offerItem = null;
        p.spareLife = false;
        foreach (StarMap.Move m in p.moves)
        {
            m.trinket = null;
        }
        return p;
    }

    public void OpenMap()
    {
        WalkTo(Movement.e.starMapConsole);
        Confirm();
        Wait(0.7f);
    }

    /// <summary>At the console: opens the map, steps the cursor onto s and sets it as the destination.</summary>
    public void SetDestination(StarMap.StarSystem s)
    {
        OpenMap();
        StarMap.StarSystem at = Selected();
        if (at != s)
        {
            int x = at.coordX + 1 < Map.gridWidth ? at.coordX + 1 : at.coordX - 1;
            Put(s, x, at.coordY);
            Do(x > at.coordX ? "tap right" : "tap left");
        }
        Confirm();
        Wait(0.5f);
    }

    /// <summary>Sets s as the destination and presses Confirm at the cockpit.</summary>
    public void Jump(StarMap.StarSystem s)
    {
        SetDestination(s);
        WalkTo(Movement.e.cockpit);
        Confirm();
    }

    public void FlyTo(StarMap.StarSystem s)
    {
        Jump(s);
        WaitFor(() => Map.shipState == StarMap.ShipState.Landed);
    }

    public void GoOut()
    {
        WalkTo(Movement.e.shipDoor);
        Confirm();
        WaitFor(() => Map.guyState == StarMap.GuyState.PerformingRitual || Map.guyState == StarMap.GuyState.InSpaceStation || Map.guyState == StarMap.GuyState.ReturningToShip, 10);
    }

    public void Perform(StarMap.Move m)
    {
        string arrow = new[] { "up", "down", "left", "right" }[m.direction];
        if (m.type == StarMap.Move.Type.Dance)
        {
            Do("hold confirm");
            Wait(0.3f);
            Do("tap " + arrow, "release confirm");
        }
        else
        {
            Do("tap " + arrow);
        }
    }

    /// <summary>Greets p's leader rightly, takes any gift and walks back into the ship.</summary>
    public void Win(StarMap.Planet p)
    {
        GoOut();
        foreach (StarMap.Move m in p.moves)
        {
            Perform(m);
        }
        WaitFor(() => Prompt.Contains("toasters sold"), 5);
        Wait(1.1f);
        Confirm();
        Wait(1.1f);
        Confirm();
        BackInShip();
    }

    public void BackInShip()
    {
        WaitFor(() => Map.guyState == StarMap.GuyState.InShip && Movement.e.input, 20);
    }

    public void TakeOff()
    {
        WalkTo(Movement.e.cockpit);
        Confirm();
        WaitFor(() => Map.shipState == StarMap.ShipState.InSpace, 30);
    }
}
