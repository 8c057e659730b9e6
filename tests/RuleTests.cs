/*
 * Drives the running game through the Play harness and checks its rules on the live StarMap, the
 * prompt and the printed output. Each test waits for the scene, sets planet or station fields
 * directly, then moves, confirms and flies the player as a user would. State is reached through
 * statics (Play.Map, Movement.e, SpaceStationEntity.e, Story.e), so a test must not read them
 * before its first wait. Disposing the harness at the end of each using block closes that game.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void HoldingAnArrowOnTheMapMovesTheCursorOnce()
    {
        using Play g = new Play();
        // Every test waits like this before touching the map, so the scene has started and
        // Play.Map and the singletons exist.
        g.Wait(3);
        g.OpenMap();
        StarMap.StarSystem at = Play.Selected();
        // Drops the selected system so that both planets placed to its right differ from the
        // cursor's starting cell.
        StarMap.Planet[] next = Array.FindAll(Play.Planets(3), p => p != at);
        // Planets one and two cells to the right: if a held arrow repeated, the cursor would end
        // on +2, not the +1 the assertion expects.
        Play.Put(next[0], at.coordX + 1, at.coordY);
        Play.Put(next[1], at.coordX + 2, at.coordY);
        g.Do("hold right", "wait 1", "release right");
        Assert.Same(Play.Map.stars[at.coordX + 1, at.coordY], Play.Selected());
    }

    [Fact]
    public void LandingIsRefusedOnHostileUnwelcomeAndSoldPlanets()
    {
        using Play g = new Play();
        g.Wait(3);
        g.WalkTo(Movement.e.shipDoor);
        g.Confirm();
        Assert.Equal("You are in outer space", Play.Prompt);
        StarMap.Planet[] p = Play.Planets(3);
        // Each planet gets a different cause of refusal (heat, unwelcome, already visited); the
        // first two share one message.
        p[0].heat = 1;
        p[1].unwelcome = true;
        p[2].beenThere = true;
        string[] refusals = { "You are not welcome there", "You are not welcome there", "Toasters already sold there" };
        for (int i = 0; i < 3; i++)
        {
            g.Jump(p[i]);
            Assert.Equal(refusals[i], Play.Prompt);
            // A refused landing must leave the ship in space, or the next jump in the loop would
            // start from a planet.
            Assert.Equal(StarMap.ShipState.InSpace, Play.Map.shipState);
        }
    }

    [Fact]
    public void HeatCoolsByOneAtEachReturnToTheShip()
    {
        using Play g = new Play();
        g.Wait(3);
        StarMap.Planet p = Play.EasyPlanet();
        StarMap.Planet[] others = Play.Planets(3);
        // With heat 2 and 1, one win should give 1 and 0, and reaching 0 should also turn the red
        // map sprite white.
        others[1].heat = 2;
        others[2].heat = 1;
        others[2].starMapSprite.GetComponent<SpriteRenderer>().color = Color.red;
        g.FlyTo(p);
        g.Win(p);
        Assert.Equal(1, others[1].heat);
        Assert.Equal(0, others[2].heat);
        Assert.Equal(Color.white.ToString(), others[2].starMapSprite.GetComponent<SpriteRenderer>().color.ToString());
    }

    [Fact]
    public void FirstFailureIsSparedAndWarnsTheNeighboursThenTheNextIsFatal()
    {
        using Play g = new Play();
        g.Wait(3);
        StarMap first = Play.Map;
        StarMap.Planet p = Play.EasyPlanet();
        // Forces a clothing requirement that the player is expected to miss, so going out counts
        // as the first failure.
        p.requiredClothing = Play.Map.clothings[1];
        g.FlyTo(p);
        g.GoOut();
        Assert.Contains("Wrong clothes", g.Output.ToString());
        Assert.Equal("How dare you come here wearing that!\nOur neighbours will hear about this.", Play.Prompt);
        Assert.InRange(p.heat, 4, 6);
        int warned = 0;
        foreach (StarMap.StarSystem s in Play.Map.stars)
        {
            // Only orthogonal neighbours count, by Manhattan distance 1: with p at (3,4), (3,5)
            // counts but (4,5) does not.
            if (s is StarMap.Planet n && n != p && Math.Abs(n.coordX - p.coordX) + Math.Abs(n.coordY - p.coordY) == 1 && n.heat > 0)
            {
                warned++;
            }
        }
        Assert.True(warned > 0);
        g.BackInShip();

        g.TakeOff();
        StarMap.Planet q = Play.EasyPlanet(1);
        // Heat is cleared so that the landing is not refused, which leaves the dance as the only
        // thing that can fail.
        q.heat = 0;
        g.FlyTo(q);
        g.GoOut();
        // Turns the first direction one step, modulo 4, so 3 becomes 0: only this move is wrong,
        // and the rest of the dance is played correctly.
        StarMap.Move wrong = new StarMap.Move { direction = (q.moves[0].direction + 1) % 4, type = q.moves[0].type };
        g.Perform(wrong);
        for (int i = 1; i < q.moves.Count; i++)
        {
            g.Perform(q.moves[i]);
        }
        g.Wait(1.3f);
        Assert.Equal(-1, Play.Map.alienLeaderGO.GetComponent<Animator>().GetInteger("happiness"));
        Assert.True(Movement.e.animator.GetBool("die"));
        // A new StarMap within ten seconds shows that the game restarted after the fatal second
        // failure.
        g.WaitFor(() => Play.Map != first, 10);
    }

    [Fact]
    public void BulletproofDressSurvivesTheShotAndLeavesThePlayerNaked()
    {
        using Play g = new Play();
        g.Wait(3);
        StarMap first = Play.Map;
        StarMap.Planet[] p = { Play.EasyPlanet(0), Play.EasyPlanet(1), Play.EasyPlanet(2), Play.EasyPlanet(3) };
        // The first win rewards clothings[2], which the wardrobe then puts on.
        p[0].offerItem = Play.Map.clothings[2];
        Play.Map.encounters = 1;
        g.FlyTo(p[0]);
        g.Win(p[0]);
        g.WalkTo(Movement.e.wardrobe);
        g.Confirm();
        // Two landings whose requirement the worn dress misses: the first is spared, and the
        // second would be fatal but for the dress.
        for (int i = 1; i < 3; i++)
        {
            p[i].requiredClothing = Play.Map.clothings[0];
            p[i].heat = 0;
            g.TakeOff();
            g.FlyTo(p[i]);
            g.GoOut();
            g.BackInShip();
        }
        Assert.True(Play.Map.destroyedArmor.activeSelf);
        Assert.Contains(Movement.e.animator.GetComponent<SpriteRenderer>().sprite, Resources.LoadAll<Sprite>("naked"));
        // The same map object means that no restart happened, so the dress absorbed the shot.
        Assert.Same(first, Play.Map);

        g.TakeOff();
        p[3].heat = 0;
        g.FlyTo(p[3]);
        // Stepping out of the ship while naked is expected to end the game within fifteen seconds.
        g.WalkTo(Movement.e.shipDoor);
        g.Confirm();
        g.WaitFor(() => Play.Map != first, 15);
        Assert.Contains("You are naked", g.Output.ToString());
    }

    [Fact]
    public void StationsBarterForOwnedItemsWithinTheCargoAndRestock()
    {
        using Play g = new Play();
        g.Wait(3);
        StarMap.SpaceStation free = Play.First<StarMap.SpaceStation>();
        // An abandoned station hands out its items, so taking all five fills the cargo and turns
        // the storage sprite red.
        free.isAbandoned = true;
        for (int i = 0; i < 5; i++)
        {
            free.itemsForSale[i] = Copy(Play.Map.trinkets[i % 3]);
        }
        // A planet is swapped for a trading station so that the test controls all five offers.
        StarMap.SpaceStation shop = Play.Replace(Play.Planets(1)[0], new StarMap.SpaceStation());
        for (int i = 0; i < 5; i++)
        {
            shop.itemsForSale[i] = Copy(i < 4 ? Play.Map.clothings[i % 3] : Play.Map.trinkets[0]);
        }

        g.FlyTo(free);
        g.GoOut();
        for (int i = 0; i < 5; i++)
        {
            g.WalkTo(SpaceStationEntity.e.itemPivots[i].GetComponent<Collider2D>());
            g.Confirm();
        }
        Assert.Equal(5, Play.Map.GetListOfOwnedItems().Count);
        Assert.True(Play.Map.storageRedSprite.gameObject.activeSelf);
        // A trinket with no needs shows that a full cargo refuses even a free item, and the
        // refused item stays on sale.
        free.itemsForSale[0] = Copy(Play.Map.trinkets[0]);
        free.itemsForSale[0].needs = new StarMap.Sellable[0];
        g.WalkTo(SpaceStationEntity.e.itemPivots[0].GetComponent<Collider2D>());
        g.Confirm();
        Assert.Equal("Not enough room in cargo", Play.Prompt);
        Assert.NotNull(free.itemsForSale[0]);
        Assert.Equal(5, Play.Map.GetListOfOwnedItems().Count);
        g.WalkTo(Movement.e.stationExit);
        g.Confirm();
        g.BackInShip();
        g.TakeOff();

        g.FlyTo(shop);
        // Needs are recorded before going out, to check that entering keeps them and that each one
        // names an item the player owns.
        StarMap.Sellable[][] drawn = Array.ConvertAll(shop.itemsForSale, s => s.needs);
        g.GoOut();
        List<StarMap.Sellable> owned = Play.Map.GetListOfOwnedItems();
        for (int i = 0; i < 5; i++)
        {
            Assert.Same(drawn[i], shop.itemsForSale[i].needs);
            Assert.All(drawn[i], n => Assert.Contains(n, owned));
        }
        // An offer with null needs cannot be traded.
        shop.itemsForSale[1].needs = null;
        g.WalkTo(SpaceStationEntity.e.itemPivots[1].GetComponent<Collider2D>());
        g.Confirm();
        Assert.Equal("Cannot barter", Play.Prompt);
        g.WalkTo(SpaceStationEntity.e.itemPivots[2].GetComponent<Collider2D>());
        g.Confirm();
        Assert.Null(shop.itemsForSale[2]);
        owned = Play.Map.GetListOfOwnedItems();
        // The trade removes its needs and adds the bought item; with two needs, 5 - 2 + 1 = 4.
        Assert.Equal(5 - drawn[2].Length + 1, owned.Count);
        Assert.All(drawn[2], n => Assert.DoesNotContain(n, owned));
        Assert.False(Play.Map.storageRedSprite.gameObject.activeSelf);
        // The offers left must still ask only for items the player owns after the trade.
        foreach (StarMap.Sellable s in shop.itemsForSale)
        {
            Assert.All(s?.needs ?? new StarMap.Sellable[0], n => Assert.Contains(n, owned));
        }
        // The cargo list still holds the traded trinkets' empty slots; they are room.
        shop.itemsForSale[4].needs = new StarMap.Sellable[] { owned.Find(o => o is StarMap.Clothing) };
        g.WalkTo(SpaceStationEntity.e.itemPivots[4].GetComponent<Collider2D>());
        g.Confirm();
        Assert.Null(shop.itemsForSale[4]);
        g.WalkTo(Movement.e.stationExit);
        g.Confirm();
        g.BackInShip();
        g.TakeOff();
        // After take-off the traded slot is filled again, and the barter trades leave itemsSold at
        // 0.
        Assert.NotNull(shop.itemsForSale[2]);
        Assert.Equal(0, shop.itemsSold);
    }

    [Fact]
    public void NeedsLeftFromTradedItemsAreDroppedWhenThePlayerOwnsTooFew()
    {
        using Play g = new Play();
        g.Wait(3);
        StarMap.SpaceStation shop = Play.First<StarMap.SpaceStation>();
        shop.isAbandoned = false;
        shop.itemsForSale[0] = Copy(Play.Map.clothings[0]);
        // The need is a fresh copy, a different object from any item the player owns, so the trade
        // must fail.
        shop.itemsForSale[0].needs = new StarMap.Sellable[] { Copy(Play.Map.trinkets[0]) };
        g.FlyTo(shop);
        g.GoOut();
        g.WalkTo(SpaceStationEntity.e.itemPivots[0].GetComponent<Collider2D>());
        g.Confirm();
        Assert.Equal("Cannot barter", Play.Prompt);
        Assert.NotNull(shop.itemsForSale[0]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WithoutASplashTheSoundStillFadesIn(bool noIntroOnStart)
    {
        using Play g = new Play();
        // The registered builder runs when scene 0 loads; it removes the splash screen and sets
        // the intro flag before the story starts.
        SceneManager.Register(0, () =>
        {
            Scene0.Build();
            Story.e.splashScreen = null;
            Story.e.noIntroOnStart = noIntroOnStart;
        });
        SceneManager.LoadScene(0);
        g.Wait(3);
        // The volume reaches its maximum with either flag, while the phone rings only when
        // noIntroOnStart is set.
        Assert.Equal(Story.e.maxVolume, AudioListener.volume);
        Assert.Equal(noIntroOnStart, Phone.e.ringing);
    }

    static StarMap.Sellable Copy(StarMap.Sellable item)
    {
        // Anything that is not a Trinket is copied as a Clothing; CloneTo then fills the new
        // object, so tests can change its needs without touching the map's own lists.
        StarMap.Sellable copy = item is StarMap.Trinket ? new StarMap.Trinket() : new StarMap.Clothing();
        item.CloneTo(copy);
        return copy;
    }
}
