/*
 * Plays the game through a fresh Play harness in each test, disposed by using at the end, drives
 * it with confirms, walks, jumps and key scripts, and checks what that input leaves in the game's
 * static instances and the map. Almost every test first waits 3 seconds, which the first test
 * shows is enough for the splash to go and the phone to ring. JumpIntoBlackHole is shared by the
 * two black-hole tests. The two theories at the end check the pure helpers Utils.ToSI and
 * StarMap.HSVToRGB against fixed tables.
 */
using System;
using UnityEngine;
using Xunit;

/// <summary>One test for each job in shared/JOBS.md, played as a user types it.</summary>
public class JobTests
{
    [Fact]
    public void StartFadesTheSplashThenThePhoneRings()
    {
        using Play g = new Play();
        // Before any wait the splash is active and the phone silent. After Wait(3) the splash
        // object is inactive and the ring sound is playing, so this pins the start-up sequence
        // that the other tests wait through.
        Assert.True(Story.e.splashScreen.gameObject.activeSelf);
        Assert.False(Phone.e.ringing);
        g.Wait(3);
        Assert.False(Story.e.splashScreen.gameObject.activeSelf);
        Assert.True(Phone.e.ringing);
        Assert.True(Phone.e.ring.isPlaying);
    }

    [Fact]
    public void WalkingToASpotShowsItsPromptAndLeavingHidesIt()
    {
        using Play g = new Play();
        g.Wait(3);
        g.WalkTo(Movement.e.infoBooth);
        Assert.Equal("Confirm - answer the phone", Play.Prompt);
        Assert.Equal(Movement.Interaction.InfoBooth, Movement.e.interaction);
        g.WalkTo(Movement.e.wardrobe);
        Assert.Equal("Confirm - change clothes", Play.Prompt);
        // Holding left for half a second moves off the wardrobe spot. The prompt turns empty and
        // interaction returns to None, so each spot's prompt lasts only while the player stands on
        // it.
        g.Do("hold left", "wait 0.5", "release left");
        Assert.Equal(string.Empty, Play.Prompt);
        Assert.Equal(Movement.Interaction.None, Movement.e.interaction);
        Assert.True(Movement.firstAct);
    }

    [Fact]
    public void InfoBoothPlaysTheIntroThenTheInfoPart()
    {
        using Play g = new Play();
        g.Wait(3);
        g.WalkTo(Movement.e.infoBooth);
        g.Confirm();
        Assert.False(Phone.e.ringing);
        Assert.False(Movement.e.enabled);
        // 0.7 s after confirming, the story text holds only part of the first dialogue line: at
        // least 1 character and at most one fewer than the whole line. For a 20-character line,
        // that is 1 to 19 characters.
        g.Wait(0.7f);
        Assert.InRange(Story.e.storyText.text.Length, 1, Story.e.dialogues[0].name.Length - 1);
        int mostShown = 0;
        // Confirm, then wait 0.7 s, at most 40 times, until movement is enabled again. Each round
        // counts the transforms under infoMovesPivot without the pivot itself; the count must peak
        // at 4, and at the end only the pivot is left.
        for (int i = 0; i < 40 && !Movement.e.enabled; i++)
        {
            g.Confirm();
            g.Wait(0.7f);
            mostShown = Math.Max(mostShown, Play.Map.infoMovesPivot.gameObject.GetComponentsInChildren<Transform>(true).Length - 1);
        }
        Assert.True(Movement.e.enabled);
        Assert.Equal(4, mostShown);
        Assert.Single(Play.Map.infoMovesPivot.gameObject.GetComponentsInChildren<Transform>(true));
        Assert.Equal(Story.Call.Info, Story.e.call);

        // Confirming at the booth again, now that the call is Info, shows exactly the dialogue
        // whose event name is StartInfo.
        g.Confirm();
        g.Wait(0.7f);
        g.Confirm();
        Assert.Equal(Array.Find(Story.e.dialogues, d => d.eventName == "StartInfo").name, Story.e.storyText.text);
    }

