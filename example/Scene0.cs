/*
 * Builds the whole game world for scene 0 in code and hands it to StarMap, Story, Movement and the
 * other scripts through their public fields. Small helpers make empty objects, sprite objects,
 * trigger spots, texts, clips and sources. Blank caches one Sprite per name, and RegisterSheets
 * caches one array of frame sprites per clothing sheet. SheetOf records which sheet each frame
 * sprite belongs to, which is how Runner.Look names a clothing frame. Prefab reads the static
 * prefabs root, so Build sets it before the first template is made. Inside Build, each object is
 * created before it is wired into a field.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Audio;
using UnityStandardAssets.ImageEffects;

/// <summary>
/// Scene 0, built in code with blank placeholder art and blank sounds. Everything is made under
/// the inactive root "Scene" and activated last, so every public field is set before Awake.
/// Prefabs stay under the inactive root "Prefabs". The deck is at y 0: door x -6, info booth -3,
/// wardrobe 0, star map console 3, cockpit 6; the player starts at x -1.5, touching none. The
/// star map's cell (x, y) spans x -4.5 + 0.75x to -3.75 + 0.75x, y 0.5 + 0.75y to 1.25 + 0.75y.
/// </summary>
public static class Scene0
{
    /// <summary>The sheet each of the clothing sprites belongs to, for the runner's look.</summary>
    public static readonly Dictionary<Sprite, string> SheetOf = new Dictionary<Sprite, string>();

    static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
    static readonly Dictionary<string, Sprite[]> sheets = new Dictionary<string, Sprite[]>();
    static readonly string[] guyFrames = { "guy_idle", "guy_walk" };

    static Transform prefabs;

    public static void Build()
    {
        GameObject root = new GameObject("Scene");
        root.SetActive(false);
        GameObject prefabRoot = new GameObject("Prefabs");
        prefabRoot.SetActive(false);
        // Set before any Prefab call below. A second Build points it at the new root.
        prefabs = prefabRoot.transform;
        Transform r = root.transform;

        // Camera, background and effects
        GameObject cam = Obj("Main Camera", r, 0, 0);
        // z -10 puts the camera behind the z 0 plane where every sprite is placed.
        cam.transform.position = new Vector3(0, 0, -10);
        cam.AddComponent<Camera>();
        cam.AddComponent<Twirl>().enabled = false;
        // The clear hyperspace sprite and the zero-alpha white and detail planes start invisible,
        // so Runner.Look lists none of them until their alpha rises. White draws above everything
        // at order 100; hyperspace draws behind at -20.
        SpriteRenderer hyper = Spr("Hyperspace", r, 0, 0, "hyperspace", Color.clear, 20, 12, -20);
        GameObject stars = Obj("Stars", r, 0, 0);
        ParticleSystem particles = stars.AddComponent<ParticleSystem>();
        // Adds a renderer only if the particle system did not already bring one, so the object
        // never gets two.
        if (!stars.GetComponent<ParticleSystemRenderer>()) stars.AddComponent<ParticleSystemRenderer>();
        SpriteRenderer white = Spr("White", r, 0, 0, "white", new Color(1, 1, 1, 0), 20, 12, 100);
        SpriteRenderer blackHole = Spr("BlackHole", r, 0, 2.1f, "black_hole", Color.black, 1, 1, -10);
        blackHole.gameObject.SetActive(false);
        SpriteRenderer detail = Spr("DetailPlane", r, 0, -1.4f, "detail_plane", new Color(1, 1, 1, 0), 20, 3, -15);

        // Canvas and texts
        GameObject canvasGO = new GameObject("Canvas", typeof(RectTransform));
        canvasGO.transform.SetParent(r, false);
        canvasGO.AddComponent<Canvas>();
        RectTransform canvasRect = (RectTransform)canvasGO.transform;
        // Sized to 1920 x 1080. The text positions below are offsets in those units, so the
        // counter at (-800, 450) sits towards the top left.
        canvasRect.sizeDelta = new Vector2(1920, 1080);
        Transform canvas = canvasRect;
        Text description = Txt(canvas, "Description", "", 0, 0);
        Text counter = Txt(canvas, "ToasterCounter", "Toasters sold:\n0", -800, 450);
        Text storyText = Txt(canvas, "StoryText", "", 0, 300);
        GameObject writerGO = new GameObject("Writer", typeof(RectTransform));
        writerGO.transform.SetParent(canvas, false);
        Writer writer = writerGO.AddComponent<Writer>();
        // The Writer shows its prompts through this separate text, low on the canvas at y -400.
        writer.text = Txt(canvas, "WriterText", "", 0, -400);
        Text pause = Txt(canvas, "PausePrompt", "Paused\nEscape - resume\nR - restart\nReturn - quit", 0, 0);
        // Starts hidden and is handed to the Writer as its pause prompt, so the pause text shows
        // only once something activates it.
        pause.gameObject.SetActive(false);
        writer.pausePrompt = pause.gameObject;
        GameObject splashGO = new GameObject("Splash", typeof(RectTransform));
        splashGO.transform.SetParent(canvas, false);
        // Fills the canvas. Story receives it as its splash screen.
        Image splash = splashGO.AddComponent<Image>();
        ((RectTransform)splashGO.transform).sizeDelta = new Vector2(1920, 1080);

        // The ship: its contents shake; the deck with the five spots and the player
        Transform ship = Obj("Ship", r, 0, 0).transform;
        // Shadow is a sibling of Contents, so whatever the Shake does to Contents' transform
        // leaves the shadow in place.
        SpriteRenderer shadow = Spr("Shadow", ship, 0, 0, "shadow", new Color(0, 0, 0, 0), 14, 1, -6);
        Transform deck = Obj("Contents", ship, 0, 0).transform;
        Shake shipShake = deck.gameObject.AddComponent<Shake>();
        Spr("Hull", deck, 0, 0.5f, "hull", new Color(0.3f, 0.3f, 0.35f), 14, 3, -5);
        // Five 1 x 1 trigger spots 3 units apart leave 2-unit gaps between neighbours, so the
        // player's 0.5-wide box can touch at most one spot at a time.
        Collider2D door = Spot("Door", deck, -6, 0);
        Collider2D booth = Spot("InfoBooth", deck, -3, 0);
        Collider2D wardrobe = Spot("Wardrobe", deck, 0, 0);
        Collider2D console = Spot("StarMapConsole", deck, 3, 0);
        Collider2D cockpit = Spot("Cockpit", deck, 6, 0);
        Transform doorEnter = Obj("DoorEnter", deck, -6, 0).transform;
        Transform wardrobePivot = Obj("WardrobePivot", deck, -0.5f, 1.2f).transform;
        Transform cargoPivot = Obj("Cargo", deck, -5, 1.2f).transform;
        // Hidden at start and passed to StarMap as storageRedSprite.
        SpriteRenderer storageRed = Spr("StorageRed", deck, -4, 1.2f, "storage_red", Color.red, 3, 0.6f, -4);
        storageRed.gameObject.SetActive(false);
        GameObject phoneGO = Obj("Phone", deck, -3, 1);
        Phone phone = phoneGO.AddComponent<Phone>();
        // Set to loop, but it does not start playing here.
        phone.ring = Source(phoneGO, Clip("ring"), 1, true);
        SpriteRenderer flame = Spr("Engines", deck, 7.5f, 0, "engines", new Color(1, 0.5f, 0.1f), 1, 1, -4);
        Engines engines = flame.gameObject.AddComponent<Engines>();
        engines.animator = flame.gameObject.AddComponent<Animator>();
        // Starts at state 1, the same value PowerUp sets.
        engines.animator.SetInteger("state", 1);

        GameObject player = Obj("Player", deck, -1.5f, 0);
        // At x -1.5 the 0.5-wide box spans -1.75 to -1.25. That leaves 0.75 clear of both the
        // booth's right edge at -2.5 and the wardrobe's left edge at -0.5.
        player.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 1);
        Movement movement = player.AddComponent<Movement>();
        SpriteRenderer guy = Spr("Guy", player.transform, 0, 0, "guy_idle", Color.white, 1, 1, 2);
        movement.animator = guy.gameObject.AddComponent<Animator>();
        // The sheets this component looks up by name are registered by RegisterSheets at the end
        // of Build.
        guy.gameObject.AddComponent<ReskinAnimation>();
        movement.handPivot = Obj("Hand", guy.transform, 0.3f, 0.1f).transform;
        // The deck spots are wired here; stationExit is wired later, once the station's exit spot
        // exists.
        movement.cockpit = cockpit;
        movement.starMapConsole = console;
        movement.wardrobe = wardrobe;
        movement.shipDoor = door;
        movement.infoBooth = booth;

        // The star map screen above the deck; StarMap.Start slides it up to (0, 10) and hides it
        GameObject screen = Obj("StarMapScreen", r, 0, 2.5f);
        Transform screenShake = Obj("Screen", screen.transform, 0, 0).transform;
        Shake starShake = screenShake.gameObject.AddComponent<Shake>();
        Spr("Frame", screenShake, 0, 0, "screen", new Color(0, 0.15f, 0.05f), 10.5f, 4.6f, -1);
        // StarField's origin is the corner of cell (0, 0): world x -4.5 and y 2.5 - 2 = 0.5. For
        // example, cell (5, 4) then spans x -0.75 to 0 and y 3.5 to 4.25.
        Transform field = Obj("StarField", screenShake, -4.5f, -2).transform;
        Transform cursor = Spr("Cursor", field, 0, 0, "cursor", Color.white, 0.8f, 0.8f, 5).transform;
        Transform selector = Spr("Selector", field, 0, 0, "selector", Color.white, 1, 1, 6).transform;
        // Local x 5 lies 0.5 to the right of the grid's right edge, which is at 6 x 0.75 = 4.5.
        Transform movesPivot = Obj("Moves", field, 5, 1.5f).transform;
        Transform descLock = Obj("DescriptionLock", field, 5, 3.5f).transform;
        Transform intro = Obj("Intro", screenShake, 0, 0).transform;
        // Hidden at start. InfoMoves under it becomes StarMap's infoMovesPivot.
        intro.gameObject.SetActive(false);
        Transform infoMoves = Obj("InfoMoves", intro, -1, -1).transform;

        // The station, away to the left until it docks at (0, 0); its floor is at y -3
        GameObject approaching = Spr("StationApproaching", r, 0, 0, "station_far", new Color(0.8f, 0.8f, 1), 1, 1, -12).gameObject;
        approaching.SetActive(false);
        GameObject stationGO = Obj("Station", r, -20, 0);
        SpaceStationEntity station = stationGO.AddComponent<SpaceStationEntity>();
        Transform floor = Obj("Floor", stationGO.transform, 0, 0).transform;
        // Looks, item spots, exit and text all hang under Floor, so moving verticalPivot moves all
        // of them together.
        station.verticalPivot = floor;
        station.approaching = approaching.transform;
        station.tradeLook = Spr("TradeLook", floor, 0, -2.5f, "station", new Color(0.6f, 0.6f, 0.7f), 14, 2, -5).gameObject;
        station.abandonedLook = Spr("AbandonedLook", floor, 0, -2.5f, "station_dark", new Color(0.2f, 0.2f, 0.2f), 14, 2, -5).gameObject;
        station.abandonedLook.SetActive(false);
        station.itemPivots = new Transform[5];
        for (int i = 0; i < 5; i++)
        {
            // Slots at x -3, -1, 1, 3 and 5 on the line y -3; for example, i 4 gives -3 + 8 = 5.
            // Movement maps a touched collider back to its index through these pivots.
            station.itemPivots[i] = Spot("Item" + i, floor, -3 + 2 * i, -3).transform;
        }
        // At x -6 the exit is three units left of slot 0, so the two boxes never overlap.
        Collider2D exit = Spot("Exit", floor, -6, -3);
        movement.stationExit = exit;
        station.doorPos = exit.transform;
        station.textPivot = Obj("TextPivot", floor, 0, -1.5f).transform;
        station.shadowPos = Obj("ShadowPos", floor, 0, -1.5f).transform;
        // The station's text is on the station's own canvas, so it leaves with the station
        GameObject stationCanvas = new GameObject("StationCanvas", typeof(RectTransform));
        stationCanvas.transform.SetParent(floor, false);
        // One unit below Floor's origin. StationText is handed to the station as a GameObject and
        // starts hidden.
        stationCanvas.transform.localPosition = new Vector3(0, -1, 0);
        stationCanvas.AddComponent<Canvas>();
        station.text = Txt(stationCanvas.transform, "StationText", "", 0, 0).gameObject;
        station.text.SetActive(false);

        // The planet surface below the ship, for the faceoff
        Transform ground = Obj("Surface", r, 0, 0).transform;
        Transform behindShip = Obj("BehindTheShip", ground, -5, -3.5f).transform;
        Transform walkTarget = Obj("FaceoffWalkTarget", ground, -1.5f, -7).transform;
        Transform camTarget = Obj("FaceoffCamTarget", ground, 0, -6).transform;
        Transform leaderPivot = Obj("AlienLeader", ground, 2, -7).transform;
        Transform trinketPivot = Obj("AlienTrinket", ground, 1.6f, -6.6f).transform;
        SpriteRenderer minions = Spr("Minions", ground, 5, -7, "minions", Color.clear, 4, 1, -3);
        SpriteRenderer laser = Spr("Laser", ground, 0.3f, -6.9f, "laser", Color.clear, 3, 0.1f, 10);
        GameObject armor = Spr("DestroyedArmor", ground, -1.5f, -7, "destroyed_armor", Color.gray, 1, 1, 1).gameObject;
        armor.SetActive(false);

        // Audio
        GameObject audioGO = Obj("Audio", r, 0, 0);
        // A fresh mixer with one group; StarMap receives both as mixer and loopsGroup.
        AudioMixer mixer = new AudioMixer();
        AudioMixerGroup loops = new AudioMixerGroup();
        loops.audioMixer = mixer;

        // Prefabs
        GameObject[] planets = new GameObject[3];
        // The three planets differ only in colour; they share one 'planet' sprite through Blank's
        // cache.
        planets[0] = Prefab("Planet0", "planet", new Color(0.3f, 0.6f, 1), 1);
        planets[1] = Prefab("Planet1", "planet", new Color(0.8f, 0.4f, 0.2f), 1);
        planets[2] = Prefab("Planet2", "planet", new Color(0.4f, 0.9f, 0.4f), 1);
        GameObject[] leaders = new GameObject[3];
        for (int i = 0; i < 3; i++)
        {
            // Each leader takes its skin colour in the species loop below.
            leaders[i] = Prefab("Leader" + i, "leader", Color.white, 1.5f);
            leaders[i].AddComponent<Animator>();
        }
        // In the order of the ritual input's direction codes in StarMap.Update: 0 up, 1 down, 2 left, 3 right
        GameObject[] moves = {
            Prefab("Up", "arrow_up", Color.white, 0.5f), Prefab("Down", "arrow_down", Color.white, 0.5f),
            Prefab("Left", "arrow_left", Color.white, 0.5f), Prefab("Right", "arrow_right", Color.white, 0.5f) };

        // StarMap
        GameObject game = Obj("StarMap", r, 0, 0);
        StarMap sm = game.AddComponent<StarMap>();
        sm.gridWidth = 6;
        sm.gridHeight = 5;
        sm.cellWidthPixels = 12;
        sm.cellHeightPixels = 12;
        sm.starWiggle = 2;
        sm.starFieldRoot = field;
        sm.planetMapPrefab = Prefab("StarOnMap", "star", Color.white, 0.4f);
        sm.planetPrefixes = new List<string> { "Zor", "Kep", "Ulu", "Vex", "Ama" };
        sm.planetSuffixes = new List<string> { "on", "ia", "tar", " Prime", " IV" };
        sm.starCursor = cursor;
        sm.starSelector = selector;
        sm.screenGreen = new Color(0.2f, 1, 0.3f);
        sm.screenYellow = new Color(1, 0.9f, 0.2f);
        sm.starFieldGraphical = screen;
        sm.toasterCounter = counter;
        sm.shipShake = shipShake;
        sm.starShake = starShake;
        sm.whiteSprite = white;
        sm.detailPlaneSprite = detail;
        sm.shadowSprite = shadow;
        sm.storageRedSprite = storageRed;
        sm.desciptionLockPosition = descLock;
        sm.descriptionText = description;
        sm.planetPrefabs = planets;
        sm.alienLeaderPrefabs = leaders;
        sm.alienLeaderPivot = leaderPivot;
        sm.alienTrinketPivot = trinketPivot;
        sm.alienMinions = minions;
        // Each Clip call makes a new clip, so no two fields share one.
        sm.selectClip = Clip("select"); sm.confirmClip = Clip("confirm"); sm.landingClip = Clip("landing");
        sm.takeOffClip = Clip("takeoff"); sm.doorClip = Clip("door"); sm.singClip = Clip("sing");
        sm.laserClip = Clip("laser"); sm.dieClip = Clip("die"); sm.errorClip = Clip("error");
        sm.cashClip = Clip("cash"); sm.coinClip = Clip("coin"); sm.changeClothesClip = Clip("clothes");
        sm.walkingClip = Clip("walking"); sm.walkingArmorClip = Clip("walking_armor"); sm.stepClip = Clip("step");
        sm.screenOnClip = Clip("screen_on"); sm.screenOffClip = Clip("screen_off"); sm.HyperdriveClip = Clip("hyperdrive");
        sm.engineSource = Source(Obj("EngineSource", audioGO.transform, 0, 0), Clip("engine"), 1, true);
        sm.musicSource = Source(Obj("MusicSource", audioGO.transform, 0, 0), Clip("music"), 0.6f, true);
        // Starts with no clip. shopMusic and abandonedMusic are passed to StarMap as separate
        // clips.
        sm.shopMusicSource = Source(Obj("ShopMusicSource", audioGO.transform, 0, 0), null, 0.6f, true);
        sm.shopMusic = Clip("shop_music");
        sm.abandonedMusic = Clip("abandoned_music");
        sm.loopsGroup = loops;
        sm.mixer = mixer;
        sm.species = new StarMap.Species[3];
        Color[] skins = { new Color(0.5f, 0.9f, 0.5f), new Color(0.7f, 0.5f, 0.9f), new Color(0.9f, 0.6f, 0.4f) };
        string[] speciesNames = { "Glorb", "Vashti", "Krill" };
        for (int i = 0; i < 3; i++)
        {
            // All three species share agressiveness 0.5. They differ in name, leader prefab and
            // skin colour, and the skin colour is also copied onto the leader prefab's sprite.
            sm.species[i] = new StarMap.Species { name = speciesNames[i], leaderPrefab = leaders[i], skinColor = skins[i], agressiveness = 0.5f };
            leaders[i].GetComponent<SpriteRenderer>().color = skins[i];
        }
        sm.trinkets = new List<StarMap.Trinket> {
            Trinket("Rubber duck", new Color(1, 0.9f, 0.1f)), Trinket("Teapot", new Color(0.9f, 0.9f, 0.9f)),
            Trinket("Bell", new Color(0.9f, 0.7f, 0.2f)) };
        // Only Armor has bulletproof set.
        sm.clothings = new StarMap.Clothing[] {
            Clothing("Suit", "suit", new Color(0.2f, 0.3f, 0.8f), false), Clothing("Robe", "robe", new Color(0.8f, 0.2f, 0.2f), false),
            Clothing("Armor", "armor", new Color(0.6f, 0.6f, 0.6f), true) };
        // Kept apart from clothings, but RegisterSheets registers its sheet too.
        sm.naked = Clothing("Naked", "naked", new Color(1, 0.8f, 0.7f), false);
        sm.wardrobePivot = wardrobePivot;
        sm.wardrobeClothesDistance = 8;
        sm.wardrobeClothingPrefab = Prefab("Hanger", "clothing_hanger", Color.white, 0.5f);
        sm.tradingClothingPrefab = Prefab("Folded", "clothing_folded", Color.white, 0.4f);
        sm.movesStartPivot = movesPivot;
        sm.infoMovesPivot = infoMoves;
        sm.cargoPivot = cargoPivot;
        sm.cargoSepPix = 8;
        // At x -15, well to the left of the deck.
        sm.offScreenPlanetPoint = Obj("OffScreenPlanet", r, -15, 0).transform;
        sm.movesPrefabs = moves;
        // One ease-in-out curve from 0 to 1 over a time of 1 serves all six transition curves.
        AnimationCurve curve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        sm.transition = new StarMap.TransitionSettings {
            hyperMoveInCurve = curve, hyperScaleInCurve = curve, returnMoveInCurve = curve,
            returnScaleInCurve = curve, moveOutCurve = curve, scaleOutCurve = curve };
        sm.blackHole = blackHole;
        sm.behindTheShipPivot = behindShip;
        sm.faceOffWalkTarget = walkTarget;
        sm.faceOffCamTarget = camTarget;
        sm.doorEnterPivot = doorEnter;
        sm.starsParticleSettings = new StarMap.StarsParticleSettings();
        sm.starsParticles = particles;
        sm.hyperspaceSprite = hyper;
        sm.canvas = canvasRect;
        sm.laserShot = laser;
        sm.destroyedArmor = armor;

        // Story
        Story story = game.AddComponent<Story>();
        story.storyText = storyText;
        story.splashScreen = splash;
        story.noIntroOnStart = true;
        story.pressToAdvanceStory = true;
        story.scrambleTime = 0.02f;
        story.splashFadeOutStart = 1;
        story.splashFadeOutDuration = 1;
        story.scrambleSource = Source(Obj("ScrambleSource", audioGO.transform, 0, 0), Clip("scramble"), 0.5f, true);
        story.introRoot = intro;
        // Entries 0 to 8 are the intro, 9 to 11 the info line and 12 the ending. end is set on the
        // last entry of each group, and eventName is empty unless given.
        story.dialogues = new Story.Dialogue[] {
            Line("Hello, salesman! Toaster Company here. Your job: sell a trillion toasters to the peoples of this sector."),
            Line("At the star map console, move between systems with the arrows and press Confirm to set your destination."),
            Line("Then go to the cockpit and press Confirm to fly there."),
            Line("Every people greets in its own way. The map shows the ritual as a row of arrows.", "ShowArrows"),
            Line("Green arrow: wave that way (press the arrow). Yellow arrow: dance (hold Confirm, then press the arrow)."),
            Line("Some want a trinket in hand, or their folk dress.", "ShowItems"),
            Line("Leave by the door on a planet. Tap Confirm to switch the trinket in your hand. Change clothes at the wardrobe."),
            Line("Barter for trinkets and clothes at space stations: walk over an item, Confirm to trade."),
            Line("Get the ritual wrong and they get angry. Never go out naked. Good luck!", "EndIntro", true),
            Line("Info line. Set a destination at the star map console, then fly from the cockpit.", "StartInfo"),
            Line("Green arrow: wave. Yellow arrow: hold Confirm and dance. Tap Confirm to switch trinkets."),
            Line("Wear the folk dress, barter at stations, stay out of dangerous space. Sell a trillion toasters!", "EndIntro", true),
            Line("A trillion toasters sold! The company thanks you. On to a new sector...", "EndGame", true) };

        // Called after clothings and naked are set, because it reads both.
        RegisterSheets(sm);
        root.SetActive(true);
    }

    /// <summary>
    /// Placed in the parent's local space: with SetParent(parent, false), the object lands at (x,
    /// y, 0) relative to its parent.
    /// </summary>
    static GameObject Obj(string name, Transform parent, float x, float y)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(x, y, 0);
        return go;
    }

    static SpriteRenderer Spr(string name, Transform parent, float x, float y, string sprite, Color color, float sx, float sy, int order)
    {
        GameObject go = Obj(name, parent, x, y);
        // sx and sy become the local scale; z stays 1.
        go.transform.localScale = new Vector3(sx, sy, 1);
        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = Blank(sprite);
        sr.color = color;
        sr.sortingOrder = order;
        return sr;
    }

    /// <summary>A trigger spot of 1 x 1 with a grey marker sprite.</summary>
    static Collider2D Spot(string name, Transform parent, float x, float y)
    {
        // Order -3 draws the marker above the hull at -5 and below the player at 2.
        SpriteRenderer sr = Spr(name, parent, x, y, "spot", new Color(0.5f, 0.5f, 0.5f), 1, 1, -3);
        BoxCollider2D box = sr.gameObject.AddComponent<BoxCollider2D>();
        box.size = Vector2.one;
        // As a trigger, the box reports overlaps through OnTriggerEnter2D and OnTriggerExit2D
        // without blocking movement.
        box.isTrigger = true;
        return box;
    }

    static GameObject Prefab(string name, string sprite, Color color, float scale)
    {
        // Created under the inactive Prefabs root, so the templates stay inactive in the hierarchy
        // while that root is inactive.
        return Spr(name, prefabs, 0, 0, sprite, color, scale, scale, 0).gameObject;
    }

    static Text Txt(Transform parent, string name, string text, float x, float y)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Text t = go.AddComponent<Text>();
        t.text = text;
        t.color = Color.white;
        t.rectTransform.anchoredPosition = new Vector2(x, y);
        // Every text box is 900 x 200 canvas units, whatever its content.
        t.rectTransform.sizeDelta = new Vector2(900, 200);
        return t;
    }

    static AudioClip Clip(string name)
    {
        // 4410 samples on one channel at 44100 Hz, so each clip lasts 0.1 s. The last argument
        // makes it a non-streamed clip.
        return AudioClip.Create(name, 4410, 1, 44100, false);
    }

    static AudioSource Source(GameObject go, AudioClip clip, float volume, bool loop)
    {
        // Only configures the source; it does not start playback.
        AudioSource s = go.AddComponent<AudioSource>();
        s.clip = clip;
        s.volume = volume;
        s.loop = loop;
        return s;
    }

    static Sprite Blank(string name)
    {
        Sprite s;
        // The first request for a name creates the sprite, and later requests return the same
        // object. Every Spot marker therefore shares one 'spot' sprite.
        if (!sprites.TryGetValue(name, out s))
        {
            s = new Sprite { name = name };
            sprites[name] = s;
        }
        return s;
    }

    static StarMap.Trinket Trinket(string name, Color color)
    {
        // The sprite name comes from the trinket name: 'Rubber duck' becomes
        // 'trinket_rubber_duck'.
        GameObject prefab = Prefab(name, "trinket_" + name.Replace(' ', '_').ToLowerInvariant(), color, 0.4f);
        return new StarMap.Trinket { name = name, prefab = prefab, trinketColor = color };
    }

    static StarMap.Clothing Clothing(string name, string sheet, Color color, bool bulletproof)
    {
        return new StarMap.Clothing { name = name, sheetName = sheet, wardrobeColor = color, bulletproof = bulletproof };
    }

    static Story.Dialogue Line(string text, string eventName = "", bool end = false)
    {
        // The line's text goes in name. Every line gets the same timings: start 0.5, end 1, fade
        // 0.2.
        return new Story.Dialogue { name = text, timeToStart = 0.5f, timeToEnd = 1, fadeTime = 0.2f, eventName = eventName, end = end };
    }

    /// <summary>
    /// Each clothing's sheet holds blank sprites named like the player's frames, so that
    /// ReskinAnimation finds them by name.
    /// </summary>
    static void RegisterSheets(StarMap sm)
    {
        // Copies the array, so adding naked leaves sm.clothings unchanged.
        List<StarMap.Clothing> all = new List<StarMap.Clothing>(sm.clothings);
        all.Add(sm.naked);
        foreach (StarMap.Clothing c in all)
        {
            Sprite[] sheet;
            // Each sheet is built once per name and kept in sheets, so a later Build reuses the
            // same sprites and SheetOf still points at them. Two clothings with one sheet name
            // would share a sheet.
            if (!sheets.TryGetValue(c.sheetName, out sheet))
            {
                sheet = new Sprite[guyFrames.Length];
                for (int i = 0; i < sheet.Length; i++)
                {
                    // Frame sprites named guy_idle and guy_walk, the same names as the player's
                    // own frames.
                    sheet[i] = new Sprite { name = guyFrames[i] };
                    SheetOf[sheet[i]] = c.sheetName;
                }
                sheets[c.sheetName] = sheet;
            }
            // Registered on every Build, even when the sheet came from the cache.
            Resources.Register(c.sheetName, sheet);
        }
    }
}
