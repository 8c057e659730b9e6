/*
 * Runs the game's space trip: it builds a grid of planets, trading stations and hidden hazards,
 * lets the player pick a destination on a slide-in star map, and plays the jump, landing and
 * take-off sequences with DOTween tweens and coroutines. On a planet the player walks out and must
 * repeat the planet's sequence of hand and dance moves, holding the right trinkets and wearing any
 * required outfit. Success sells one toaster per inhabitant; failure heats the planet and its
 * neighbours or kills the player. At stations, owned items are bartered for goods in five market
 * slots, and cargo and wardrobe are slot lists whose null entries are holes. shipState and
 * guyState decide which steps may start, and currentStar, destinationStar and goingToStar carry
 * the travel. Update polls pause, ritual and map input every frame and eases the shared shake
 * values, while other scripts reach the instance through the static e set in Awake.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.Audio;
using UnityStandardAssets.ImageEffects;
using UnityEngine.SceneManagement;

public class StarMap : MonoBehaviour
{
    /// <summary>
    /// Singleton handle assigned in Awake. If two instances exist, other scripts see the one whose
    /// Awake ran last.
    /// </summary>
    public static StarMap e;
    /// <summary>
    /// True while the star map screen is shown. RefreshScreen turns player movement off while it is
    /// set, and Update keeps the description text pinned only then.
    /// </summary>
    public bool active;
    /// <summary>
    /// When set at generation time, every planet is created without spareLife and firstLife is
    /// cleared, so the first failed ritual already leads to Murder.
    /// </summary>
    public bool killOnSight;
    /// <summary>
    /// Grid size of stars. The cell count also bounds the tries in GetNewRandEmpty.
    /// </summary>
    public int gridHeight = 10;
    public int gridWidth = 10;
    /// <summary>
    /// Cell sizes are in pixels; CreateStar divides them by 16 to get world units, so the code
    /// assumes 16 pixels per unit.
    /// </summary>
    public float cellHeightPixels = 1;
    public float cellWidthPixels = 1;
    public float starWiggle = 10;
    public Transform starFieldRoot;
    public GameObject planetMapPrefab;
    public GameObject starFieldCellPrefab;
    public List<string> planetPrefixes = new List<string>();
    public List<string> planetSuffixes = new List<string>();
    public Transform starCursor;
    public Transform starSelector;
    public Color screenGreen;
    public Color screenYellow;

    public GameObject starFieldGraphical;
    /// <summary>
    /// Gates the map cursor and Confirm in Update. It is set only when the show tween completes
    /// while active, and cleared by HideScreenContents and when a destination is chosen.
    /// </summary>
    bool navigationInput;
    public Text toasterCounter;

    public Shake shipShake;
    public Shake starShake;
    public SpriteRenderer whiteSprite;

    public ShipState shipState;
    public bool landed;
    public SpriteRenderer detailPlaneSprite;
    public SpriteRenderer shadowSprite;
    public SpriteRenderer storageRedSprite;

    public Vector2 starMapPixelPosition;
    public Transform desciptionLockPosition;
    public Text descriptionText;
    public GameObject[] planetPrefabs;
    public GameObject[] alienLeaderPrefabs;
    public Transform alienLeaderPivot;
    public Transform alienTrinketPivot;
    public SpriteRenderer alienMinions;

    [Range(0, 1)]
    public float selectVolume = 0.4f;
    [Range(0, 1)]
    public float confirmVolume = 0.2f;
    [Range(0, 1)]
    public float landingVolume = 1;
    [Range(0, 1)]
    public float takeOffVolume = 0.4f;
    [Range(0, 1)]
    public float doorVolume = 0.4f;
    [Range(0, 1)]
    public float singVolume = 0.4f;
    [Range(0, 1)]
    public float laserVolume = 0.4f;
    [Range(0, 1)]
    public float dieVolume = 0.4f;
    [Range(0, 1)]
    public float errorVolume = 0.4f;
    [Range(0, 1)]
    public float cashVolume = 0.4f;
    [Range(0, 1)]
    public float coinVolume = 0.4f;
    [Range(0, 1)]
    public float changeClothesVolume = 0.4f;
    [Range(0, 1)]
    public float walkingVolume = 0.4f;
    [Range(0, 1)]
    public float walkingArmorVolume = 0.4f;
    [Range(0, 1)]
    public float stepVolume = 0.4f;
    [Range(0, 1)]
    public float screenOnVolume = 0.4f;
    [Range(0, 1)]
    public float screenOffVolume = 0.4f;
    [Range(0, 1)]
    public float HyperdriveVolume = 0.4f;

    [Header("Audio")]
    public AudioClip selectClip;
    public AudioClip confirmClip;
    public AudioClip landingClip;
    public AudioClip takeOffClip;
    public AudioClip doorClip;
    public AudioClip singClip;
    public AudioClip laserClip;
    public AudioClip dieClip;
    public AudioClip errorClip;
    public AudioClip cashClip;
    public AudioClip coinClip;
    public AudioClip changeClothesClip;
    public AudioClip walkingClip;
    public AudioClip walkingArmorClip;
    public AudioClip stepClip;
    public AudioClip screenOnClip;
    public AudioClip screenOffClip;
    public AudioClip HyperdriveClip;
    public AudioSource engineSource;
    public AudioSource musicSource;
    public AudioSource shopMusicSource;
    public AudioClip shopMusic;
    public AudioClip abandonedMusic;
    public AudioMixerGroup loopsGroup;
    public AudioMixer mixer;
    [Header("Rest")]
    public Transform deadGuy;

    /// <summary>
    /// Upper bounds on slots. AddItemTo refuses to append past them, and AttemptToTrade checks them
    /// counting only non-null entries.
    /// </summary>
    int cargoCapacity = 5;
    int wardrobeCapacity = 5;
    /// <summary>
    /// Catalogue of trinket templates. Items handed to the player are clones made with CloneTo;
    /// these stay as the originals.
    /// </summary>
    public List<Trinket> trinkets = new List<Trinket>();
    public List<Clothing> clothingsInWardrobe = new List<Clothing>();
    /// <summary>
    /// Chance in CreateMoves that a move draws a fresh trinket instead of reusing the previous one;
    /// moveTypeChangeProb does the same for the hand or dance type.
    /// </summary>
    public float trinketChangeProb = 0.5f;
    public float moveTypeChangeProb = 0.5f;
    /// <summary>
    /// Counts planet face-offs. The first one always carries an offer item, and from the second on
    /// each return may add a hazard.
    /// </summary>
    public int encounters = 0;

    /// <summary>
    /// Filled once in Start by CreateStarshakeHierarchy with every SpriteRenderer under starShake.
    /// </summary>
    public List<SpriteRenderer> starMapRenderers = new List<SpriteRenderer>();
    float screenContentsAppearTime = 0.5f;
    float screenContentsDisappearTime = 0.2f;
    List<GameObject> protoMovesObjects = new List<GameObject>();

    public Species[] species;

    [Header("Clothings")]
    public Clothing[] clothings;
    public Clothing naked;
    public Transform wardrobePivot;
    public float wardrobeClothesDistance;
    public GameObject wardrobeClothingPrefab;
    public GameObject tradingClothingPrefab;
    /// <summary>
    /// World position the map screen slides to when hidden; screenOrigPos is read from the scene in
    /// Start as the shown position.
    /// </summary>
    Vector3 outScreenPos = Vector3.up * 10f;
    Vector3 screenOrigPos = Vector3.zero;
    public float sceenSlideTime = 0.2f;
    /// <summary>
    /// Grid indexed [x, y]. A null cell is empty space that the map cursor skips; Void entries
    /// exist only during GenerateStarfield.
    /// </summary>
    public StarSystem[,] stars;
    /// <summary>
    /// Output of GetNewRandEmpty, read by the caller right after the call.
    /// </summary>
    int randX;
    int randY;
    /// <summary>
    /// Number of systems made through CreateStar (Voids excluded), compared against the cell count
    /// in GetNewRandEmpty.
    /// </summary>
    int starCounter = 0;
    /// <summary>
    /// Grid coordinates of the map cursor, moved by SelectStar(int, int).
    /// </summary>
    int selectedStarX;
    int selectedStarY;
    /// <summary>
    /// currentStar is where the ship is, selectedStar is under the cursor and destinationStar is
    /// the confirmed target. goingToStar is copied from destinationStar at launch and becomes
    /// currentStar in FlyToSequence.
    /// </summary>
    StarSystem currentStar;
    StarSystem selectedStar;
    StarSystem goingToStar;
    StarSystem destinationStar;
    /// <summary>
    /// Arrow icons for the selected planet, destroyed on each new selection.
    /// </summary>
    List<GameObject> movesArrowsObjects = new List<GameObject>();
    public Transform movesStartPivot;
    public Transform infoMovesPivot;
    GameObject dispClothing;
    /// <summary>
    /// Wardrobe slot last swapped with. -1 means naked, and the next switch starts from slot 0.
    /// </summary>
    int curClothing = -1;
    Clothing wearing;
    public Transform cargoPivot;
    /// <summary>
    /// Market item the player is standing at, set by DetectItemForSale and used by AttemptToTrade
    /// and BuyItem.
    /// </summary>
    Sellable detectedItem;
    int detectedItemNum;
    public float cargoSepPix = 5;
    Text stationText;
    public Transform offScreenPlanetPoint;
    public GameObject[] movesPrefabs;
    /// <summary>
    /// Instantiated planet visual for currentStar, replaced on each arrival.
    /// </summary>
    GameObject curPlanetGO;
    List<GameObject> displayItems = new List<GameObject>();
    /// <summary>
    /// Cargo slots. A null entry is a hole left by a removed item and keeps later items at their
    /// positions.
    /// </summary>
    List<Trinket> trinketsInCargo = new List<Trinket>();
    public TransitionSettings transition;
    public float planetMoveTime = 5;
    public float planetScaleDelay = 1;
    public float planetScaleTime = 7;

    public float planetFinalScale = 20;
    public float planetStartScale = 0.3f;
    public Ease planetMoveInEase = Ease.InOutSine;
    public Ease planetMoveOutEase = Ease.InOutSine;
    public Ease planetScaleEase = Ease.InOutSine;

    /// <summary>
    /// Starting scales for an arrival from hyperspace and for a return from orbit.
    /// </summary>
    float planetHyperInScale = 0.02f;
    float planetOrbitScale = 1f;

    /// <summary>
    /// The sequences set these targets and speeds. Update eases shakeMult and shakeScale toward the
    /// targets with SmoothDamp, using the speed as smooth time, and writes the results to both
    /// Shake components.
    /// </summary>
    float shakeMultTarget = 1;
    float shakeScaleTarget = 1;
    float shakeMult = 1;
    float shakeScale = 1;
    Vector3 orbitPos;
    /// <summary>
    /// While set, Update keeps the ship shadow at the height of the station's shadowPos.
    /// </summary>
    bool shadowFollowDeck;

    Tween shakeScaleTween;
    Tween shakeMultTween;
    float shakeMultVelo;
    float shakeScaleVelo;

    float shakeMultSpeed = 1;
    float shakeScaleSpeed = 1;

    float startMusicVolume;
    float startShopVolume;

    /// <summary>
    /// Tweened values that Update feeds to the Twirl effect each frame while updateTwirl is set.
    /// </summary>
    float twirlScale = 0f;
    float twirlHeight = 0.7f;
    Twirl twirl;
    public SpriteRenderer blackHole;
    bool updateTwirl;
    /// <summary>
    /// Set late in BlackHoleSequence. FlyToSequence checks it after the engine warm-up and abandons
    /// the jump when it is set.
    /// </summary>
    bool crossedEventHorizon;
    /// <summary>
    /// Seconds for the black hole to grow; the horizon is crossed 0.5 s before the end.
    /// </summary>
    float timeToSuck = 8f;
    public Transform behindTheShipPivot;
    public Transform faceOffWalkTarget;
    public Transform faceOffCamTarget;
    public float offScreenPointDistance = 15;

    /// <summary>
    /// Bounds passed to Random.Range(int, int), whose upper bound is exclusive, so with these
    /// values planets get 3 to 6 moves.
    /// </summary>
    public static int movesMinNum = 3;
    public static int movesMaxNum = 7;

    public GuyState guyState;
    public GameObject alienLeaderGO;
    /// <summary>
    /// Picks the message in SpareLife and Murder; it is reset at each face-off.
    /// </summary>
    bool wrongClothes;
    public Transform doorEnterPivot;

    public StarsParticleSettings starsParticleSettings;
    /// <summary>
    /// 0 at rest and 1 in full hyperspace. The particle helpers tween it and SetStarsParticles
    /// applies it.
    /// </summary>
    float hyperStretch = 0;
    bool updateParticles;
    ParticleSystemRenderer pr;

    public ParticleSystem starsParticles;
    public SpriteRenderer hyperspaceSprite;

    public RectTransform canvas;

    public float strideTime = 3f;
    public float cameraTime = 2f;
    int currentTrinketNum = 0;
    GameObject curTgo;
    List<Trinket> usableTrinkets = new List<Trinket>();
    /// <summary>
    /// How long Confirm has been held during a ritual. Past pressTime (0.2 s) the hold starts a
    /// dance; a shorter tap switches the trinket.
    /// </summary>
    float confirmTimer;
    float pressTime = 0.2f;
    Trinket currentTrinket;
    /// <summary>
    /// Pause prompt shown; Update then handles only menu keys. movementWasOn remembers whether
    /// Movement was enabled before the pause.
    /// </summary>
    bool prompt;
    bool movementWasOn;
    /// <summary>
    /// allFine stays true only while every entered move matched, and atGesture is the index of the
    /// next move to match. AlienOutcome resets both.
    /// </summary>
    bool allFine = true;
    int atGesture = 0;
    bool dancing;
    public SpriteRenderer laserShot;
    public GameObject destroyedArmor;
    /// <summary>
    /// Set when bulletproof clothing saves the player. ReturnToShip then moves the camera first,
    /// clears "die" and strips the clothing.
    /// </summary>
    bool returningFromDead;
    /// <summary>
    /// A long, because one planet's population already exceeds int range and the goal is 10^12.
    /// </summary>
    long toastersSold = 0;
    /// <summary>
    /// Set when toastersSold passes the goal; EndGame runs at the end of the next take-off.
    /// </summary>
    bool endGame;

    /// <summary>
    /// The first failed ritual of a run is spared whatever the planet's spareLife says.
    /// </summary>
    bool firstLife = true;

    /// <summary>
    /// Data per alien species. leaderPrefab is spawned at the face-off, and skinColor tints the
    /// minions.
    /// </summary>
    [System.Serializable]
    public class Species
    {
        public string name;
        public GameObject leaderPrefab;
        public Color skinColor;
        public float agressiveness;
        public Disability disability;
        public enum Disability { None, Blind, Deaf }
    }
    /// <summary>
    /// Base of anything that sits in cargo, the wardrobe or a market. needs lists the owned items
    /// given in exchange: null means it cannot be bartered, and an empty array makes it free.
    /// itemSpriteObject is the scene sprite showing this instance.
    /// </summary>
    public class Sellable
    {
        public string name;
        public Sellable[] needs;
        public GameObject itemSpriteObject;
        /// <summary>
        /// Copies only the name; needs and itemSpriteObject stay on the source. Subclasses extend
        /// it and expect item to be of their own type.
        /// </summary>
        public virtual void CloneTo(Sellable item)
        {
            item.name = name;
        }
    }

    /// <summary>
    /// Held in the hand during rituals; its name identifies it when moves are compared.
    /// </summary>
    [System.Serializable]
    public class Trinket : Sellable
    {
        public GameObject prefab;
        public Color trinketColor;
        public override void CloneTo(Sellable item)
        {
            base.CloneTo(item);
            // The cast with as gives null for any other type, and the next line then throws.
            Trinket newTrinket = item as Trinket;
            newTrinket.prefab = prefab;
            newTrinket.trinketColor = trinketColor;
        }
    }
    /// <summary>
    /// Worn by the player. sheetName selects the sprite sheet through ReskinAnimation, and
    /// bulletproof lets the wearer survive one Murder.
    /// </summary>
    [System.Serializable]
    public class Clothing : Sellable
    {
        public string sheetName;
        public Color wardrobeColor;
        public bool bulletproof;
        /// <summary>
        /// Unlike Trinket, this also copies itemSpriteObject, so clone and source share one sprite
        /// object until one of them gets a new sprite. CreateSpriteForItem destroys the old sprite
        /// when that happens.
        /// </summary>
        public override void CloneTo(Sellable item)
        {
            base.CloneTo(item);
            Clothing newClothing = item as Clothing;
            newClothing.sheetName = sheetName;
            newClothing.wardrobeColor = wardrobeColor;
            newClothing.itemSpriteObject = itemSpriteObject;
            newClothing.bulletproof = bulletproof;
        }
    }

    /// <summary>
    /// One step of a planet's greeting: a direction from 0 to 3, which is also the index into
    /// movesPrefabs for the arrow icon, a hand gesture or dance, and an optional trinket in hand.
    /// </summary>
    [System.Serializable]
    public class Move
    {
        public int direction;
        public Type type;
        public Trinket trinket;

        /// <summary>
        /// Number of directions; Random.Range(0, 4) gives 0 to 3.
        /// </summary>
        int modes = 4;

        public Move()
        {
            direction = Random.Range(0, modes);
        }

        /// <summary>
        /// Trinkets are compared by name because the player holds clones, not catalogue objects,
        /// and no trinket on both sides counts as a match. Example: expected (2, Dance, /) matches
        /// input (2, Dance, /) but not (2, HandGesture, /).
        /// </summary>
        public bool Is(Move m)
        {
            bool sameTrinket;
            bool sameAction;
            string trinketName = trinket != null ? trinket.name : string.Empty;
            string otherTrinketName = (m.trinket != null ? m.trinket.name : string.Empty);
            sameTrinket = trinketName == otherTrinketName;
            sameAction = (direction == m.direction && type == m.type);
            return sameTrinket && sameAction;
        }

        /// <summary>
        /// Debug form "(direction, hand|dance, trinket or /)" used in the move log.
        /// </summary>
        public override string ToString()
        {
            string t = type == Type.HandGesture ? "hand" : "dance";
            string g = trinket != null ? trinket.name : "/";
            return "(" + direction + ", " + t + ", " + g + ")";
        }

        public enum Type { HandGesture, Dance }
    }
    /// <summary>
    /// Random sequence of hand gesture indices, read by DoGesture.
    /// </summary>
    public class Ritual
    {
        public Type type;
        public int modes;
        public List<int> sequence = new List<int>();
        public enum Type { HandGesture }

        public Ritual()
        {

        }

        /// <summary>
        /// Random.Range is exclusive at max, so (3, 7) appends 3 to 6 entries, each from 0 to modes
        /// - 1.
        /// </summary>
        public void CreateSequence(int min, int max)
        {
            if (type == Type.HandGesture) modes = 4;
            int howMany = Random.Range(min, max);
            for (int i = 0; i < howMany; i++)
            {
                sequence.Add(Random.Range(0, modes));
            }
        }
    }
    /// <summary>
    /// Common data of a grid cell. heat above 0 or unwelcome blocks landing in GetPermit, and
    /// beenThere marks a planet already sold to.
    /// </summary>
    public abstract class StarSystem
    {
        public string name;

        public int coordX;
        public int coordY;
        public Transform starMapSprite;
        public bool beenThere;
        public bool unwelcome;
        public int heat;
    }
    /// <summary>
    /// population is the number of toasters sold on success, spareLife decides whether a failure is
    /// forgiven, and offerItem is given after success. requiredClothing, when set, must be worn and
    /// is matched by name.
    /// </summary>
    [System.Serializable]
    public class Planet : StarSystem
    {
        public enum RitualType { HandGesture }
        public enum HandSequence { Up, Bow, Left, Right }
        public int planetPrefabNum;
        public int speciesNum;
        public long population;
        public bool spareLife;
        public Sellable offerItem;
        public Clothing requiredClothing;
        public List<Ritual> rituals = new List<Ritual>();
        public List<Move> moves = new List<Move>();
        public Planet()
        {

        }

        /// <summary>
        /// Adds one hand-gesture ritual of 3 to 6 steps.
        /// </summary>
        public void CreateRituals()
        {
            Ritual r = new Ritual();
            r.type = Ritual.Type.HandGesture;
            r.CreateSequence(3, 7);
            rituals.Add(r);
        }
    }

    /// <summary>
    /// itemsForSale has five fixed slots, indexed like SpaceStationEntity.e.itemPivots, and null
    /// slots are empty. itemsSold counts the sales to refill on departure.
    /// </summary>
    public class SpaceStation : StarSystem
    {
        public static int minItems = 3;
        public static int maxItems = 5;
        public bool isAbandoned;
        public int itemsSold;
        public Sellable[] itemsForSale = new Sellable[5];
    }
    /// <summary>
    /// Hazard cell; on arrival FlyToSequence hands over to BlackHoleSequence. With a single Type
    /// member, the random pick can only be BlackHole.
    /// </summary>
    public class DeadSpace : StarSystem
    {
        public enum Type { BlackHole }
        public Type type;
        public DeadSpace()
        {
            type = Utils.GetRandomEnum<Type>();
        }
    }
    /// <summary>
    /// Placeholder that reserves a cell during GenerateStarfield so planets don't fill it. It is
    /// cleared to null afterwards.
    /// </summary>
    public class Void : StarSystem
    {
        public Void()
        {

        }
    }
    /// <summary>
    /// Null half the time (no trinket); otherwise a uniformly picked catalogue trinket, not a
    /// clone.
    /// </summary>
    Trinket GetRandomTrinket()
    {
        if (Random.value < 0.5f)
        {
            return trinkets[Random.Range(0, trinkets.Count)];
        }
        else return null;
    }
    /// <summary>
    /// Uniform over trinkets and clothings together. Example: 4 trinkets and 6 clothings give each
    /// item a 1 in 10 chance, so a trinket comes up 40% of the time. Returns the catalogue object;
    /// AddItem clones it before storing.
    /// </summary>
    Sellable GetRandomItem()
    {
        List<Sellable> sellables = new List<Sellable>();
        foreach (Trinket t in trinkets)
        {
            sellables.Add(t);
        }
        foreach (Clothing c in clothings)
        {
            sellables.Add(c);
        }
        return sellables[Random.Range(0, sellables.Count)];
    }

    /// <summary>
    /// Random.Range(4, 6) gives trading stations 4 or 5 items. Abandoned ones get 1, raised to 2
    /// with 20% and to 3 with 2%; the second check runs after the first and overrides it.
    /// </summary>
    public void PopulateStationWithItems(SpaceStation ss)
    {
        int items = Random.Range(4, 6);
        if (ss.isAbandoned)
        {
            items = 1;
            if (Random.value < 0.2f)
            {
                items = 2;
            }
            if (Random.value < 0.02f)
            {
                items = 3;
            }
        }
        if (items == 0) return;

        for (int i = 0; i < items; i++)
        {
            Sellable sellable = GetNewItemForSale();

            // Retries random slots until an empty one comes up. A new station has five slots and
            // at most five items, so one is always free, though later picks may take several
            // draws.
            int s = Random.Range(0, 5);
            while (ss.itemsForSale[s] != null)
            {
                s = Random.Range(0, 5);
            }
            ss.itemsForSale[s] = sellable;
        }
    }

    /// <summary>
    /// A trinket 70% of the time (Random.value &gt; 0.3), otherwise a clothing. It is always a
    /// fresh clone, so market items never alias catalogue entries.
    /// </summary>
    Sellable GetNewItemForSale()
    {
        Sellable sellable = null;
        if (Random.value > 0.3f)
        {
            Trinket tOrig = trinkets[Random.Range(0, trinkets.Count)];
            Trinket tClone = new Trinket();
            tOrig.CloneTo(tClone);
            sellable = tClone;
        }
        else
        {
            Clothing cOrig = clothings[Random.Range(0, clothings.Length)];
            Clothing cClone = new Clothing();
            cOrig.CloneTo(cClone);
            sellable = cClone;
        }
        return sellable;
    }

    /// <summary>
    /// Draws 3 to 6 moves; the Move constructor draws each direction. The first move gets a random
    /// trinket and type. Each later move keeps the previous trinket with probability 1 -
    /// trinketChangeProb and the previous type with 1 - moveTypeChangeProb, otherwise it redraws,
    /// and a redraw may land on the same value.
    /// </summary>
    void CreateMoves(Planet star)
    {
        int movesNum = Random.Range(movesMinNum, movesMaxNum);

        for (int i = 0; i < movesNum; i++)
        {
            Move move = new Move();
            if (i == 0)
            {
                move.trinket = GetRandomTrinket();
                move.type = Utils.GetRandomEnum<Move.Type>();
            }
            else
            {
                if (Random.value > trinketChangeProb)
                {
                    move.trinket = star.moves[i - 1].trinket;
                }
                else
                {
                    move.trinket = GetRandomTrinket();
                }

                if (Random.value > moveTypeChangeProb)
                {
                    move.type = (star.moves[i - 1].type);
                }
                else
                {
                    move.type = Utils.GetRandomEnum<Move.Type>();
                }
            }
            star.moves.Add(move);
        }
    }

    /// <summary>
    /// Publishes the instance before any Start runs, so Start methods elsewhere can read StarMap.e.
    /// </summary>
    void Awake()
    {
        e = this;
    }

    /// <summary>
    /// Order matters here. screenOrigPos must be read before Hide slides the screen away, and shop
    /// music starts silent for later fades. The starting outfit is a clone of clothings[0], and the
    /// starfield must exist before SelectStar(0, 0), which walks right from the corner if that cell
    /// is empty.
    /// </summary>
    void Start()
    {
        screenOrigPos = starFieldGraphical.transform.position;
        startMusicVolume = musicSource.volume;
        startShopVolume = shopMusicSource.volume;
        shopMusicSource.volume = 0;
        // Tweens hyperStretch to 0 so the star particles start in their rest state.
        MeatspaceParticles();
        Clothing startingOut = new Clothing();
        clothings[0].CloneTo(startingOut);
        Wear(startingOut);

        GenerateStarfield();

        CreateStarshakeHierarchy();
        SelectStar(0, 0);
        // Hide also runs RefreshScreen, which re-enables player movement since active is false.
        Hide();
    }

    /// <summary>
    /// Picks random cells until a null one turns up and writes it to randX and randY. It returns
    /// false without a pick when starCounter reaches the cell count or after cells + 400 tries; a
    /// 10 by 10 grid allows 500 tries.
    /// </summary>
    bool GetNewRandEmpty()
    {
        if (starCounter >= gridWidth * gridHeight)
        {
            return false;
        }
        int i = 0;
        do
        {
            randX = Random.Range(0, gridWidth);
            randY = Random.Range(0, gridHeight);
            i++;
            if (i > (gridWidth * gridHeight + 400))
            {
                return false;
            }
        }
        while (stars[randX, randY] != null);
        return true;
    }
    /// <summary>
    /// Builds the system for the given type, names it from a random prefix and suffix, and places a
    /// map sprite at a random point inside its cell. Example: 32-pixel cells with a wiggle of 10
    /// give 2-unit cells and an x offset between 0.625 and 1.375, so a star in column 3 lands
    /// between 6.625 and 7.375.
    /// </summary>
    void CreateStar(int x, int y, StarType type, float difficulty)
    {
        float cellHeightSprite = cellHeightPixels / 16;
        float cellWidthSprite = cellWidthPixels / 16;
        float starWiggleSprite = starWiggle / 16;

        StarSystem newStar = null;
        switch (type)
        {
            case StarType.Planet:
                Planet newPlanet = new Planet();
                newPlanet.planetPrefabNum = Random.Range(0, planetPrefabs.Length);
                newPlanet.speciesNum = Random.Range(0, species.Length);
                // Random.Range(int, int) excludes int.MaxValue, so the population runs from
                // 51,000,000,000 to 109,521,665,946. The 51L makes the product a long.
                newPlanet.population = Random.Range(1000000000, int.MaxValue) * 51L;
                newPlanet.spareLife = Random.value < 0.5f;
                // 30% of planets offer nothing; the rest offer a catalogue item, which AddItem
                // clones later.
                newPlanet.offerItem = Random.value < 0.3f ? (null) : GetRandomItem();
                newPlanet.CreateRituals();

                // 60% of planets need no clothing.
                newPlanet.requiredClothing = Random.value < 0.6f ? (null) : clothings[Random.Range(0, clothings.Length)];
                CreateMoves(newPlanet);

                newStar = newPlanet;
                // killOnSight overrides the spareLife roll and also removes the first-failure
                // grace.
                if (killOnSight)
                {
                    newPlanet.spareLife = false;
                    firstLife = false;
                }
                break;
            case StarType.Station:
                SpaceStation goodStation = new SpaceStation();
                PopulateStationWithItems(goodStation);
                newStar = goodStation;
                break;
            case StarType.AbandonedStation:
                SpaceStation badStation = new SpaceStation();
                badStation.isAbandoned = true;
                PopulateStationWithItems(badStation);
                newStar = badStation;
                break;
            case StarType.BlackHole:
                DeadSpace deadSpace = new DeadSpace();
                newStar = deadSpace;
                break;
            // Stores a Void and returns before starCounter++ and sprite creation, so the cell
            // never shows on the map.
            case StarType.Empty:
                Void voids = new Void();
                newStar = voids;
                stars[x, y] = newStar;
                return;
            default:
                break;
        }

        // Only real systems count toward starCounter.
        starCounter++;
        newStar.name = planetPrefixes[Random.Range(0, planetPrefixes.Count)] + planetSuffixes[Random.Range(0, planetSuffixes.Count)];
        newStar.coordX = x;
        newStar.coordY = y;

        GameObject spriteObject = Instantiate(planetMapPrefab);
        spriteObject.transform.parent = starFieldRoot;
        float posX = Random.Range(0 + starWiggleSprite, cellWidthSprite - starWiggleSprite);
        float posY = Random.Range(0 + starWiggleSprite, cellHeightSprite - starWiggleSprite);
        Vector3 position = new Vector3(x * cellWidthSprite + posX, y * cellHeightSprite + posY);
        spriteObject.transform.localPosition = position;
        newStar.starMapSprite = spriteObject.transform;

        // Trading stations show yellow. Abandoned stations and black holes get a clear sprite, so
        // on the map only the description "Dangerous Space" reveals them.
        if (newStar is SpaceStation)
        {
            newStar.starMapSprite.GetComponent<SpriteRenderer>().color = Color.yellow;
        }
        if (newStar is DeadSpace)
        {
            newStar.starMapSprite.GetComponent<SpriteRenderer>().color = Color.clear;
        }
        if (newStar is SpaceStation)
        {
            SpaceStation s = newStar as SpaceStation;
            if (s.isAbandoned)
            {
                newStar.starMapSprite.GetComponent<SpriteRenderer>().color = Color.clear;
            }
        }

        stars[x, y] = newStar;
    }

    StarSystem GetEmptyStar()
    {
        int x, y;
        StarSystem sys;
        do
        {
            x = Random.Range(0, gridWidth);
            y = Random.Range(0, gridHeight);
            sys = stars[x, y];
        } while (sys != null);
        return sys;
    }

    /// <summary>
    /// Fills a fresh grid. It places 1 to 3 stations and 2 to 4 Voids at random cells (the +1 makes
    /// the maximum reachable), then a planet in every remaining cell, then turns the Voids into
    /// null gaps. Example: a 10 by 10 grid with 2 stations and 3 Voids ends with 95 planets and 3
    /// empty cells.
    /// </summary>
    void GenerateStarfield()
    {
        stars = new StarSystem[gridWidth, gridHeight];

        int spaceStationMin = 1;
        int spaceStationMax = 3;
        int voidMin = 2;
        int voidMax = 4;
        int spaceStationHowMany = Random.Range(spaceStationMin, spaceStationMax + 1);
        int voidHowMany = Random.Range(voidMin, voidMax + 1);

        for (int i = 0; i < spaceStationHowMany; i++)
        {
            GetNewRandEmpty();
            CreateStar(randX, randY, StarType.Station, 0);
        }

        for (int i = 0; i < voidHowMany; i++)
        {
            GetNewRandEmpty();
            Void voids = new Void();
            stars[randX, randY] = voids;
        }

        // The fill goes row by row, and Voids keep their cells out of it.
        for (int y = 0; y < gridHeight; y++)
        {
            for (int x = 0; x < gridWidth; x++)
            {
                if (stars[x, y] == null)
                {
                    CreateStar(x, y, StarType.Planet, 1);
                }
            }
        }

        // Voids are only reservations. After this loop, empty space is plain null, which
        // SelectStar and GetNewRandEmpty treat as free.
        for (int y = 0; y < gridHeight; y++)
        {
            for (int x = 0; x < gridWidth; x++)
            {
                if (stars[x, y] is Void)
                {
                    stars[x, y] = null;
                }
            }
        }
    }

    /// <summary>
    /// GetComponentsInChildren includes starShake's own transform, so its own renderer is collected
    /// too. Start calls this once; a second call would add duplicates.
    /// </summary>
    void CreateStarshakeHierarchy()
    {
        Transform[] children = starShake.gameObject.GetComponentsInChildren<Transform>();
        foreach (Transform child in children)
        {
            if (child.GetComponent<SpriteRenderer>())
            {
                starMapRenderers.Add(child.GetComponent<SpriteRenderer>());
            }
        }
    }

    // Toggle between hide and show
    public void Toggle()
    {
        // Unlike Show and Hide, no slide or fade runs here.
        active = !active;
        RefreshScreen();
    }
    /// <summary>
    /// Slides in and starts the fade only when hidden, so repeated calls don't restart the
    /// animation. RefreshScreen then freezes player movement and shows the confirm hint.
    /// </summary>
    public void Show()
    {
        if (!active)
        {
            ScreenSlideIn();
            StartCoroutine(ActivateStarMapContents());
        }
        active = true;
        RefreshScreen();
    }
    /// <summary>
    /// Can run while already hidden, as Start does; it always replays the slide-out and fade.
    /// </summary>
    public void Hide()
    {
        active = false;
        RefreshScreen();
        ScreenSlideOut();
        HideScreenContents(starFieldRoot, new Text[] { descriptionText });
    }
    /// <summary>
    /// Fades the contents in one frame after the slide starts. The destination marker stays hidden
    /// until a destination exists.
    /// </summary>
    IEnumerator ActivateStarMapContents()
    {
        yield return null;
        if (destinationStar == null) starSelector.gameObject.SetActive(false);
        ShowScreenContents(starFieldRoot, new Text[] { descriptionText });
    }

    /// <summary>
    /// Activates root and texts, snaps every sprite and text to alpha 0 and fades it to 1, and
    /// stretches root horizontally from 0 to 1. DOKill comes first so a pending hide tween can't
    /// finish later and deactivate the root. Navigation input opens only when the scale tween
    /// completes.
    /// </summary>
    public void ShowScreenContents(Transform root, Text[] texts)
    {
        root.gameObject.SetActive(true);
        foreach (Text t in texts)
        {
            t.gameObject.SetActive(true);
        }

        List<SpriteRenderer> renderers = new List<SpriteRenderer>();
        Transform[] children = root.gameObject.GetComponentsInChildren<Transform>();
        foreach (Transform child in children)
        {
            if (child.GetComponent<SpriteRenderer>())
            {
                renderers.Add(child.GetComponent<SpriteRenderer>());
            }
        }
        foreach (SpriteRenderer r in renderers)
        {
            r.DOKill();
            r.color = new Color(r.color.r, r.color.g, r.color.b, 0);
            r.DOFade(1, screenContentsAppearTime).SetEase(Ease.InCirc);
        }
        foreach (Text t in texts)
        {
            t.DOKill();
            t.gameObject.SetActive(true);
            t.color = new Color(t.color.r, t.color.g, t.color.b, 0);
            t.DOFade(1, screenContentsAppearTime).SetEase(Ease.InCirc);
        }
        root.transform.DOKill();
        root.transform.localScale = new Vector3(0, 1, 1);
        root.transform.DOScaleX(1, screenContentsAppearTime).OnComplete(ActivateNavigationInput);
    }
    /// <summary>
    /// Places two sample arrows under infoMovesPivot: a green hand move and a yellow dance move. A
    /// step of 10 * 0.0625 = 0.625 units is 10 pixels at 16 pixels per unit, so the arrows sit at x
    /// 0.625 and 1.25.
    /// </summary>
    public void ShowProtoArrows()
    {
        float scaleInPixels = 10 * 0.0625f;
        int movesToShow = 0;
        Vector3 POS = Vector3.right * (movesToShow + 1) * scaleInPixels;
        GameObject temp = Instantiate(movesPrefabs[0]);
        temp.transform.parent = infoMovesPivot;
        temp.transform.localPosition = POS;
        temp.GetComponent<SpriteRenderer>().color = screenGreen;

        movesToShow = 1;
        POS = Vector3.right * (movesToShow + 1) * scaleInPixels;
        GameObject temp2 = Instantiate(movesPrefabs[1]);
        temp2.transform.parent = infoMovesPivot;
        temp2.transform.localPosition = POS;
        temp2.GetComponent<SpriteRenderer>().color = screenYellow;

        protoMovesObjects.Add(temp);
        protoMovesObjects.Add(temp2);
    }
    /// <summary>
    /// Shows a random clothing icon at the pivot and a random trinket centred 0.625 right and
    /// 0.46875 below, the offset SelectStar uses for trinkets under arrows. Both go into
    /// protoMovesObjects.
    /// </summary>
    public void ShowProtoTrinkets()
    {
        float scaleInPixels = 10 * 0.0625f;
        Vector3 POS = Vector3.zero;
        GameObject temp = Instantiate(tradingClothingPrefab);
        temp.transform.parent = infoMovesPivot;
        temp.transform.localPosition = POS;
        temp.GetComponent<SpriteRenderer>().color = clothings[Random.Range(0, clothings.Length)].wardrobeColor;
        temp.GetComponent<SpriteRenderer>().sortingOrder = 30;

        GameObject temp2 = Instantiate(trinkets[Random.Range(0, trinkets.Count)].prefab);
        POS = Vector3.right * scaleInPixels - Vector3.up * (scaleInPixels * 0.75f) - GetLocalCenter(temp2);
        temp2.transform.parent = infoMovesPivot;
        temp2.transform.localPosition = POS;
        temp2.GetComponent<SpriteRenderer>().sortingOrder = 30;

        protoMovesObjects.Add(temp);
        protoMovesObjects.Add(temp2);
    }

    /// <summary>
    /// Removes every sample icon from both proto methods.
    /// </summary>
    public void DestroyProtoArrows()
    {
        foreach (GameObject go in protoMovesObjects)
        {
            Destroy(go);
        }
        protoMovesObjects.Clear();
    }

    /// <summary>
    /// Runs at the end of the show tween. It re-enables story input, and map navigation only if the
    /// screen wasn't hidden during the tween.
    /// </summary>
    void ActivateNavigationInput()
    {
        Story.e.input = true;
        if (active)
        {
            navigationInput = true;
        }
    }
    /// <summary>
    /// Reverse of ShowScreenContents: navigation is cut at once, alpha goes from 1 to 0 and X scale
    /// from 1 to 0, then HideScreenContentsOnComplete deactivates root and texts. Texts are
    /// activated first so their fade can play.
    /// </summary>
    public void HideScreenContents(Transform root, Text[] texts)
    {
        navigationInput = false;
        List<SpriteRenderer> renderers = new List<SpriteRenderer>();
        Transform[] children = root.gameObject.GetComponentsInChildren<Transform>();
        foreach (Transform child in children)
        {
            if (child.GetComponent<SpriteRenderer>())
            {
                renderers.Add(child.GetComponent<SpriteRenderer>());
            }
        }
        foreach (SpriteRenderer r in renderers)
        {
            r.DOKill();
            r.color = new Color(r.color.r, r.color.g, r.color.b, 1);
            r.DOFade(0, screenContentsDisappearTime).SetEase(Ease.InCirc);
        }
        foreach (Text t in texts)
        {
            t.DOKill();
            t.gameObject.SetActive(true);
            t.color = new Color(t.color.r, t.color.g, t.color.b, 1);
            t.DOFade(0, screenContentsDisappearTime).SetEase(Ease.InCirc);
        }
        root.transform.DOKill();
        root.transform.localScale = new Vector3(1, 1, 1);
        root.transform.DOScaleX(0, screenContentsDisappearTime).OnComplete(() => HideScreenContentsOnComplete(root, texts));
    }
    void HideScreenContentsOnComplete(Transform root, Text[] texts)
    {
        root.gameObject.SetActive(false);
        foreach (Text t in texts)
        {
            t.gameObject.SetActive(false);
        }
    }
    /// <summary>
    /// Story input stays off until ActivateNavigationInput turns it back on after the contents
    /// appear.
    /// </summary>
    public void ScreenSlideIn()
    {
        Story.e.input = false;
        Transform thisScreen = starFieldGraphical.transform;
        thisScreen.gameObject.SetActive(true);
        thisScreen.DOKill();
        thisScreen.DOMove(screenOrigPos, sceenSlideTime).SetEase(Ease.OutQuad);
        Aud.Play2D(screenOnClip, screenOnVolume);
    }
    /// <summary>
    /// Moves the screen to outScreenPos and deactivates it on arrival. A later ScreenSlideIn kills
    /// this tween, so HideScreen can't switch off a screen that is sliding back in.
    /// </summary>
    public void ScreenSlideOut()
    {
        Transform thisScreen = starFieldGraphical.transform;
        thisScreen.DOKill();
        thisScreen.DOMove(outScreenPos, sceenSlideTime).SetEase(Ease.InQuad).OnComplete(HideScreen);
        Aud.Play2D(screenOffClip, screenOffVolume);
    }
    void EnableStoryInput()
    {
        Story.e.input = true;
    }
    void HideScreen()
    {
        starFieldGraphical.SetActive(false);
    }

    /// <summary>
    /// Applies active: player movement input is its inverse. On close, interaction is reset and
    /// Movement re-checks its triggers.
    /// </summary>
    public void RefreshScreen()
    {
        if (selectedStar == null)
        {
            SelectStar(stars[0, 0]);
        }
        Movement.e.input = !active;
        if (active)
        {
            Writer.e.Display("_CONFIRM_ - set destination");
        }
        else
        {
            Movement.e.interaction = Movement.Interaction.None;
            Movement.e.CheckTriggers();
        }
    }
    /// <summary>
    /// Moves the cursor one step and skips null cells by recursing in the same direction; at the
    /// grid edge it stops without a change. Example: from (2, 3), pressing right with (3, 3) empty
    /// and (4, 3) a planet selects (4, 3). A zero step on an empty cell becomes a step right, which
    /// the call in Start uses.
    /// </summary>
    void SelectStar(int byX, int byY)
    {
        int newStarX = selectedStarX + byX;
        int newStarY = selectedStarY + byY;
        if (newStarX < 0 || newStarX > gridWidth - 1) return;
        if (newStarY < 0 || newStarY > gridHeight - 1) return;
        if (stars[newStarX, newStarY] != null)
        {
            SelectStar(stars[newStarX, newStarY]);
            selectedStarX = newStarX;
            selectedStarY = newStarY;
            return;
        }
        else
        {
            int oldStarX = selectedStarX;
            int oldStarY = selectedStarY;
            selectedStarX = newStarX;
            selectedStarY = newStarY;
            if (byX == 0 && byY == 0) byX = 1;
            SelectStar(byX, byY);
            // Off the grid, the selection stays, so the stored cell goes back to it.
            if (stars[selectedStarX, selectedStarY] == null)
            {
                selectedStarX = oldStarX;
                selectedStarY = oldStarY;
            }
            return;
        }
    }
    /// <summary>
    /// Rebuilds the description and move icons for s and moves the cursor onto it. Abandoned
    /// stations and black holes replace the whole text with "Dangerous Space", which hides the
    /// name. Visited planets show the name, population and a sold note, with no icons.
    /// </summary>
    void SelectStar(StarSystem s)
    {
        for (int i = 0; i < movesArrowsObjects.Count; i++)
        {
            Destroy(movesArrowsObjects[i]);
        }

        Aud.Play2D(selectClip, selectVolume);
        string text = "System name: " + s.name + "\n";
        if (s is Planet)
        {
            Planet p = s as Planet;
            // "{0:n0}" adds group separators in the current culture, e.g. 51,234,567,890.
            text += "Population: " + string.Format("{0:n0}", p.population) + "\n";
            if (!p.beenThere)
            {
                text += "Folk dress: " + ((p.requiredClothing == null) ? ("none") : (p.requiredClothing.name)) + "\nRitual greeting: ";
            }
            else
            {
                text += "\nToasters sold there";
            }
        } else if (s is SpaceStation)
        {
            SpaceStation ss = s as SpaceStation;
            text += "Space Station";
            if (ss.isAbandoned)
            {
                text = "Dangerous Space";
            }
        } else if (s is DeadSpace)
        {
            text = "Dangerous Space";
        }

        descriptionText.text = text;

        
        // The arrows were destroyed at the top; only the references are dropped here.
        movesArrowsObjects.Clear();

        selectedStar = s;
        starCursor.position = selectedStar.starMapSprite.position;
        if (dispClothing) Destroy(dispClothing);

        if (s is Planet)
        {
            Planet pl = s as Planet;
            if (pl.beenThere) return;
            float scaleInPixels = 10 * 0.0625f;
            // The required outfit's icon is centred on movesStartPivot, left of the first arrow.
            if (pl.requiredClothing != null)
            {
                dispClothing = Instantiate(tradingClothingPrefab);
                dispClothing.GetComponent<SpriteRenderer>().color = pl.requiredClothing.wardrobeColor;
                dispClothing.transform.parent = movesStartPivot;
                dispClothing.transform.localPosition = -GetLocalCenter(dispClothing);
                dispClothing.GetComponent<SpriteRenderer>().sortingOrder = 50;
            }
            // One arrow per move, stepping 0.625 units right. The prefab is chosen by direction,
            // green for hand gestures and yellow for dances. Each trinket icon hangs 0.46875 units
            // under its arrow and is parented to it.
            for (int i = 0; i < pl.moves.Count; i++)
            {
                Vector3 POS = Vector3.right * (i + 1) * scaleInPixels;

                GameObject temp = Instantiate(movesPrefabs[pl.moves[i].direction]);
                temp.transform.parent = movesStartPivot;
                temp.transform.localPosition = POS;
                temp.GetComponent<SpriteRenderer>().color = pl.moves[i].type == Move.Type.HandGesture ? screenGreen : screenYellow;

                movesArrowsObjects.Add(temp);

                if (pl.moves[i].trinket != null)
                {
                    GameObject tr = Instantiate(pl.moves[i].trinket.prefab);
                    tr.transform.parent = temp.transform;
                    tr.transform.localPosition = -Vector3.up * (scaleInPixels * 0.75f) - GetLocalCenter(tr);
                    tr.GetComponent<SpriteRenderer>().sortingOrder = 12;
                }
            }
        }
    }
    /// <summary>
    /// Any cell can be picked here, including a visited or hostile one, because GetPermit is
    /// checked only at launch. The map closes 0.3 s later.
    /// </summary>
    void SetDestination()
    {
        destinationStar = selectedStar;
        starSelector.gameObject.SetActive(true);
        starSelector.GetComponent<SpriteRenderer>().color = Color.white;
        starSelector.position = destinationStar.starMapSprite.position;
        Debug.Log("Destination set to: " + destinationStar.coordX + ", " + destinationStar.coordY);
        Aud.Play2D(confirmClip, confirmVolume);
        StartCoroutine(ShutAfterDestinationIsSet());
    }
    /// <summary>
    /// Navigation is cut before the wait so a second Confirm during the delay can't retarget.
    /// </summary>
    IEnumerator ShutAfterDestinationIsSet()
    {
        navigationInput = false;
        yield return new WaitForSeconds(0.3f);
        Hide();
    }
    /// <summary>
    /// When landed, this takes off. In space, it checks GetPermit for the destination and starts
    /// the flight, or warns. In Landing and Ascending it does nothing.
    /// </summary>
    public void UseCockpit()
    {
        if (shipState == ShipState.Landed)
        {
            Writer.e.Hide();
            Aud.Play2D(confirmClip, errorVolume);
            FlyAway();
        } 
        else if (shipState == ShipState.InSpace)
        {
            if (destinationStar != null)
            {
                string error = GetPermit(destinationStar);
                if (!string.IsNullOrEmpty(error))
                {
                    Writer.e.Warn(error);
                    Aud.Play2D(errorClip, errorVolume);
                    return;
                }
                else
                {
                    Writer.e.Hide();
                    Aud.Play2D(confirmClip, errorVolume);
                    // FlyToSequence lands on goingToStar, so the target is fixed here even if the
                    // map selection changes during the flight.
                    goingToStar = destinationStar;

                    FlyToDestination();
                }
            }
            else
            {
                Writer.e.Warn("Destination not set");
                Aud.Play2D(errorClip, errorVolume);
            }
        }
    }
    /// <summary>
    /// Null means landing is allowed; otherwise the reason is returned. It is used before launch
    /// and again before leaving the ship.
    /// </summary>
    string GetPermit(StarSystem s)
    {
        if (s.heat > 0 || s.unwelcome )
        {
            return "You are not welcome there";
        }
        if (s.beenThere)
        {
            return "Toasters already sold there";
        }
        return null;
    }
    /// <summary>
    /// Trims trailing null slots but keeps holes in the middle, so items keep their slot positions.
    /// Example: [A, null, B, null, null] becomes [A, null, B], and an all-null list becomes empty.
    /// </summary>
    void CleanUpWardrobe()
    {
        if (clothingsInWardrobe.Count == 0) return;
        int lastItem = -1;
        for (int i = 0; i < clothingsInWardrobe.Count; i++)
        {
            if (clothingsInWardrobe[i] != null) lastItem = i;
        }
        if (lastItem == -1)
        {
            clothingsInWardrobe.Clear();
            return;
        }
        clothingsInWardrobe.RemoveRange(lastItem + 1, clothingsInWardrobe.Count - (lastItem + 1));
    }
    /// <summary>
    /// Cycles to the next non-null wardrobe slot and swaps. The worn clothing goes into that slot
    /// unless it is naked, in which case the slot is left empty.
    /// </summary>
    public void SwitchClothes()
    {
        // Trimming first lets the wrap-around below land on a real item.
        CleanUpWardrobe();
        if (clothingsInWardrobe.Count == 0)
        {
            Writer.e.Warn("Wardrobe is empty");
            return;
        }
        bool anyClothing = false;
        foreach (Clothing c in clothingsInWardrobe)
        {
            if (c != null)
            {
                anyClothing = true;
                break;
            }
        }
        if (!anyClothing)
        {
            Writer.e.Warn("Wardrobe is empty");
            return;
        }

        // The outfit being worn goes into the slot the next item comes from.
        Clothing toPutOn = wearing;
        // Steps to the next slot with wrap-around and skips holes. Example: with wardrobe [A,
        // null, B] and curClothing 0, slot 1 is null, so slot 2 (B) is chosen; from 2 the index
        // wraps to 0 (A). After CleanUpWardrobe the last slot holds an item, so the skip always
        // ends on one.
        curClothing++;

        if (curClothing >= clothingsInWardrobe.Count) curClothing = 0;
        while (clothingsInWardrobe[curClothing] == null)
        {
            curClothing++;
        }
        if (curClothing >= clothingsInWardrobe.Count) curClothing = 0;

        while (clothingsInWardrobe[curClothing] == null)
        {
            curClothing++;
        }

        // Position in the wardrobe row: slot * wardrobeClothesDistance / 16 units.
        Vector3 pivotPos = Vector3.right * (wardrobeClothesDistance / 16) * curClothing;
        Clothing toWear = clothingsInWardrobe[curClothing];

        if (toPutOn != naked)
        {

            clothingsInWardrobe[curClothing] = toPutOn;
            CreateSpriteForItem(toPutOn);
            toPutOn.itemSpriteObject.SetActive(true);
            toPutOn.itemSpriteObject.transform.parent = wardrobePivot;
            toPutOn.itemSpriteObject.transform.localPosition = pivotPos;
        } else
        {
            clothingsInWardrobe[curClothing] = null;
        }

        // The newly worn item's sprite is rebuilt and hidden, and stays attached to the item for
        // when it returns to a slot.
        CreateSpriteForItem(toWear);
        toWear.itemSpriteObject.SetActive(false);

        Wear(toWear);
        Aud.Play2D(changeClothesClip, changeClothesVolume);
    }

    /// <summary>
    /// Null stands for naked. Wearing naked resets curClothing so the next switch starts from slot
    /// 0, and sheetName tells ReskinAnimation which sprite sheet to use.
    /// </summary>
    public void Wear(Clothing c)
    {
        if (c == null)
        {
            wearing = naked;
        }
        else wearing = c;

        if (wearing == naked) curClothing = -1;
        ReskinAnimation.e.To(wearing.sheetName);
    }
    /// <summary>
    /// Builds sprites for the five slots on SpaceStationEntity's item pivots. Trading stations get
    /// fresh needs per item; abandoned ones get empty needs, which makes every item free.
    /// </summary>
    void InstantiateItemsInMarket()
    {
        if (!(currentStar is SpaceStation)) return;
        SpaceStation ss = currentStar as SpaceStation;

        for (int i = 0; i < 5; i++)
        {
            if (ss.itemsForSale[i] != null)
            {
                GameObject temp = null;
                if (ss.itemsForSale[i] is Clothing)
                {
                    Clothing c = ss.itemsForSale[i] as Clothing;
                    temp = Instantiate(tradingClothingPrefab);
                    temp.GetComponent<SpriteRenderer>().color = c.wardrobeColor;
                }
                else
                {
                    Trinket t = ss.itemsForSale[i] as Trinket;
                    temp = Instantiate(t.prefab);
                }
                if (!ss.isAbandoned)
                {
                    GenerateRequirements(ss.itemsForSale[i]);
                }
                ss.itemsForSale[i].itemSpriteObject = temp;
                ss.itemsForSale[i].itemSpriteObject.transform.parent = SpaceStationEntity.e.itemPivots[i];
                // Subtracting the local bottom puts the sprite's bottom centre on the pivot.
                ss.itemsForSale[i].itemSpriteObject.transform.localPosition = Vector3.zero - GetLocalBottom(ss.itemsForSale[i].itemSpriteObject);
                ss.itemsForSale[i].itemSpriteObject.GetComponent<SpriteRenderer>().sortingOrder = 1;
            }
        }

        if (ss.isAbandoned)
        {
            GenerateRequirementsForStation();
        }
    }

    /// <summary>
    /// After a departure, fills one random empty slot per sale with a new clone, then resets the
    /// count. Example: 2 sales leave slots 1 and 3 empty, and both are refilled. Abandoned stations
    /// never count sales, so they are not restocked.
    /// </summary>
    void ReplenishSold(SpaceStation ss)
    {
        if (ss.itemsSold < 0) return;
        for (int i = 0; i < ss.itemsSold; i++)
        {
            int r;
            do
            {
                r = Random.Range(0, 5);
            } while (ss.itemsForSale[r] != null);
            ss.itemsForSale[r] = GetNewItemForSale();
        }
        ss.itemsSold = 0;
    }

    /// <summary>
    /// Refreshes needs for every slot of currentStar, which must be a SpaceStation. At abandoned
    /// stations every non-null item gets empty needs.
    /// </summary>
    void GenerateRequirementsForStation()
    {
        SpaceStation ss = currentStar as SpaceStation;
        if (ss.isAbandoned)
        {
            foreach (Sellable s in ss.itemsForSale)
            {
                if (s != null) s.needs = new Sellable[0];
            }
            return;
        }
        foreach (Sellable s in ss.itemsForSale)
        {
            GenerateRequirements(s);
        }
    }

    /// <summary>
    /// Keeps the existing needs if the player still owns every one of them. Otherwise it draws 2
    /// distinct owned items (90%), or 1 or 3 (5% each). If the player owns fewer than the drawn
    /// count, the item gets no needs and cannot be bartered.
    /// </summary>
    void GenerateRequirements(Sellable item)
    {
        // Null slots are skipped, so callers can pass every slot.
        if (item == null) return;
        // needs hold the very objects in cargo and wardrobe, so RemoveItem can later find them by
        // reference; Contains here also compares references.
        List<Sellable> onBoard = GetListOfOwnedItems();
        //### check if needs are OK;
        if (item.needs != null && item.needs.Length > 0)
        {
            int okNeeds = 0;
            foreach (var need in item.needs)
            {
                if (need != null && onBoard.Contains(need))
                {
                    okNeeds++;
                }
            }
            if (okNeeds == item.needs.Length) return;
        }
        //### pick needs
        int howManyNeeds = Random.value > 0.1f ? (2) : (Random.value > 0.5f ? (1) : (3));
        // Example: the player owns one item and two are drawn, so needs becomes null and the item
        // shows "Cannot barter" until the inventory grows.
        if (onBoard.Count < howManyNeeds)
        {
            item.needs = null;
            return;
        }

        List<Sellable> newNeeds = new List<Sellable>();
        for (int i = 0; i < howManyNeeds; i++)
        {
            Sellable s;
            // Redraws until the pick is new. The count check above ensures there are enough owned
            // items, so the loop ends.
            do
            {
                s = onBoard[Random.Range(0, onBoard.Count)];
            } while (newNeeds.Contains(s));

            newNeeds.Add(s);
        }

        item.needs = newNeeds.ToArray();
    }
    /// <summary>
    /// World offset from the object's pivot to the centre of its sprite bounds. Subtracting it from
    /// a local position centres the sprite on its parent point when the parent is unscaled.
    /// </summary>
    Vector3 GetLocalCenter(GameObject spriteObj)
    {
        SpriteRenderer spriteRend = spriteObj.GetComponent<SpriteRenderer>();
        return spriteRend.bounds.center - spriteRend.transform.position;
    }
    /// <summary>
    /// Same idea for the bottom centre: bounds.min plus half the width, relative to the pivot.
    /// </summary>
    Vector3 GetLocalBottom(GameObject spriteObj)
    {
        SpriteRenderer spriteRend = spriteObj.GetComponent<SpriteRenderer>();
        return spriteRend.bounds.min + Vector3.right * spriteRend.bounds.extents.x - spriteRend.transform.position;
    }
    /// <summary>
    /// Removes the market sprites on departure. The items stay in itemsForSale and get new sprites
    /// on the next visit.
    /// </summary>
    void DestroyAllItemsInMarket()
    {
        if (!(currentStar is SpaceStation)) return;
        SpaceStation ss = currentStar as SpaceStation;
        foreach (Sellable s in ss.itemsForSale)
        {
            if (s != null && s.itemSpriteObject != null)
            {
                Destroy(s.itemSpriteObject);
            }
        }
    }

    void CreateSpriteForItem(Sellable item)
    {
        CreateSpriteForItem(item, false);
    }

    /// <summary>
    /// Destroys any old sprite, then instantiates the trinket prefab, or for clothing the trade or
    /// wardrobe prefab tinted with wardrobeColor. The new sprite is unparented, and callers place
    /// it.
    /// </summary>
    void CreateSpriteForItem(Sellable item, bool forTrade)
    {
        if (item.itemSpriteObject != null)
        {
            Destroy(item.itemSpriteObject);
        }
        if (item is Trinket)
        {
            Trinket t = item as Trinket;
            t.itemSpriteObject = Instantiate(t.prefab);
        }
        else if (item is Clothing)
        {
            Clothing c = item as Clothing;
            if (forTrade)
            {
                c.itemSpriteObject = Instantiate(tradingClothingPrefab);
            } else
            {
                c.itemSpriteObject = Instantiate(wardrobeClothingPrefab);
            }
            c.itemSpriteObject.GetComponent<SpriteRenderer>().color = c.wardrobeColor;
        }
    }
    /// <summary>
    /// Trinkets go to cargo and clothing to the wardrobe. ConvertAll builds a new list, so
    /// AddItemTo only reads it for free slots and capacity and writes to the real lists itself. A
    /// full container leaves the inventory unchanged.
    /// </summary>
    void AddItem(Sellable item)
    {
        if (item is Trinket)
        {
            List<Sellable> inventory = trinketsInCargo.ConvertAll(x => (Sellable)x);

            AddItemTo(item, inventory, cargoCapacity, cargoPivot, cargoSepPix);
            CheckRed();
        }
        if (item is Clothing)
        {
            CleanUpWardrobe();
            List<Sellable> wardrobe = clothingsInWardrobe.ConvertAll(x => (Sellable)x);
            AddItemTo(item, wardrobe, wardrobeCapacity, wardrobePivot, wardrobeClothesDistance);
        }
    }
    /// <summary>
    /// Counts non-null cargo slots and shows the red storage indicator at or above capacity.
    /// </summary>
    void CheckRed()
    {
        int amt = 0;
        foreach (var tr in trinketsInCargo)
        {
            if (tr != null) amt++;
        }
        if (amt >= cargoCapacity)
        {
            storageRedSprite.gameObject.SetActive(true);
        }
        else
            storageRedSprite.gameObject.SetActive(false);
    }
    /// <summary>
    /// Stores a clone of item in the first hole of container, or appends it when there is no hole
    /// and the container is under capacity. Example: cargo [A, null, C] puts the clone in slot 1 at
    /// x = 1 * 5 / 16 = 0.3125 units with the default cargoSepPix. Trinkets are centred on their
    /// slot point; clothing uses its own pivot.
    /// </summary>
    void AddItemTo(Sellable item, List<Sellable> container, int capacity, Transform containerPivot, float pixelDistance)
    {
        int space = -1;
        if (container.Count != 0)
        {
            for (int i = 0; i < container.Count; i++)
            {
                if (container[i] == null) { space = i; break; }
            }
        }
        if (space == -1 && container.Count >= capacity)
        {
            Debug.Log("Container is full");
            return;
        }
        int slot = space == -1 ? container.Count : space;

        Sellable newItem;
        if (item is Trinket)
        {
            newItem = new Trinket();
        }
        else
        {
            newItem = new Clothing();
        }

        item.CloneTo(newItem);
        CreateSpriteForItem(newItem);
        newItem.itemSpriteObject.transform.parent = containerPivot;
        Vector3 localOffset = item is Trinket ? (-GetLocalCenter(newItem.itemSpriteObject)) : Vector3.zero;

        newItem.itemSpriteObject.transform.localPosition = (Vector3.right * (pixelDistance / 16) * slot) + localOffset;
        if (item is Trinket)
        {
            if (space > -1)
            {
                trinketsInCargo[space] = newItem as Trinket;
            }
            else
            {
                trinketsInCargo.Add(newItem as Trinket);
            }
            Debug.Log("Added " + item.name);
        }
        else if (item is Clothing)
        {
            if (space > -1)
            {
                clothingsInWardrobe[space] = newItem as Clothing;
            }
            else
            {
                clothingsInWardrobe.Add(newItem as Clothing);
            }
        }
        // Runs for trinkets too; it only trims the wardrobe.
        CleanUpWardrobe();
    }
    /// <summary>
    /// item must be the stored object itself, because IndexOf compares references. Its slot becomes
    /// a hole so the others keep their places. The wardrobe is trimmed; cargo is not.
    /// </summary>
    void RemoveItem(Sellable item)
    {
        Destroy(item.itemSpriteObject);
        if (item is Trinket)
        {
            int t = trinketsInCargo.IndexOf(item as Trinket);
            trinketsInCargo[t] = null;
            CheckRed();
        }
        if (item is Clothing)
        {
            int t = clothingsInWardrobe.IndexOf(item as Clothing);
            clothingsInWardrobe[t] = null;
        }
        CleanUpWardrobe();
    }
    /// <summary>
    /// Called when the player stands at a market slot; returns false for an empty slot. It shows
    /// "Cannot barter" unless needs has entries, in which case a copy of each need's icon is lined
    /// up from textPivot. Empty needs also keep the default text, but the station text is switched
    /// off at abandoned stations.
    /// </summary>
    public bool DetectItemForSale(int itemNum)
    {
        SpaceStation ss = currentStar as SpaceStation;
        if (ss.itemsForSale[itemNum] == null) return false;

        Sellable s = ss.itemsForSale[itemNum];
        detectedItem = s;
        detectedItemNum = itemNum;

        stationText = SpaceStationEntity.e.text.GetComponent<Text>();
        stationText.DOKill();
        string message = "Cannot barter";

        foreach (GameObject go in displayItems)
        {
            Destroy(go);
        }
        displayItems.Clear();

        if (detectedItem.needs != null && detectedItem.needs.Length > 0)
        {
            message = "Trade:              ";
            foreach (Sellable x in detectedItem.needs)
            {
                if (x.itemSpriteObject)
                {
                    GameObject temp;
                    if (x is Clothing)
                    {
                        temp = Instantiate(tradingClothingPrefab);
                        Clothing c = x as Clothing;
                        temp.GetComponent<SpriteRenderer>().color = c.wardrobeColor;
                    }
                    else
                    {
                        // Copies the owned trinket's current sprite.
                        temp = Instantiate(x.itemSpriteObject);
                    }
                    temp.transform.parent = SpaceStationEntity.e.textPivot;
                    // Icons start 0.25 units right and step 0.4375 units (7 pixels); three needs
                    // sit at 0.25, 0.6875 and 1.125.
                    temp.transform.localPosition = Vector3.right * (0.25f + 0.4375f * displayItems.Count) - GetLocalCenter(temp);
                    displayItems.Add(temp);
                }
                else
                {
                    Debug.Log("Unable to show for " + x.name);
                }
            }
        }

        stationText.text = message;
        return true;
    }
    /// <summary>
    /// Clears the need icons and the station text. stationText must already be set by a detect or
    /// an arrival.
    /// </summary>
    public void DeDetect()
    {
        foreach (GameObject go in displayItems)
        {
            Destroy(go);
        }
        displayItems.Clear();
        stationText.DOKill();
        stationText.text = string.Empty;
    }
    /// <summary>
    /// Cargo first, then wardrobe, with holes left out. The worn outfit is not in either list.
    /// </summary>
    public List<Sellable> GetListOfOwnedItems()
    {
        List<Sellable> l = new List<Sellable>();
        foreach (Trinket tr in trinketsInCargo)
        {
            if (tr != null) l.Add(tr);
        }
        foreach (Clothing cl in clothingsInWardrobe)
        {
            if (cl != null) l.Add(cl);
        }
        return l;
    }

    /// <summary>
    /// Counts non-null slots only.
    /// </summary>
    public int CountClothingsInWardrobe()
    {
        if (clothingsInWardrobe.Count == 0) return 0;
        int num = 0;
        for (int i = 0; i < clothingsInWardrobe.Count; i++)
        {
            if (clothingsInWardrobe[i] != null) num++;
        }
        return num;
    }

    /// <summary>
    /// The room check adds one item of the bought category and subtracts the needs of that same
    /// category given up. Example: a trinket needing two trinkets with cargo at 5 of 5 checks 5 +
    /// (1 - 2) = 4 &lt;= 5 and passes. After that, the needs are removed, the item is cloned into
    /// the inventory and its slot is cleared. At trading stations the sale is counted and all needs
    /// are recomputed with the new item owned.
    /// </summary>
    public void AttemptToTrade()
    {
        if (detectedItem == null) return;
        if (detectedItem.needs == null)
        {
            Writer.e.Display("Cannot barter");
            Aud.Play2D(errorClip, errorVolume);
            return;
        }

        int capacityNeeded = 1;
        List<Trinket> needTrinkets = new List<Trinket>();
        List<Clothing> needClothings = new List<Clothing>();
        foreach (Sellable need in detectedItem.needs)
        {
            if (need is Trinket)
            {
                needTrinkets.Add(need as Trinket);
            }
            else
            {
                needClothings.Add(need as Clothing);
            }
        }
        if (detectedItem is Trinket)
        {
            capacityNeeded -= needTrinkets.Count;
            if (trinketsInCargo.FindAll(t => t != null).Count + capacityNeeded > cargoCapacity)
            {
                Writer.e.Warn("Not enough room in cargo");
                return;
            }
        }
        if (detectedItem is Clothing)
        {
            capacityNeeded -= needClothings.Count;
            if (CountClothingsInWardrobe() + capacityNeeded > wardrobeCapacity)
            {
                Writer.e.Warn("Not enough room in wardrobe");
                return;
            }
        }
        SpaceStation ss = currentStar as SpaceStation;
        if (detectedItem.needs.Length > 0)
        {

            for (int i = 0; i < detectedItem.needs.Length; i++)
            {
                RemoveItem(detectedItem.needs[i]);
            }
        }
        // Recomputed before buying so no other slot keeps a need that points at an item just given
        // away.
        if (!ss.isAbandoned)
        {
            foreach (Sellable s in ss.itemsForSale)
            {
                if (s != null)
                    GenerateRequirements(s);
            }
        }
        BuyItem();

        Destroy(ss.itemsForSale[detectedItemNum].itemSpriteObject);
        ss.itemsForSale[detectedItemNum] = null;
        if (!ss.isAbandoned)
        {
            ss.itemsSold++;
            foreach (Sellable s in ss.itemsForSale)
            {
                GenerateRequirements(s);
            }
        }
    }
    /// <summary>
    /// AddItem stores a clone, so detectedItem itself stays the market's object until its slot is
    /// cleared.
    /// </summary>
    public void BuyItem()
    {
        Aud.Play2D(coinClip, coinVolume);
        AddItem(detectedItem);
        DeDetect();
    }
    /// <summary>
    /// Works only in space and refuses to fly to the DeadSpace cell the ship is already in.
    /// </summary>
    public void FlyToDestination()
    {
        if (shipState != ShipState.InSpace) return;
        if (destinationStar == null)
        {
            Writer.e.Warn("Destination not set");
            return;
        }
        if (destinationStar == currentStar && currentStar is DeadSpace)
        {
            Writer.e.Warn("Destination not set");
            return;
        }
        Debug.Log("Flying to the surface of " + destinationStar.name);
        shipState = ShipState.Landing;
        StartCoroutine("FlyToSequence");
    }

    /// <summary>
    /// Works only from Landed. UseCockpit and AttemptToLeaveShip act on nothing while Ascending,
    /// until FlyAwaySequence ends in InSpace.
    /// </summary>
    public void FlyAway()
    {
        if (shipState != ShipState.Landed) return;
        Debug.Log("Flying from surface..");
        shipState = ShipState.Ascending;
        StartCoroutine(FlyAwaySequence());
    }

    /// <summary>
    /// Random point a planet shrinks to on take-off and grows from on arrival. The int overload
    /// excludes the max, so x is -7 to 6; y runs from 2 to 5.
    /// </summary>
    void RefreshOrbitPos()
    {
        orbitPos = new Vector3(Random.Range(-7, 7), Random.Range(2f, 5f));
    }
    /// <summary>
    /// Same for stations: x from -6 to 5, y from -1 to 3.
    /// </summary>
    void RefreshOrbitPosForStation()
    {
        orbitPos = new Vector3(Random.Range(-6, 6), Random.Range(-1f, 3f));
    }

    /// <summary>
    /// A flight back to the star just left skips hyperspace and starts from orbit scale. Otherwise
    /// the jump takes engineWarmupTime and then hyperspaceTime; with 3 s that is 0.5 + 2 + 0.5.
    /// Then per type: a planet grows from orbitPos to full size over 6 s with the shadow landing 4
    /// s in, a station approaches, swaps music and docks, and DeadSpace hands over to
    /// BlackHoleSequence. Planets and stations end with 3 s of landing and Landed.
    /// </summary>
    public IEnumerator FlyToSequence()
    {
        bool returning = currentStar == destinationStar;
        if (!returning)
        {
            Engines.e.Hyperspace();
            Aud.Play2D(HyperdriveClip, HyperdriveVolume);
            yield return new WaitForSeconds(transition.engineWarmupTime);
            // Once the horizon is crossed, the jump is abandoned with shipState still Landing
            // while BlackHoleSequence runs on to Restart.
            if (crossedEventHorizon) yield break;
            // Leaving a black hole cell starts the shrink and restores audio.
            if (currentStar is DeadSpace) StartCoroutine(StopBlackHole());
            if (curPlanetGO) Destroy(curPlanetGO);
            SpaceStationEntity.e.approaching.gameObject.SetActive(false);
            // Mutes the loops mixer group during the jump; it is faded back to 0 at the exit.
            loopsGroup.audioMixer.SetFloat("LoopsVolume", -60);
            shakeMultTarget = 0.7f;
            shakeMultSpeed = 0.1f;
            shakeScaleTarget = 30;
            shakeScaleSpeed = 0.1f;

            whiteSprite.DOFade(1, 0.2f).SetLoops(2, LoopType.Yoyo);
            hyperspaceSprite.transform.localScale = Vector3.one * 20;
            hyperspaceSprite.transform.DOScale(1, transition.hyperspaceTime);
            HyperspaceParticles();

            yield return new WaitForSeconds(0.5f);
            shakeMultTarget = 0f;
            shakeMultSpeed = 1;
            shakeScaleTarget = 0;
            shakeScaleSpeed = 1;

            yield return new WaitForSeconds(transition.hyperspaceTime - 1);
            shakeMultTarget = 1.5f;
            shakeMultSpeed = 0.5f;
            shakeScaleTarget = 5;
            shakeScaleSpeed = 0.5f;

            yield return new WaitForSeconds(0.5f);
            loopsGroup.audioMixer.DOSetFloat("LoopsVolume", 0, 0.1f);
            Engines.e.Meatspace();
            MeatspaceParticles();

            shakeMultTarget = 1;
            shakeMultSpeed = 1;
            shakeScaleTarget = 1;
            shakeScaleSpeed = 1;

            // A new orbit point for the arriving object. Return flights keep the point
            // FlyAwaySequence chose, so the planet comes back from where it left.
            RefreshOrbitPos();
        }

        // From here currentStar is the arrival; a return sets it to the same star again.
        currentStar = goingToStar;

        if (currentStar is Planet)
        {
            Planet p = currentStar as Planet;
            if (curPlanetGO) Destroy(curPlanetGO);
            curPlanetGO = Instantiate(planetPrefabs[p.planetPrefabNum]);

            Transform planetT = curPlanetGO.transform;
            planetT.DOKill();

            planetT.position = orbitPos;
            // 0.02 from hyperspace or 1 from orbit, both growing to transition.planetFinalScale.
            planetT.localScale = Vector3.one * (returning ? planetOrbitScale : planetHyperInScale);
            float inTime = 6f;
            planetT.DOMove(Vector3.zero, inTime).SetEase(returning? transition.returnMoveInCurve : transition.hyperMoveInCurve);
            planetT.DOScale(transition.planetFinalScale, inTime).SetEase(returning ? transition.returnScaleInCurve : transition.hyperScaleInCurve);
            // Waits 4 of the 6 seconds, so the surface detail and shadow arrive while the planet
            // is still growing.
            yield return new WaitForSeconds(inTime - 2);
            detailPlaneSprite.DOFade(1, transition.detailSpriteFadeTime);
            detailPlaneSprite.transform.position = Vector3.up * transition.planetShadowDistance;
            detailPlaneSprite.transform.DOMoveY(0, transition.planetShadowLandingDuration);
            shadowSprite.DOKill();
            shadowSprite.transform.localPosition = Vector3.up * transition.planetShadowDistance;
            shadowSprite.transform.DOLocalMoveY(0, transition.planetShadowLandingDuration);
            shadowSprite.DOFade(1, 1);
        }
        else if (currentStar is SpaceStation)
        {
            if (!returning)
            {
                RefreshOrbitPosForStation();
            }
            SpaceStation ss = currentStar as SpaceStation;
            if (ss.isAbandoned)
            {
                // ShopCutoff is 10000 at abandoned stations and 1000 at trading ones while the
                // player is in the ship. EnterStation and ExitStation move it between 1000 and
                // 10000.
                mixer.SetFloat("ShopCutoff", 10000);
                SpaceStationEntity.e.SwitchToAbandoned();
            } else
            {
                mixer.SetFloat("ShopCutoff", 1000);
                SpaceStationEntity.e.SwitchToTrade();
            }
            SpaceStationEntity.e.gameObject.SetActive(true);
            SpaceStationEntity.e.approaching.gameObject.SetActive(true);

            Transform ssApproach = SpaceStationEntity.e.approaching;
            Transform ssDock = SpaceStationEntity.e.transform;
            Transform ssDockV = SpaceStationEntity.e.verticalPivot;

            ssDock.DOKill();
            ssDockV.DOKill();

            // The dock starts stationDockingAwayDistance to the left and lowered by
            // stationDockingHeight, while the approach object travels in from orbitPos.
            ssDock.position = Vector3.left * transition.stationDockingAwayDistance;
            Vector3 dockDrop = -Vector3.up * transition.stationDockingHeight;
            ssDockV.localPosition = dockDrop;
            shadowSprite.transform.localPosition = dockDrop;

            ssApproach.DOKill();
            ssApproach.localScale = Vector3.one * (returning ? planetOrbitScale : planetHyperInScale);
            ssApproach.position = orbitPos;
            ssApproach.DOMove(Vector3.left * transition.stationApproachAwayDistance, transition.stationApproachTime).SetEase(Ease.InOutSine);
            ssApproach.DOScale(transition.stationFinalScale, transition.stationApproachTime).SetEase(Ease.InOutSine);
            yield return new WaitForSeconds(transition.stationApproachTime);
            stationText = SpaceStationEntity.e.text.GetComponent<Text>();
            if (!ss.isAbandoned)
            {
                stationText.gameObject.SetActive(true);
            }
            else
            {
                stationText.gameObject.SetActive(false);
            }
            stationText.text = string.Empty;
            if (ss.isAbandoned)
            {
                shopMusicSource.clip = abandonedMusic;
            } else
            {
                shopMusicSource.clip = shopMusic;
            }
            shopMusicSource.Play();
            shopMusicSource.DOKill();
            shopMusicSource.DOFade(startShopVolume, 10);
            musicSource.DOKill();
            musicSource.DOFade(0, 10);
            // Market sprites are built before the dock slides in, so they arrive with it.
            InstantiateItemsInMarket();
            ssDock.DOMove(Vector3.zero, transition.stationDockingTime).SetEase(Ease.OutCubic);
            // Two seconds before docking ends, the greeting and the 2-second vertical settle
            // start.
            yield return new WaitForSeconds(transition.stationDockingTime - 2);
            stationText.DOText("Welcome", 1);
            ssDockV.DOLocalMoveY(0, 2).SetEase(Ease.InOutCubic);
            shakeMultTarget = 0f;

            shadowFollowDeck = true;
            shadowSprite.transform.localPosition = Vector3.zero;
            shadowSprite.DOFade(1, 1);
        } else if (currentStar is DeadSpace)
        {
            // Started by name so that StopBlackHole can stop it with
            // StopCoroutine("BlackHoleSequence"). shipState returns to InSpace so a jump away can
            // still be launched.
            StartCoroutine("BlackHoleSequence");
            shipState = ShipState.InSpace;
            yield break;
        }

        Aud.Play2D(landingClip, landingVolume);
        shakeMultTarget = 0f;
        yield return new WaitForSeconds(3f);
        shadowFollowDeck = false;

        Engines.e.ShutDown();
        engineSource.DOKill();
        engineSource.DOFade(0, 4);
        engineSource.DOPitch(0.1f, 4);

        shipState = ShipState.Landed;
        Writer.e.Warn("Landed");
    }

    /// <summary>
    /// Grows the Twirl image effect and the black hole sprite over timeToSuck (8 s) and sets the
    /// horizon flag 0.5 s before the end. It then fades to black and lowers the global audio volume
    /// by 0.1 per second, 10 s from full, before Restart. An escape works only if the jump's
    /// warm-up ends before the flag is set.
    /// </summary>
    public IEnumerator BlackHoleSequence()
    {
        twirl = Camera.main.GetComponent<Twirl>();
        DOTween.Kill(twirlScale);
        DOTween.Kill(twirlHeight);
        DOTween.Kill("twirl");
        blackHole.DOKill();
        twirlScale = 0;
        twirlHeight = 0.7f;
        // Near-zero radius, so the first rendered frame shows no swirl before Update takes over.
        twirl.radius = Vector2.one * 0.0001f;
        twirl.center = new Vector2(0.5f, 0.71f);
        yield return null;
        updateTwirl = true;
        twirl.enabled = true;
        Aud.Play2D(HyperdriveClip, 1, 0.15f);
        // The "twirl" id lets StopBlackHole and a later run kill these tweens together.
        DOTween.To(() => twirlScale, x => twirlScale = x, 3f, timeToSuck).SetId("twirl");
        blackHole.transform.localScale = Vector3.one * 0.01f;
        blackHole.transform.DOScale(16f, timeToSuck).SetEase(Ease.InCubic);
        blackHole.gameObject.SetActive(true);
        shakeScaleTarget = 20f;
        yield return new WaitForSeconds(timeToSuck - 0.5f);
        DOTween.To(() => twirlHeight, x => twirlHeight = x, 0, timeToSuck).SetId("twirl");
        crossedEventHorizon = true;
        yield return new WaitForSeconds(0.5f);
        DOTween.To(() => twirlScale, x => twirlScale = x, 15f, timeToSuck).SetId("twirl");
        whiteSprite.gameObject.GetComponent<SpriteRenderer>().color = Color.black;
        whiteSprite.gameObject.SetActive(true);
        whiteSprite.DOKill();
        whiteSprite.DOFade(1, 0.5f);
        while (AudioListener.volume > 0)
        {
            AudioListener.volume -= Time.deltaTime * 0.1f;
            yield return null;
        }
        yield return new WaitForSeconds(2);
        Restart();
    }

    /// <summary>
    /// Stops the sequence, shrinks the swirl and the hole over 2.5 s, turns the effect off and
    /// raises the audio volume by 0.1 per second back to 1.
    /// </summary>
    public IEnumerator StopBlackHole()
    {
        StopCoroutine("BlackHoleSequence");
        float timeToUnSuck = 2.5f;
        updateTwirl = true;
        blackHole.DOKill();
        DOTween.Kill(twirlScale);
        DOTween.Kill(twirlHeight);
        DOTween.Kill("twirl");
        DOTween.To(() => twirlScale, x => twirlScale = x, 0f, timeToUnSuck).SetEase(Ease.InCubic);
        blackHole.transform.DOScale(0, timeToUnSuck).SetEase(Ease.InCubic);
        yield return new WaitForSeconds(timeToUnSuck);
        twirl.enabled = false;
        blackHole.gameObject.SetActive(false);
        updateTwirl = false;
        while (AudioListener.volume < 1)
        {
            AudioListener.volume += Time.deltaTime * 0.1f;
            yield return null;
        }

    }

    /// <summary>
    /// Engines spool up over 2 s. After 1 s a planet shrinks back to orbitPos over 6 s while the
    /// sequence waits planetScaleTime (7 s by default). A station instead undocks, swaps the music
    /// back, removes the market sprites, retreats to orbitPos and restocks its sold slots. The
    /// sequence ends in InSpace, re-checks triggers and starts the ending if the toaster goal was
    /// reached.
    /// </summary>
    public IEnumerator FlyAwaySequence()
    {
        if (currentStar is SpaceStation)
        {
            stationText.DOKill();
            stationText.text = string.Empty;
            stationText.DOText("Come again", 1);
        }

        // The orbit point is chosen first, so the planet leaves toward it and a return landing
        // comes back from it.
        RefreshOrbitPos();
        engineSource.DOKill();
        engineSource.DOFade(1, 2);
        engineSource.DOPitch(1f, 2);
        Engines.e.PowerUp();
        yield return new WaitForSeconds(1f);
        Aud.Play2D(takeOffClip, takeOffVolume);
        shakeMultTarget = 1f;
        shadowSprite.DOKill();
        if (currentStar is Planet)
        {
            detailPlaneSprite.DOKill();
            detailPlaneSprite.DOFade(0, 0.8f);
            detailPlaneSprite.transform.DOMoveY(transition.planetShadowDistance, transition.planetShadowDepartingDuration).SetEase(Ease.InCubic);
            shadowSprite.transform.DOLocalMoveY(transition.planetShadowDistance, transition.planetShadowDepartingDuration).SetEase(Ease.InCubic);
            shadowSprite.DOFade(0, 1);
            if (destroyedArmor)
            {
                destroyedArmor.GetComponent<SpriteRenderer>().DOKill();
                destroyedArmor.GetComponent<SpriteRenderer>().DOFade(0, transition.planetShadowDepartingDuration);
            }
            float transTime = 6;
            Transform pT = curPlanetGO.transform;
            pT.DOScale(planetOrbitScale, transTime).SetEase(transition.scaleOutCurve);
            pT.DOMove(orbitPos, transTime).SetEase(transition.moveOutCurve);

            yield return new WaitForSeconds(planetScaleTime);
        }
        else if (currentStar is SpaceStation)
        {
            RefreshOrbitPosForStation();
            shadowSprite.DOKill();
            shadowSprite.DOFade(0, 1.5f);
            Transform ssDock = SpaceStationEntity.e.transform;
            Transform ssApproach = SpaceStationEntity.e.approaching;
            Transform ssDockV = SpaceStationEntity.e.verticalPivot;
            shopMusicSource.DOKill();
            shopMusicSource.DOFade(0, 10);
            musicSource.DOKill();
            musicSource.DOFade(startMusicVolume, 10);

            ssDock.DOMove(Vector3.left * transition.stationDockingAwayDistance, transition.stationDockingTime).SetEase(Ease.InCubic);
            ssDockV.DOLocalMoveY(-transition.stationDockingHeight, 2).SetEase(Ease.InOutSine);
            shadowFollowDeck = true;
            yield return new WaitForSeconds(transition.stationDockingTime);
            shadowFollowDeck = false;
            DestroyAllItemsInMarket();
            ssDock.gameObject.SetActive(false);
            ssApproach.position = Vector3.left * transition.stationApproachAwayDistance;
            ssApproach.DOMove(orbitPos, transition.stationApproachTime).SetEase(Ease.InOutSine);
            ssApproach.DOScale(transition.stationStartScale, planetMoveTime).SetEase(Ease.InOutSine);
            yield return new WaitForSeconds(transition.stationApproachTime);
            // Restocking happens only here, so sold slots stay empty for the rest of the visit.
            ReplenishSold(currentStar as SpaceStation);
        }

        shipState = ShipState.InSpace;
        
        Movement.e.CheckTriggers();

        if (endGame) EndGame();

    }

    /// <summary>
    /// The door works only once Landed. GetPermit is checked again because a failed ritual or a
    /// sale after landing changes the answer.
    /// </summary>
    public void AttemptToLeaveShip()
    {
        if (shipState == ShipState.InSpace || shipState == ShipState.Ascending)
        {
            Writer.e.Warn("You are in outer space");
            Aud.Play2D(errorClip, errorVolume);
            return;
        } else if (shipState == ShipState.Landing)
        {
            Writer.e.Warn("Landing in progress");
            Aud.Play2D(errorClip, errorVolume);
            return;
        } else
        {
            if (!string.IsNullOrEmpty(GetPermit(currentStar)))
            {
                Writer.e.Warn(GetPermit(currentStar));
                Aud.Play2D(errorClip, errorVolume);
                return;
            }
            StartCoroutine(ExitShip());
        }
    }

    /// <summary>
    /// Turns input off, plays the door and after 1 s puts the player behind the ship sprite
    /// (sorting order -1), then branches on the star type.
    /// </summary>
    IEnumerator ExitShip()
    {
        if (guyState != GuyState.InShip) yield break;
        Movement.e.input = false;
        Movement.e.interaction = Movement.Interaction.None;

        Aud.Play2D(doorClip, doorVolume);
        yield return new WaitForSeconds(1);
        Movement.e.animator.GetComponent<SpriteRenderer>().sortingOrder = -1;
        if (currentStar is Planet)
        {
            StartCoroutine(GetOutToFaceoff());
        } else if (currentStar is SpaceStation)
        {
            StartCoroutine(EnterStation());
        }
    }

    /// <summary>
    /// Spawns the leader of the planet's species and walks the player out over 3 s while the camera
    /// follows for 2 s. The clothing checks come before the ritual: naked means Murder at once, and
    /// a required outfit that isn't worn means Fail. Outfits are compared by name because worn
    /// items are clones. Otherwise the trinket list is rebuilt, the hand starts empty and the state
    /// becomes PerformingRitual.
    /// </summary>
    IEnumerator GetOutToFaceoff()
    {
        //### Walk out with cam
        encounters++;
        Debug.Log("encounters: " + encounters);
        Planet planet = currentStar as Planet;
        // The first face-off of a run always carries an offer, replacing whatever was rolled at
        // generation.
        if (encounters == 1) planet.offerItem = GetRandomItem();
        guyState = GuyState.GoingToFaceoff;
        wrongClothes = false;
        currentTrinket = null;
        currentTrinketNum = -1;
        CreateUsableTrinketList();
        if (alienLeaderGO != null) Destroy(alienLeaderGO);
        alienLeaderGO = Instantiate(species[planet.speciesNum].leaderPrefab);
        alienLeaderGO.transform.position = alienLeaderPivot.position;
        alienMinions.color = species[planet.speciesNum].skinColor;
        // Armour has its own walking sound, matched by sheet name.
        if (wearing.sheetName != "armor")
        {
            Aud.Play2D(walkingClip, walkingVolume);
        } else
        {
            Aud.Play2D(walkingArmorClip, walkingArmorVolume);
        }

        Animator ani = Movement.e.animator;
        Transform guyT = ani.transform;
        float strideTime = 3f;
        float cameraTime = 2f;
        guyT.position = behindTheShipPivot.position;
        guyT.DOMove(faceOffWalkTarget.position, strideTime).SetEase(Ease.InOutSine);
        ani.SetBool("outside", true);
        yield return null;
        ani.SetInteger("stride", 1);
        Camera.main.transform.DOMoveY(faceOffCamTarget.position.y, cameraTime);
        yield return new WaitForSeconds(strideTime);
        ani.SetInteger("stride", 0);
        yield return new WaitForSeconds(0.5f);
        ani.SetBool("handSequence", true);

        // Naked skips the spare rules in Fail and goes straight to Murder.
        if (wearing == naked)
        {
            StartCoroutine(Murder());
            Debug.Log("You are naked, killing immediatelly");
            yield break;
        }
        if (planet.requiredClothing != null && planet.requiredClothing.name != wearing.name)
        {
            wrongClothes = true;
            Fail();
            Debug.Log("Wrong clothes");
            yield break;

        }
        Writer.e.Display("_MOVE_ - wave\nhold _CONFIRM_ - dance\nTap _CONFIRM_ - switch trinket");

        // currentTrinketNum is -1 here, so this switch lands on 0, an empty hand.
        SwitchTrinket();
        guyState = GuyState.PerformingRitual;
    }

    /// <summary>
    /// Refreshes needs for the current inventory, hides the player for 1 s, then shows them at the
    /// station door with sorting order 2.
    /// </summary>
    IEnumerator EnterStation()
    {
        GenerateRequirementsForStation();
        Transform guyT = Movement.e.transform;
        guyT.gameObject.SetActive(false);
        guyT.position = SpaceStationEntity.e.doorPos.position;
        yield return new WaitForSeconds(1);
        if (!SpaceStationEntity.e.isAbandoned)
        {
            mixer.DOSetFloat("ShopCutoff", 10000, 1);
        }
        guyT.gameObject.SetActive(true);
        Movement.e.input = true;
        Movement.e.animator.GetComponent<SpriteRenderer>().sortingOrder = 2;
        guyState = GuyState.InSpaceStation;
    }

    public void AttemptToLeaveStation()
    {
        StartCoroutine(ExitStation());
    }

    /// <summary>
    /// Does anything only while guyState is InSpaceStation. It lowers ShopCutoff back to 1000 at
    /// trading stations and, after the door, hands over to EnterShip.
    /// </summary>
    IEnumerator ExitStation()
    {
        if (guyState != GuyState.InSpaceStation) yield break;
        Movement.e.input = false;
        Movement.e.interaction = Movement.Interaction.None;
        Movement.e.input = false;

        Aud.Play2D(doorClip, doorVolume);
        if (!SpaceStationEntity.e.isAbandoned)
        {
            mixer.DOSetFloat("ShopCutoff", 1000, 1);
        }
        yield return new WaitForSeconds(1);
        Movement.e.animator.GetComponent<SpriteRenderer>().sortingOrder = -1;
        StartCoroutine(EnterShip());
    }

    /// <summary>
    /// After a death survived in armour, the camera first rises back and "die" clears; then the
    /// player walks 3 s back behind the ship. Afterwards a hazard may be added and every planet's
    /// heat drops by one. Example: a failed planet heated to 5 is at 4 after this walk, and a
    /// neighbour at 1 drops to 0 and turns white at once.
    /// </summary>
    IEnumerator ReturnToShip()
    {
        float strideTime = 3f;
        float cameraTime = 2f;
        if (returningFromDead)
        {
            Camera.main.transform.DOMoveY(0, cameraTime);

            yield return new WaitForSeconds(cameraTime);
            Movement.e.animator.SetBool("die", false);
        }


        guyState = GuyState.ReturningToShip;
        Movement.e.input = false;
        Animator ani = Movement.e.animator;
        ani.SetInteger("handHorizontal", 0);
        ani.SetInteger("handVertical", 0);
        yield return null;
        ani.SetBool("handSequence", false);
        ani.GetComponent<SpriteRenderer>().sortingOrder = -1;
        ani.transform.DOMove(behindTheShipPivot.position, strideTime).SetEase(Ease.InOutSine);
        ani.SetBool("outside", true);
        yield return null;
        ani.SetInteger("stride", -1);
        if (returningFromDead)
        {
            // The armour that saved the player is lost: the player switches to naked, and the
            // destroyed outfit was never in the wardrobe.
            Wear(naked);
        }
        if (wearing.sheetName != "armor")
        {
            Aud.Play2D(walkingClip, walkingVolume);
        }
        else
        {
            Aud.Play2D(walkingArmorClip, walkingArmorVolume);
        }
        if (!returningFromDead)
        Camera.main.transform.DOMoveY(0, cameraTime);
        yield return new WaitForSeconds(strideTime);
        ani.SetInteger("stride", 0);
        yield return new WaitForSeconds(0.5f);
        ani.SetBool("outside", false);
        yield return null;
        ani.transform.localPosition = Vector3.zero;
        Destroy(alienLeaderGO);
        returningFromDead = false;
        CheckForDangerousStar();
        // foreach visits every cell of the 2D array; nulls and non-planets become null after the
        // cast and ReduceHeat ignores them.
        foreach (var star in stars)
        {
            ReduceHeat(star as Planet);
        }
        StartCoroutine(EnterShip());

    }

    /// <summary>
    /// From the second face-off on, each return has a 50% chance to add a hazard.
    /// </summary>
    void CheckForDangerousStar()
    {
        if (encounters > 1 && Random.value > 0.5f)
        {
            AddNewDeadSpace();
        }
    }

    /// <summary>
    /// Puts an abandoned station or a black hole, 50/50, into a random empty cell, or nothing when
    /// no cell is found. Both are drawn clear on the map.
    /// </summary>
    void AddNewDeadSpace()
    {
        if (!GetNewRandEmpty()) return;
        if (Random.value < 0.5f)
        {
            CreateStar(randX, randY, StarType.AbandonedStation, 0);
        } else
        {
            CreateStar(randX, randY, StarType.BlackHole, 0);
        }
    }

    /// <summary>
    /// Waits one frame, then places the player at the door inside, sets InShip, re-checks triggers
    /// and turns input on.
    /// </summary>
    IEnumerator EnterShip()
    {
        yield return null;
        Movement.e.transform.position = doorEnterPivot.position;
        Movement.e.animator.GetComponent<SpriteRenderer>().sortingOrder = 2;
        Destroy(alienLeaderGO);
        Aud.Play2D(doorClip, doorVolume);
        guyState = GuyState.InShip;
        Movement.e.CheckTriggers();
        Movement.e.input = true;
    }

    /// <summary>
    /// Tweens hyperStretch to 1, and Update applies it each frame while updateParticles is set.
    /// Completion only stops the updates.
    /// </summary>
    void HyperspaceParticles()
    {
        updateParticles = true;
        DOTween.To(() => hyperStretch, x => hyperStretch = x, 1f, transition.starsStretchInTime).OnComplete(() => StopUpdatingParticles(true));
    }

    /// <summary>
    /// Tweens hyperStretch back to 0. On completion it is set to exactly 0 and applied once more.
    /// </summary>
    void MeatspaceParticles()
    {
        updateParticles = true;
        DOTween.To(() => hyperStretch, x => hyperStretch = x, 0, transition.starsStretchOutTIme).OnComplete(() => StopUpdatingParticles(false));
    }

    void StopUpdatingParticles(bool start)
    {
        updateParticles = false;
        if (!start)
        {
            hyperStretch = 0;
            SetStarsParticles();
        }
    }

    /// <summary>
    /// Maps hyperStretch to particle settings. Example with the defaults and hyperStretch 0.5:
    /// length scale 10, emission 1000 per second, shape radius 5 and start speed 110. At 0,
    /// emission stops and the radius is 10; hyperspaceSprite reaches alpha 0.3 at full stretch.
    /// </summary>
    void SetStarsParticles()
    {
        if (pr == null) pr = starsParticles.GetComponent<ParticleSystemRenderer>();
        if (hyperStretch > 0.0001f)
        {
            pr.renderMode = ParticleSystemRenderMode.Stretch;
        }
        pr.lengthScale = hyperStretch * starsParticleSettings.maxLengthScale;
        float emissionRate = hyperStretch * starsParticleSettings.emissionRate;
        var emission = starsParticles.emission;
        ParticleSystem.MinMaxCurve rate = new ParticleSystem.MinMaxCurve(emissionRate);
        emission.rate = rate;

        var shape = starsParticles.shape;
        shape.radius = 10 - hyperStretch * 10;
        starsParticles.startSpeed = 10 + hyperStretch * starsParticleSettings.speed;

        
        if (hyperspaceSprite) hyperspaceSprite.color = new Color(1, 1, 1, hyperStretch * 0.3f);
    }

    /// <summary>
    /// One entry per trinket name in cargo, in slot order, so two copies of a trinket give one
    /// choice.
    /// </summary>
    void CreateUsableTrinketList()
    {
        usableTrinkets.Clear();
        List<string> names = new List<string>();
        for (int i = 0; i < trinketsInCargo.Count; i++)
        {
            if (trinketsInCargo[i] != null && !names.Contains(trinketsInCargo[i].name))
            {
                names.Add(trinketsInCargo[i].name);
                usableTrinkets.Add(trinketsInCargo[i]);
            }
        }
        Debug.Log("Trinkets detected: " + usableTrinkets.Count);
        names.Clear();
    }

    /// <summary>
    /// Cycles 0 to Count, where 0 is an empty hand and n is usableTrinkets[n - 1]. Example with two
    /// trinkets: 0, 1, 2, then back to 0. The copy in the hand is instantiated from the cargo
    /// item's sprite.
    /// </summary>
    void SwitchTrinket()
    {
        Transform parent = Movement.e.handPivot;
        currentTrinketNum++;
        if (currentTrinketNum > usableTrinkets.Count) currentTrinketNum = 0;

        Destroy(curTgo);

        if (currentTrinketNum == 0)
        {
            currentTrinket = null;
            Debug.Log("No trinket in hand");
            return;
        }
        currentTrinket = usableTrinkets[currentTrinketNum - 1];

        curTgo = Instantiate(currentTrinket.itemSpriteObject);
        curTgo.transform.parent = parent;
        curTgo.transform.localPosition = Vector3.zero;
        curTgo.GetComponent<SpriteRenderer>().sortingOrder = -2;

        Debug.Log("Trinket " + currentTrinket.name + " in hand");
    }

    /// <summary>
    /// The dance state is the animator bool "dance"; AlienOutcome also clears it.
    /// </summary>
    void StartDance()
    {
        Aud.Play2D(stepClip, stepVolume);
        Movement.e.animator.SetBool("dance", true);
    }
    void EndDance()
    {
        Aud.Play2D(stepClip, stepVolume);
        Movement.e.animator.SetBool("dance", false);
    }

    /// <summary>
    /// Freezes game time with timeScale 0 and disables Movement, remembering whether it was enabled
    /// so HidePrompt doesn't enable it if it was off.
    /// </summary>
    void PausePrompt()
    {
        Debug.Log("Prompt is on");
        movementWasOn = Movement.e.enabled;
        Movement.e.enabled = false;
        prompt = true;
        Time.timeScale = 0f;
        Writer.e.ShowPausePrompt();
    }
    void HidePrompt()
    {
        prompt = false;
        Time.timeScale = 1f;
        Writer.e.HidePausePrompt();
        if (movementWasOn)
            Movement.e.enabled = true;
        Debug.Log("Prompt is off");
    }

    /// <summary>
    /// While the prompt is shown, and also before Movement.firstAct, only the menu keys run (close,
    /// restart, quit) and the rest is skipped. Otherwise it updates particles, the swirl, the
    /// pinned description, the deck shadow and the shake easing. During a ritual it reads Confirm
    /// timing and move input, and on the map it reads cursor steps and the destination confirm.
    /// </summary>
    void Update()
    {
        if (!prompt && Movement.firstAct)
        {
            if (Input.GetKeyDown(KeyCode.Escape)) PausePrompt();
            if (Input.GetKeyDown(KeyCode.JoystickButton7)) PausePrompt();
        } else
        {
            if (Input.GetKeyDown(KeyCode.Escape)) HidePrompt();
            if (Input.GetKeyDown(KeyCode.R)) Restart();
            if (Input.GetKeyDown(KeyCode.Return)) Application.Quit();
            if (Input.GetKeyDown(KeyCode.JoystickButton1) || Input.GetKeyDown(KeyCode.JoystickButton7)) HidePrompt();
            if (Input.GetKeyDown(KeyCode.JoystickButton0)) Restart();
            if (Input.GetKeyDown(KeyCode.JoystickButton2)) Application.Quit();

            return;
        }

        if (updateParticles)
        {
            SetStarsParticles();
        }

        if (updateTwirl)
        {
            twirl.center = new Vector2(twirl.center.x, twirlHeight);
            // The swirl radius grows with twirlScale: 0.1 per unit on x and 0.1 times the aspect
            // ratio on y.
            twirl.radius = (new Vector2(1, Camera.main.aspect) * 0.1f) * twirlScale;
        }
        if (active)
        {
            Utils.UIFollow(descriptionText.rectTransform, desciptionLockPosition);
        }
        if (shadowFollowDeck)
        {
            shadowSprite.transform.position = new Vector3(0, SpaceStationEntity.e.shadowPos.position.y, 0);
        }
        shakeMult = Mathf.SmoothDamp(shakeMult, shakeMultTarget, ref shakeMultVelo, shakeMultSpeed);
        shakeScale = Mathf.SmoothDamp(shakeScale, shakeScaleTarget, ref shakeScaleVelo, shakeScaleSpeed);
        // Both shakes always get the same values.
        shipShake.masterMult = starShake.masterMult = shakeMult;
        shipShake.masterScale = starShake.masterScale = shakeScale;
        if (guyState == GuyState.PerformingRitual)
        {
            if (!dancing)
            {
                if (Input.GetButton("Confirm"))
                {
                    confirmTimer += Time.deltaTime;
                }

                // Holding Confirm past pressTime starts a dance; releasing it earlier switches the
                // trinket. The timer grows only while not dancing.
                if (confirmTimer > pressTime)
                {
                    confirmTimer = 0;
                    dancing = true;
                    Debug.Log("Started dancing");
                    StartDance();
                }
                else if (Input.GetButtonUp("Confirm"))
                {
                    SwitchTrinket();
                }
            }
            // Any release ends a dance and resets the timer.
            if (Input.GetButtonUp("Confirm"))
            {
                confirmTimer = 0;
                if (dancing)
                {
                    EndDance();
                }
                dancing = false;
            }
        } else
        {
            dancing = false;
        }
        Vector2 stickCoord = new Vector2(Input.GetAxis("Horizontal"), Input.GetAxis("Vertical"));

        if (guyState == GuyState.PerformingRitual)
        {
            Animator ani = Movement.e.animator;
            int dir = 0;
            bool axisDown = false;
            // Each axis press maps to a direction index. Horizontal checks come later, so they win
            // when both axes fire in one frame.
            if (NInput.GetAxisDown(true, "Vertical"))
            {
                dir = 0;
                axisDown = true;
            }
            if (NInput.GetAxisDown(false, "Vertical"))
            {
                dir = 1;
                axisDown = true;
            }
            if (NInput.GetAxisDown(true, "Horizontal"))
            {
                dir = 3;
                axisDown = true;
            }
            if (NInput.GetAxisDown(false, "Horizontal"))
            {
                dir = 2;
                axisDown = true;
            }
            if (axisDown)
            {
                bool gestureWithHands = false;
                if (gestureWithHands)
                {
                    DoGesture(dir);
                }
                else
                {
                    DoMove(dir, dancing, currentTrinket);
                }
                axisDown = false;
            }
            // Stick position also holds the hand pose between presses, with a 0.1 dead zone.
            if (stickCoord.y > 0.1f)
            {
                ani.SetInteger("handVertical", 1);
            } else if (stickCoord.y < -0.1f)
            {
                ani.SetInteger("handVertical", -1);
            } else ani.SetInteger("handVertical", 0);

            if (stickCoord.x > 0.1f)
            {
                ani.SetInteger("handHorizontal", 1);
            }
            else if (stickCoord.x < -0.1f)
            {
                ani.SetInteger("handHorizontal", -1);
            }
            else ani.SetInteger("handHorizontal", 0);
        }

        // Each map step goes to the next non-empty cell in that direction, and Confirm sets it as
        // the destination.
        if (navigationInput) //StarMap Navigation
        {
            if (NInput.GetAxisDown(true, "Vertical"))
            {
                SelectStar(0, 1);
            }
            if (NInput.GetAxisDown(false, "Vertical"))
            {
                SelectStar(0, -1);
            }
            if (NInput.GetAxisDown(true, "Horizontal"))
            {
                SelectStar(1, 0);
            }
            if (NInput.GetAxisDown(false, "Horizontal"))
            {
                SelectStar(-1, 0);
            }
            if (Input.GetButtonDown("Confirm"))
            {
                SetDestination();
            }
        }
    }

    /// <summary>
    /// Turns an input into a Move with the held trinket and the dance flag, poses the animator and
    /// sings at pitch 1 - dir * 0.1 (0.7 for dir 3). It then compares with the expected move. A
    /// wrong move does not stop the sequence; the result is judged after the last move.
    /// </summary>
    void DoMove(int dir, bool dance, Trinket trinket)
    {
        Move move = new Move();
        move.direction = dir;
        move.trinket = trinket;
        move.type = dance ? Move.Type.Dance : Move.Type.HandGesture;

        Animator ani = Movement.e.animator;
        switch (dir)
        {
            case 0:
                {
                    //down
                    ani.SetInteger("handVertical", -1);
                }
                break;
            case 1:
                {
                    //up
                    ani.SetInteger("handVertical", 1);
                }
                break;
            case 2:
                {
                    //left
                    ani.SetInteger("handHorizontal", -1);
                }
                break;
            case 3:
                {
                    //right
                    ani.SetInteger("handHorizontal", 1);
                }
                break;
            default:
                break;
        }
        Aud.Play2D(singClip, singVolume, 1f - dir*0.1f);
        Planet p = currentStar as Planet;
        if (!p.moves[atGesture].Is(move))
        {
            allFine = false;
        }
        Debug.Log("Moves are " + (p.moves[atGesture].Is(move) ? "CORRECT! " : "wrong ") + p.moves[atGesture].ToString() + " you did: " + move.ToString() + " next is: " + ((atGesture + 1) < p.moves.Count ? p.moves[atGesture + 1].ToString() : "/"));
        atGesture++;
        if (atGesture >= p.moves.Count)
        {
            AlienOutcome();
        }
    }
    /// <summary>
    /// Same flow as DoMove, but checks against the first ritual's gesture sequence instead of the
    /// planet's moves.
    /// </summary>
    void DoGesture(int gesture)
    {
        Animator ani = Movement.e.animator;
        Aud.Play2D(singClip, singVolume, 1f - gesture * 0.1f);
        Planet p = currentStar as Planet;
        if (p.rituals[0].sequence[atGesture] != gesture)
        {
            allFine = false;
        }
        Debug.Log("HandGestureSequence > Correct is: " + p.rituals[0].sequence[atGesture] + ", you did: " + gesture);

        atGesture++;
        if (atGesture >= p.rituals[0].sequence.Count)
        {
            AlienOutcome();
        }
    }

    /// <summary>
    /// Leaves ritual state first so Update stops reading moves, then judges the sequence and resets
    /// the counters for the next face-off.
    /// </summary>
    void AlienOutcome()
    {
        Movement.e.animator.SetBool("dance", false);
        guyState = GuyState.ReturningToShip;
        if (!allFine)
        {
            Fail();
        }
        else
        {
            StartCoroutine(MissionSuccess());
        }
        allFine = true;
        atGesture = 0;
    }

    /// <summary>
    /// The leader frowns. The failure is spared when the planet allows it or when it is the run's
    /// first, and a spare uses up firstLife.
    /// </summary>
    void Fail()
    {
        Planet p = currentStar as Planet;
        alienLeaderGO.GetComponent<Animator>().SetInteger("happiness", -1);
        if (p.spareLife || firstLife)
        {
            StartCoroutine(SpareLife());
            firstLife = false;
        } else
        {
            StartCoroutine(Murder());
        }
    }

    /// <summary>
    /// Each of the four grid neighbours gets heat with a 90% chance; cells that aren't planets are
    /// skipped.
    /// </summary>
    void WarnNeighbours()
    {
        int x = currentStar.coordX;
        int y = currentStar.coordY;
        float probToDisrespect = 0.9f;
        if (Random.value < probToDisrespect && IsWithinGrid(x - 1, y))
        {
            Disrespectify(stars[x - 1, y] as Planet);
        }
        if (Random.value < probToDisrespect && IsWithinGrid(x + 1, y))
        {
            Disrespectify(stars[x + 1, y] as Planet);
        }
        if (Random.value < probToDisrespect && IsWithinGrid(x, y - 1))
        {
            Disrespectify(stars[x, y - 1] as Planet);
        }
        if (Random.value < probToDisrespect && IsWithinGrid(x, y + 1))
        {
            Disrespectify(stars[x, y + 1] as Planet);
        }
    }

    bool IsWithinGrid(int x, int y)
    {
        return x >= 0 && x < gridWidth && y >= 0 && y < gridHeight;
    }

    void Disrespectify(Planet p)
    {
        Disrespectify(p, 1, 3);
    }
    /// <summary>
    /// Heat is drawn from minHeat to maxHeat inclusive, since the +1 offsets the exclusive int
    /// bound, and the map sprite turns red. Planets already sold to are left alone.
    /// </summary>
    void Disrespectify(Planet p, int minHeat, int maxHeat)
    {
        if (p == null) return;
        if (p.beenThere) return;
        p.heat = Random.Range(minHeat, maxHeat + 1);
        p.starMapSprite.GetComponent<SpriteRenderer>().color = Color.red;
    }

    /// <summary>
    /// One step per return to the ship. At 0 the sprite turns white again.
    /// </summary>
    void ReduceHeat(Planet p)
    {
        if (p == null) return;
        if (p.heat > 0)
        {
            p.heat--;
            if (p.heat == 0)
            {
                p.starMapSprite.GetComponent<SpriteRenderer>().color = Color.white;
            }
        }
    }

    /// <summary>
    /// Shows the message, gives the planet heat 4 to 6, warns the neighbours and after 2 s walks
    /// the player back.
    /// </summary>
    IEnumerator SpareLife()
    {
        yield return new WaitForSeconds(1);
        if (!wrongClothes)
        {
            Writer.e.Warn("Your lack of respect is outrageous!\nOur neighbours will hear about this.");
        }
        else
        {
            Writer.e.Warn("How dare you come here wearing that!\nOur neighbours will hear about this.");
        }
        Disrespectify(currentStar as Planet, 4, 6);
        WarnNeighbours();
        yield return new WaitForSeconds(2);
        if (curTgo)
        {
            Destroy(curTgo);
        }
        StartCoroutine(ReturnToShip());
    }

    /// <summary>
    /// Laser flash, then the death animation. With bulletproof clothing the planet heats up, the
    /// armour wreck stays where the player stood and the player walks back stripped. Otherwise
    /// movement stops and the scene restarts after 5 s.
    /// </summary>
    IEnumerator Murder()
    {
        alienLeaderGO.GetComponent<Animator>().SetInteger("happiness", -1);
        yield return new WaitForSeconds(1);
        Aud.Play2D(laserClip, laserVolume);
        laserShot.flipX = Random.value < 0.5f;
        laserShot.DOColor(Color.white, 0.1f).SetLoops(2, LoopType.Yoyo);
        yield return new WaitForSeconds(0.2f);

        if (curTgo)
        {
            Destroy(curTgo);
        }
        Aud.Play2D(dieClip, dieVolume);
        if (!wrongClothes) {
            Writer.e.Warn("Such disrespect to our culture! Kill him!");
            Writer.e.Hide();
        }
        else
        {
            Writer.e.Warn("How dare you come here wearing that! Kill him!");
            Writer.e.Hide();
        }
        Movement.e.animator.SetBool("die", true);
        if (wearing.bulletproof)
        {
            Disrespectify(currentStar as Planet, 4, 6);
            yield return new WaitForSeconds(2);
            if (destroyedArmor)
            {
                destroyedArmor.SetActive(true);
                destroyedArmor.transform.position = Movement.e.animator.transform.position;
            }
            returningFromDead = true;
            StartCoroutine(ReturnToShip());
            yield break;
        }
        else
        {
            Movement.e.enabled = false;
        }
        yield return new WaitForSeconds(5);
        Restart();
    }

    /// <summary>
    /// Clears every face-off pose parameter on the player's animator.
    /// </summary>
    void AnimatorSetToIdleFaceoff()
    {
        Animator ani = Movement.e.animator;
        ani.SetInteger("handHorizontal", 0);
        ani.SetInteger("handVertical", 0);
        ani.SetInteger("stride", 0);
        ani.SetBool("dance", false);
        ani.SetBool("handSequence", false);
    }

    /// <summary>
    /// Marks the planet sold: green, and beenThere, so GetPermit refuses it from now on. It adds
    /// the population to the counter and waits for Confirm. An offered item is shown in the
    /// leader's hand and added as a clone after a second Confirm. Each wait of 1 s means a Confirm
    /// counts only if it comes at least a second after its message.
    /// </summary>
    IEnumerator MissionSuccess()
    {
        alienLeaderGO.GetComponent<Animator>().SetInteger("happiness", 1);
        Planet p = currentStar as Planet;

        yield return new WaitForSeconds(1);

        Writer.e.Display("The leader is happy! " + string.Format("{0:n0}", p.population) + " toasters sold" +
                        "\n_CONFIRM_ - continue");
        AnimatorSetToIdleFaceoff();

        currentStar.starMapSprite.GetComponent<SpriteRenderer>().color = Color.green;
        currentStar.beenThere = true;
        SellToasters(p.population);
        if (curTgo)
        {
            Destroy(curTgo);
        }
        yield return new WaitForSeconds(1);
        while (!Input.GetButtonDown("Confirm"))
        {
            yield return null;
        }
        if (p.offerItem != null)
        {
            CreateSpriteForItem(p.offerItem, true);
            GameObject tempT = p.offerItem.itemSpriteObject;
            tempT.transform.parent = alienTrinketPivot;
            tempT.transform.localPosition = -GetLocalCenter(tempT);
            tempT.GetComponent<SpriteRenderer>().sortingOrder = 5;
            Writer.e.ForceStopWarn();
            Writer.e.Display("As a sign of gratitude, we give you this " + p.offerItem.name + ". Farewell!" +
                            "\n_CONFIRM_ - accept");
            yield return new WaitForSeconds(1);
            while (!Input.GetButtonDown("Confirm"))
            {
                yield return null;
            }
            Writer.e.Hide();
            Aud.Play2D(coinClip, coinVolume);
            AddItem(p.offerItem);
            Destroy(tempT);
        }

        guyState = GuyState.PerformingRitual;
        StartCoroutine(ReturnToShip());
    }

    /// <summary>
    /// The goal is more than 10^12 in total. With populations from 51 to about 109.5 billion, that
    /// takes 10 to 20 successful planets.
    /// </summary>
    void SellToasters(long by)
    {
        toastersSold += by;
        toasterCounter.text = "Toasters sold:\n";
        toasterCounter.text += string.Format("{0:n0}", toastersSold);
        Aud.Play2D(cashClip, cashVolume);
        if (toastersSold > 1000000000000)
            endGame = true;
    }

    /// <summary>
    /// Rings the phone and sets the story call to the ending; FlyAwaySequence calls it once back in
    /// space.
    /// </summary>
    void EndGame()
    {
        Phone.e.StartRinging();
        Story.e.call = Story.Call.End;
    }

    /// <summary>
    /// timeScale is global and survives a scene load, so it is reset here in case the pause prompt
    /// froze it.
    /// </summary>
    public void Restart()
    {
        Time.timeScale = 1f;
        SceneManager.LoadScene(0);
    }

    void TweenTo(float f, float endValue, float duration)
    {
        DOTween.To(() => f, x => f = x, endValue, duration);
    }

    /// <summary>
    /// H is scaled to six sectors, and sel + 1 picks the case, with cases 0 and 7 covering H just
    /// below 0 and from 1 up to 7/6. Example: H 0.5, S 1, V 1 gives Hval 3, sel 3, mod 0, v1 0, v2
    /// 1, v3 0, so case 4 yields (0, 1, 1), cyan. S of 0 gives grey and V of 0 gives black, and
    /// channels are clamped.
    /// </summary>
    public static Color HSVToRGB(float H, float S, float V)
    {
        if (S == 0f)
        {
            return new Color(V, V, V);
        }
        else if (V == 0f)
        {
            return Color.black;
        }
        else
        {
            Color col = Color.black;
            float Hval = H * 6f;
            int sel = Mathf.FloorToInt(Hval);
            float mod = Hval - sel;
            float v1 = V * (1f - S);
            float v2 = V * (1f - S * mod);
            float v3 = V * (1f - S * (1f - mod));
            switch (sel + 1)
            {
                case 0:
                    col.r = V;
                    col.g = v1;
                    col.b = v2;
                    break;
                case 1:
                    col.r = V;
                    col.g = v3;
                    col.b = v1;
                    break;
                case 2:
                    col.r = v2;
                    col.g = V;
                    col.b = v1;
                    break;
                case 3:
                    col.r = v1;
                    col.g = V;
                    col.b = v3;
                    break;
                case 4:
                    col.r = v1;
                    col.g = v2;
                    col.b = V;
                    break;
                case 5:
                    col.r = v3;
                    col.g = v1;
                    col.b = V;
                    break;
                case 6:
                    col.r = V;
                    col.g = v1;
                    col.b = v2;
                    break;
                case 7:
                    col.r = V;
                    col.g = v3;
                    col.b = v1;
                    break;
            }
            col.r = Mathf.Clamp(col.r, 0f, 1f);
            col.g = Mathf.Clamp(col.g, 0f, 1f);
            col.b = Mathf.Clamp(col.b, 0f, 1f);
            return col;
        }
    }

    /// <summary>
    /// Where the player character is. It decides which input Update reads, and PerformingRitual
    /// enables move input.
    /// </summary>
    public enum GuyState { InShip, InSpaceStation, GoingToFaceoff, ReturningToShip, PerformingRitual }
    /// <summary>
    /// Kinds of system that CreateStar can build.
    /// </summary>
    public enum StarType { Planet, Station, Empty, AbandonedStation, BlackHole }
    /// <summary>
    /// Landing and Ascending are in-flight states in which the cockpit and the door refuse to act.
    /// </summary>
    public enum ShipState { InSpace, Landing, Landed, Ascending }

    /// <summary>
    /// Times in seconds and distances in world units for the flight sequences; the curves drive the
    /// planet's move and scale.
    /// </summary>
    [System.Serializable]
    public class TransitionSettings
    {
        public float engineWarmupTime = 1;
        public float hyperspaceTime = 3;
        public AnimationCurve hyperMoveInCurve;
        public AnimationCurve hyperScaleInCurve;
        public AnimationCurve returnMoveInCurve;
        public AnimationCurve returnScaleInCurve;
        public AnimationCurve moveOutCurve;
        public AnimationCurve scaleOutCurve;
        public float starsStretchInTime = 1;
        public float starsStretchOutTIme = 1;
        public float planetFinalScale = 30;
        public float detailSpriteFadeTime = 1;
        public float planetShadowDistance = -1.4f;
        public float planetShadowLandingDuration = 2;
        public float planetShadowDepartingDuration = 0.8f;
        public float stationStartScale = 0.2f;
        public float stationFinalScale = 2;
        public float stationApproachTime = 3;
        public float stationDockingTime = 5;
        public float stationDockingAwayDistance = 20;
        public float stationDockingHeight = 0.3f;
        public float stationApproachAwayDistance = 20;
    }

    /// <summary>
    /// Values reached at full hyperStretch, scaled down linearly below it.
    /// </summary>
    [System.Serializable]
    public class StarsParticleSettings
    {
        public float maxLengthScale = 20;
        public float emissionRate = 2000;
        public float speed = 200;
    }
}