    [Fact]
    public void StarMapShowsEachSystemAndSetsTheDestination()
    {
        using Play g = new Play();
        g.Wait(3);
        g.OpenMap();
        Assert.True(Play.Map.active);
        Assert.False(Movement.e.input);
        // The Shake component above the lock position is disabled before the description's
        // anchored position is read and compared.
        Play.Map.desciptionLockPosition.GetComponentInParent<Shake>().enabled = false;
        g.Wait(0.1f);
        RectTransform description = Play.Map.descriptionText.rectTransform;
        Vector2 unscaled = description.anchoredPosition;
        Canvas canvas = description.GetComponentInParent<Canvas>();
        // With scaleFactor 2 and a 960 by 540 canvas, the description's anchored position must be
        // half the one read before, to 3 decimal places; for example, an x of 300 becomes 150.
        canvas.scaleFactor = 2;
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(960, 540);
        g.Wait(0.1f);
        Assert.Equal(unscaled.x / 2, description.anchoredPosition.x, 3);
        Assert.Equal(unscaled.y / 2, description.anchoredPosition.y, 3);
        // The second of two planets gets clothings[1] and is placed one column right of the
        // selected system, so a single right tap selects it.
        StarMap.Planet p = Play.Planets(2)[1];
        p.requiredClothing = Play.Map.clothings[1];
        Play.Put(p, Play.Selected().coordX + 1, Play.Selected().coordY);
        g.Do("tap right");
        Assert.Same(p, Play.Selected());
        // Population uses the n0 format with group separators, such as 1,234,567 in an English
        // culture. The clothing set above is expected to read Robe, and the ritual greeting is
        // empty.
        Assert.Equal("System name: " + p.name + "\nPopulation: " + string.Format("{0:n0}", p.population) + "\nFolk dress: Robe\nRitual greeting: ", Play.Map.descriptionText.text);
        // The renderer count is moves + 1 + trinkets. For example, 3 moves with 1 trinket must
        // give 5 SpriteRenderers, since 5 - 1 = 3 + 1.
        Assert.Equal(p.moves.Count + 1, Play.Map.movesStartPivot.gameObject.GetComponentsInChildren<SpriteRenderer>().Length - CountTrinkets(p));
        g.Confirm();
        // Confirm sets the destination, which is checked in the text gathered by g.Output. 0.5 s
        // later the map is closed and input is back.
        Assert.Contains("Destination set to: " + p.coordX + ", " + p.coordY, g.Output.ToString());
        g.Wait(0.5f);
        Assert.False(Play.Map.active);
        Assert.True(Movement.e.input);
    }

    static int CountTrinkets(StarMap.Planet p)
    {
        return p.moves.FindAll(m => m.trinket != null).Count;
    }

    [Fact]
    public void CockpitJumpsToTheDestinationAndLands()
    {
        using Play g = new Play();
        g.Wait(3);
        g.WalkTo(Movement.e.cockpit);
        g.Confirm();
        // With no destination set, the cockpit only shows this prompt.
        Assert.Equal("Destination not set", Play.Prompt);
        StarMap.Planet p = Play.EasyPlanet();
        g.Jump(p);
        // The engine animator state is 2 while flying to the surface and 0 after landing; the
        // take-off test sees 1 while ascending.
        Assert.Equal(2, Engines.e.animator.GetInteger("state"));
        Assert.Contains("Flying to the surface of " + p.name, g.Output.ToString());
        g.WaitFor(() => Play.Map.shipState == StarMap.ShipState.Landed);
        Assert.Equal("Landed", Play.Prompt);
        Assert.Equal(0, Engines.e.animator.GetInteger("state"));
    }

    [Fact]
    public void RitualDoneRightSellsToastersAndGivesTheGift()
    {
        using Play g = new Play();
        g.Wait(3);
        StarMap.Planet p = Play.EasyPlanet();
        g.FlyTo(p);
        g.GoOut();
        Assert.Equal("Arrows - wave\nhold Confirm - dance\nTap Confirm - switch trinket", Play.Prompt);
        // Performing every move of the planet in order counts as the right ritual. Up to 5 s are
        // then allowed for the sold prompt.
        foreach (StarMap.Move m in p.moves)
        {
            g.Perform(m);
        }
        g.WaitFor(() => Play.Prompt.Contains("toasters sold"), 5);
        // The counter shows the planet's whole population in n0 format, so one landing sells one
        // toaster per inhabitant.
        Assert.Equal("Toasters sold:\n" + string.Format("{0:n0}", p.population), Play.Map.toasterCounter.text);
        Assert.True(p.beenThere);
        Assert.Equal(1, Play.Map.alienLeaderGO.GetComponent<Animator>().GetInteger("happiness"));
        // The first landing always carries a gift.
        g.Wait(1.1f);
        // Each confirm comes after 1.1 s: the first shows the gift line, the second moves on. Back
        // in the ship, exactly one item is owned.
        g.Confirm();
        Assert.StartsWith("As a sign of gratitude, we give you this ", Play.Prompt);
        g.Wait(1.1f);
        g.Confirm();
        g.BackInShip();
        Assert.Single(Play.Map.GetListOfOwnedItems());
    }

    [Fact]
    public void WardrobeIsEmptyUntilAGiftOfClothesThenCyclesThem()
    {
        using Play g = new Play();
        g.Wait(3);
        g.WalkTo(Movement.e.wardrobe);
        g.Confirm();
        // The empty-wardrobe message replaces the spot prompt, and 3.1 s later the spot prompt is
        // back.
        Assert.Equal("Wardrobe is empty", Play.Prompt);
        g.Wait(3.1f);
        Assert.Equal("Confirm - change clothes", Play.Prompt);

        StarMap.Planet p = Play.EasyPlanet();
        p.offerItem = Play.Map.clothings[2];
        Play.Map.encounters = 1;
        g.FlyTo(p);
        g.Win(p);
        g.WalkTo(Movement.e.wardrobe);
        SpriteRenderer guy = Movement.e.animator.GetComponent<SpriteRenderer>();
        g.Confirm();
        // Each confirm swaps the worn clothing with the first in the wardrobe. The first confirm
        // puts on the armor and leaves Suit; the second puts on the suit and leaves Armor.
        Assert.Contains(guy.sprite, Resources.LoadAll<Sprite>("armor"));
        Assert.Equal("Suit", Play.Map.clothingsInWardrobe[0].name);
        g.Confirm();
        Assert.Contains(guy.sprite, Resources.LoadAll<Sprite>("suit"));
        Assert.Equal("Armor", Play.Map.clothingsInWardrobe[0].name);
    }

    [Fact]
    public void FreeItemIsTakenAtAnAbandonedStationAndTheExitLeadsBack()
    {
        using Play g = new Play();
        g.Wait(3);
        StarMap.SpaceStation ss = Play.First<StarMap.SpaceStation>();
        ss.isAbandoned = true;
        g.FlyTo(ss);
        Assert.True(SpaceStationEntity.e.isAbandoned);
        g.GoOut();
        Assert.Equal(StarMap.GuyState.InSpaceStation, Play.Map.guyState);
        // The walk goes to the first non-null sale slot. Taking the item empties that slot and
        // makes the item the first owned one.
        int slot = Array.FindIndex(ss.itemsForSale, s => s != null);
        StarMap.Sellable item = ss.itemsForSale[slot];
        g.WalkTo(SpaceStationEntity.e.itemPivots[slot].GetComponent<Collider2D>());
        Assert.Equal(Movement.Interaction.Item, Movement.e.interaction);
        g.Confirm();
        Assert.Null(ss.itemsForSale[slot]);
        Assert.Equal(item.name, Play.Map.GetListOfOwnedItems()[0].name);
        g.WalkTo(Movement.e.stationExit);
        g.Confirm();
        g.BackInShip();
        // Leaving the station puts the player at the height of the ship door, to 1 decimal place.
        Assert.Equal(Movement.e.shipDoor.transform.position.y, Movement.e.transform.position.y, 1);
    }

    [Fact]
    public void CockpitTakesOffFromThePlanet()
    {
        using Play g = new Play();
        g.Wait(3);
        g.FlyTo(Play.EasyPlanet());
        g.WalkTo(Movement.e.cockpit);
        g.Confirm();
        // Take-off from the planet starts at once: the ship is Ascending and the engine animator
        // state is 1.
        Assert.Equal(StarMap.ShipState.Ascending, Play.Map.shipState);
        Assert.Equal(1, Engines.e.animator.GetInteger("state"));
        g.WaitFor(() => Play.Map.shipState == StarMap.ShipState.InSpace);
    }

    static void JumpIntoBlackHole(Play g)
    {
        g.Wait(3);
        // The second of two planets is replaced by DeadSpace and jumped to. 5 s later the black
        // hole must be shown.
        g.Jump(Play.Replace(Play.Planets(2)[1], new StarMap.DeadSpace()));
        g.Wait(5);
        Assert.True(Play.Map.blackHole.gameObject.activeSelf);
    }

    [Fact]
    public void BlackHolePullsTheShipInAndRestarts()
    {
        using Play g = new Play();
        StarMap first = Play.Map;
        JumpIntoBlackHole(g);
        // A new StarMap within 30 s is taken as the restart.
        g.WaitFor(() => Play.Map != first, 30);
    }

    [Fact]
    public void JumpingAwayInTimeEscapesTheBlackHole()
    {
        using Play g = new Play();
        StarMap first = Play.Map;
        JumpIntoBlackHole(g);
        // Jumping away before the pull ends keeps the same map and hides the black hole.
        g.Jump(Play.EasyPlanet());
        g.WaitFor(() => Play.Map.shipState == StarMap.ShipState.Landed);
        Assert.Same(first, Play.Map);
        Assert.False(Play.Map.blackHole.gameObject.activeSelf);
    }

    [Fact]
    public void EscapePausesAndResumesRRestartsReturnQuits()
    {
        using Play g = new Play();
        g.Wait(3);
        g.Do("hold right", "release right");
        g.Do("tap escape");
        Assert.True(Writer.e.pausePrompt.activeSelf);
        Assert.Equal(0f, Time.timeScale);
        float x = Movement.e.transform.position.x;
        // While paused, timeScale is 0, and holding right for 0.5 s leaves the player's x exactly
        // where it was.
        g.Do("hold right", "wait 0.5", "release right");
        Assert.Equal(x, Movement.e.transform.position.x);
        g.Do("tap escape");
        Assert.False(Writer.e.pausePrompt.activeSelf);
        Assert.Equal(1f, Time.timeScale);

        StarMap first = Play.Map;
        // Escape then r gives a new map and puts timeScale back to 1, so a restart also unpauses.
        g.Do("tap escape", "tap r", "wait 0.1");
        Assert.NotSame(first, Play.Map);
        Assert.Equal(1f, Time.timeScale);

        g.Do("tap escape");
        // After escape, tap return makes Runner.Do return false, which this test takes as
        // quitting.
        Assert.False(g.Runner.Do("tap return"));
    }

    [Fact]
    public void PastATrillionToastersThePhoneRingsAndTheLastLineRestarts()
    {
        using Play g = new Play();
        g.Wait(3);
        g.WalkTo(Movement.e.infoBooth);
        g.Confirm();
        StarMap.Planet p = Play.EasyPlanet();
        // A population of 1,000,000,000,001 is one past a trillion, so winning this single planet
        // crosses the threshold. The phone stays silent until take-off.
        p.population = 1000000000001;
        for (int i = 0; i < 40 && !Movement.e.enabled; i++)
        {
            g.Confirm();
            g.Wait(0.7f);
        }
        g.FlyTo(p);
        g.Win(p);
        Assert.False(Phone.e.ringing);
        g.TakeOff();
        Assert.True(Phone.e.ringing);
        StarMap first = Play.Map;
        g.WalkTo(Movement.e.infoBooth);
        g.Confirm();
        g.Wait(0.7f);
        g.Confirm();
        Assert.Equal(Array.Find(Story.e.dialogues, d => d.eventName == "EndGame").name, Story.e.storyText.text);
        // After the EndGame line, one confirm after 0.2 s and 2.2 s more must bring a new map.
        g.Wait(0.2f);
        g.Confirm();
        g.Wait(2.2f);
        Assert.NotSame(first, Play.Map);
    }

    /// <summary>
    /// The third argument is always null here. 12345 gives 12.345 with k, or with the word kilo
    /// after a space when full and space are set. -0.005 gives -5m, and values under 1000 such as
    /// 999 keep no prefix.
    /// </summary>
    [Theory]
    [InlineData(0, false, false, "0")]
    [InlineData(999, false, false, "999")]
    [InlineData(12345, false, false, "12.345k")]
    [InlineData(12345, true, true, "12.345 kilo")]
    [InlineData(-0.005, false, false, "-5m")]
    public void ToSIWritesTheNumberWithItsPrefix(double d, bool full, bool space, string expected)
    {
        Assert.Equal(expected, Utils.ToSI(d, full, null, space));
    }

    /// <summary>
    /// Rows are h, s, v, then the expected r, g, b. For h 0.1: 0.1 × 6 = 0.6 in the first sixth
    /// gives r 1, g 0.6, b 0. For h 0.9: 5.4 gives b 1 - 0.4 = 0.6. -0.1 wraps to the same colour
    /// as 0.9, and 1 to the same as 0. s 0 gives grey at v, and v 0 gives black.
    /// </summary>
    [Theory]
    [InlineData(0.3f, 0f, 0.5f, 0.5f, 0.5f, 0.5f)]
    [InlineData(0.3f, 1f, 0f, 0f, 0f, 0f)]
    [InlineData(-0.1f, 1f, 1f, 1f, 0f, 0.6f)]
    [InlineData(0.1f, 1f, 1f, 1f, 0.6f, 0f)]
    [InlineData(0.25f, 1f, 1f, 0.5f, 1f, 0f)]
    [InlineData(0.4f, 1f, 1f, 0f, 1f, 0.4f)]
    [InlineData(0.5f, 1f, 1f, 0f, 1f, 1f)]
    [InlineData(0.75f, 1f, 1f, 0.5f, 0f, 1f)]
    [InlineData(0.9f, 1f, 1f, 1f, 0f, 0.6f)]
    [InlineData(1f, 1f, 1f, 1f, 0f, 0f)]
    public void HSVToRGBTurnsEachSixthOfTheHueIntoAColor(float h, float s, float v, float r, float g, float b)
    {
        Color c = StarMap.HSVToRGB(h, s, v);
        Assert.Equal(r, c.r, 3);
        Assert.Equal(g, c.g, 3);
        Assert.Equal(b, c.b, 3);
    }
}
