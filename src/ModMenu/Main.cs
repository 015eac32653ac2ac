/*
 * Draws a world-space menu in front of the player's head, opened by touching the hands together
 * twice and operated by pushing a fingertip through a button or resting it on one. OnUpdate runs
 * the feature ticks in a fixed order (god mode, ammo, punch, flap, sword, claws, void, pee, bulk
 * spawning) before handling the menu, while OnFixedUpdate applies gravity and punch forces and
 * steers held claw blades in the physics step. Game settings and controller inputs are found by
 * reflection on member names and cached in fields after the first search. Features that spawn an
 * item record the bodies already nearby, so the new body can be picked out a moment later.
 * Messages to and from other players go through the static FlingBroadcast hook and OnRemoteFling.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using BoneLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ModMenu
{
    public class Main : MelonMod
    {
        // --------------------------------------------------------------
        // State
        // --------------------------------------------------------------
        private const float CanvasScale = 0.0007f;
        private const float TogetherDist = 0.15f;    // hands this close = "together"
        private const float DoubleTapWindow = 0.6f;  // seconds
        /// <summary>
        /// Both depths are in metres, obtained by multiplying a fingertip's local z on a button by
        /// Cs; a button can be hovered without being pressed.
        /// </summary>
        private const float HoverDepth = 0.18f;      // fingertip this close to a button = hover
        private const float ClickDepth = 0.07f;      // this close = press

        /// <summary>
        /// IgnoreCase lets a name lookup such as "health" match a member spelt with any capitals;
        /// the other flags cover public and non-public, static and instance members.
        /// </summary>
        private const BindingFlags AnyMember = BindingFlags.IgnoreCase | BindingFlags.Instance |
                                               BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private GameObject _root;
        private GameObject _content;
        private Sprite _round;                       // soft rounded shape
        private Text _status;
        private Text _queryLabel;
        /// <summary>
        /// Name of the page on screen; PeeTick checks it to decide whether the Player page must be
        /// rebuilt.
        /// </summary>
        private string _page = "home";
        private string _query = "";
        /// <summary>
        /// Which list page ("spawn" or "avatar") the keyboard's Done button returns to.
        /// </summary>
        private string _kbKind = "spawn";

        private bool _open;
        private float _menuScale = 1f;
        private bool _followHead = true;
        private bool _showDots = true;
        /// <summary>
        /// A press fires only while armed; it is disarmed by each firing and rearmed once no
        /// fingertip is inside any press zone, so one push cannot click several times.
        /// </summary>
        private bool _armed = true;
        private bool _fly;
        private bool _together;
        private bool _showStock;
        /// <summary>
        /// False until RefreshCatalog finishes without an exception; EnsureCatalog retries the read
        /// while it stays false.
        /// </summary>
        private bool _catalogLoaded;
        /// <summary>
        /// Time the menu was last shown; PokeButtons ignores presses during the first 0.4 s so the
        /// opening gesture cannot click anything.
        /// </summary>
        private float _openedAt;
        private float _speed = 4f;
        private float _strength = 1f;
        private float _scale = 1f;
        /// <summary>
        /// Below zero means the game's own jump value has not been read yet; ApplyStrength stores
        /// it once and scales that stored value, so repeated changes do not compound.
        /// </summary>
        private float _baseJump = -1f;
        /// <summary>
        /// Starts far in the past so the first touch of the hands can never count as the second tap
        /// of a pair.
        /// </summary>
        private float _lastTap = -10f;
        private float _lastPress = -10f;

        /// <summary>
        /// Buttons of the page on screen only; Begin clears the list and every AddButton appends,
        /// and PokeButtons hit-tests exactly these.
        /// </summary>
        private readonly List<Btn> _buttons = new List<Btn>();
        private readonly List<CatItem> _avatarItems = new List<CatItem>();
        private readonly List<CatItem> _spawnItems = new List<CatItem>();
        /// <summary>
        /// Redacted spawnables, kept out of the lists and used only when searching for void
        /// projectiles.
        /// </summary>
        private readonly List<CatItem> _hiddenItems = new List<CatItem>();

        /// <summary>
        /// One catalog entry: Barcode is the crate's barcode ID used for spawning and avatar swaps,
        /// Stock marks a pallet whose ID starts with "SLZ.", and Gun or Melee come from the crate's
        /// tags.
        /// </summary>
        private class CatItem
        {
            public string Title;
            public string Barcode;
            public bool Stock;
            public bool Gun;
            public bool Melee;
        }

        /// <summary>
        /// One clickable panel: Act receives the button's own Text so a click can rewrite its
        /// label, FlashUntil keeps it white briefly after a press, and Txt2 is the optional grey
        /// subtitle of a home tile.
        /// </summary>
        private class Btn
        {
            public RectTransform Rt;
            public Image Img;
            public Text Txt;
            public Action<Text> Act;
            public Color Base;
            public Color Hover;
            public Color TextBase;
            public float FlashUntil;
            public Text Txt2;
        }

        // Colors. The theme sets the changeable ones in ApplyThemeColors.
        private static Color Border = new Color(1f, 1f, 1f, 0.2f);
        /// <summary>
        /// The panel colours are static and writable because ApplyThemeColors replaces them; panels
        /// already built keep their colour, which is why SetTheme rebuilds the whole canvas.
        /// </summary>
        private static Color FillCol = new Color(0.18f, 0.18f, 0.2f, 0.72f);
        private static Color RowCol = new Color(0.34f, 0.34f, 0.37f, 0.6f);
        private static Color TabOff = new Color(0.3f, 0.3f, 0.33f, 0.55f);
        private static Color PillOff = new Color(0.14f, 0.14f, 0.16f, 0.85f);
        private static readonly Color WhiteCol = new Color(0.97f, 0.97f, 0.97f, 0.95f);
        private static readonly Color DarkCol = new Color(0.12f, 0.12f, 0.13f, 1f);
        private static readonly Color SoftCol = new Color(0.82f, 0.82f, 0.85f, 0.9f);
        private static Color Divider = new Color(1f, 1f, 1f, 0.18f);
        /// <summary>
        /// Choices of the spawn Amount stepper, indexed by _amountIdx, which the stepper keeps
        /// between 0 and 8.
        /// </summary>
        private static readonly int[] AmountSteps = { 1, 5, 10, 25, 50, 100, 250, 500, 1000 };

        // --------------------------------------------------------------
        // Combat state
        // --------------------------------------------------------------
        private bool _god;
        private bool _infAmmo;
        private bool _punchFling;
        /// <summary>
        /// Next time GodTick may run; it advances 0.25 s at a time.
        /// </summary>
        private float _nextGodTick;
        private float _nextAmmoTick;
        /// <summary>
        /// Next time TryPunch may refresh _remoteRigs; scanning for all rigs happens at most once a
        /// second.
        /// </summary>
        private float _nextRigScan;
        /// <summary>
        /// Shared cooldown for player and object flings; both PunchTick and TryPunch skip work
        /// within 0.35 s of the last one.
        /// </summary>
        private float _lastFlingSent;
        /// <summary>
        /// False until the first PunchTick has stored hand positions, so no speed is computed from
        /// the zero vectors.
        /// </summary>
        private bool _haveLastHands;
        private bool _ammoShapeLogged;
        private Vector3 _lastLeftHand;
        private Vector3 _lastRightHand;
        /// <summary>
        /// Magazine type found by name on the first ammo tick and reused afterwards.
        /// </summary>
        private Type _magazineType;
        /// <summary>
        /// Rigs seen at the last scan, including this player's own, which TryPunch skips.
        /// </summary>
        private RigManager[] _remoteRigs = new RigManager[0];
        private string _godInfo = "God: off";
        private string _ammoInfo = "Ammo: off";
        private Text _infoGod;
        private Text _infoAmmo;
        /// <summary>
        /// Hand speed in m/s that counts as a punch.
        /// </summary>
        private const float PunchSpeed = 3.5f;
        /// <summary>
        /// Distance in metres from the hand to any of three points on the other body.
        /// </summary>
        private const float PunchReach = 0.5f;
        /// <summary>
        /// Forward and upward parts of a player fling at fling power 1, before _flingPower scales
        /// them.
        /// </summary>
        private const float FlingSpeed = 10f;
        private const float FlingLift = 4f;
        /// <summary>
        /// Receivers clamp any incoming fling velocity to this magnitude.
        /// </summary>
        private const float MaxFlingSpeed = 45f;
        /// <summary>
        /// Multiplier shared by punches, object whacks, sword launches and void shots; the Combat
        /// stepper keeps it between 0.5 and 4.
        /// </summary>
        private float _flingPower = 1f;
        private const float ObjectReach = 0.3f;
        private const float BoostDuration = 0.15f;
        private string _punchInfo = "Punch: off";
        private Text _infoPunch;
        /// <summary>
        /// Static because OnRemoteFling is static; OnFixedUpdate pushes the body with
        /// _boostVelocity until this time.
        /// </summary>
        private static float _boostUntil;
        private static Vector3 _boostVelocity;
        /// <summary>
        /// The static message handler cannot reach the instance's status label, so it leaves text
        /// here and OnUpdate shows it on the next frame.
        /// </summary>
        private static string _pendingSay;
        private const float ObjectFlingSpeed = 9f;
        private float _lastPlayerFling;
        /// <summary>
        /// Static cooldown for incoming object pushes, shared by all senders.
        /// </summary>
        private static float _lastObjectFlingStatic;

        // Flap flight and gravity
        private bool _flap;
        /// <summary>
        /// Fraction of normal gravity felt by the body; 1 means unchanged and OnFixedUpdate then
        /// adds no force.
        /// </summary>
        private float _gravity = 1f;
        private float _flapPower = 1f;
        /// <summary>
        /// Time of each hand's last flap stroke, so each hand can flap at most once every 0.12 s.
        /// </summary>
        private float _lastFlapL = -10f;
        private float _lastFlapR = -10f;
        /// <summary>
        /// Cached rigidbodies of the player's physics rig, refreshed at most once a second by
        /// GetBodyRbs.
        /// </summary>
        private Rigidbody[] _bodyRbs = new Rigidbody[0];
        private float _nextBodyScan;
        private Vector3 _flapPrevL;
        private Vector3 _flapPrevR;
        private bool _flapHavePrev;
        /// <summary>
        /// Flap tuning: a hand must move down at 1.6 m/s or more relative to the body, lift is 0.8
        /// of that speed, each stroke gives at most 4 m/s, and no strokes count while rising faster
        /// than 7 m/s.
        /// </summary>
        private const float FlapMinSpeed = 1.6f;
        private const float FlapGain = 0.8f;
        private const float FlapMaxLift = 4f;
        private const float MaxRiseSpeed = 7f;

        // Sword fist
        private bool _swordFist;
        /// <summary>
        /// Whether each hand was a fist on the previous check, so a new fist can be told from one
        /// held shut.
        /// </summary>
        private bool _fistL;
        private bool _fistR;
        /// <summary>
        /// The controller grip lookup runs once; the results below stay null when nothing matched.
        /// </summary>
        private bool _gripSearched;
        private int _swordIdx;
        private float _lastSword;
        private Text _infoSword;
        private MethodInfo _gripMethodL;
        private MethodInfo _gripMethodR;
        private PropertyInfo _gripPropL;
        private PropertyInfo _gripPropR;
        /// <summary>
        /// Learnt average fingertip-to-hand distance of an open hand; it starts tiny and grows to
        /// the largest distance seen, decaying slowly.
        /// </summary>
        private float _openDistL = 0.01f;
        private float _openDistR = 0.01f;
        private string _swordInfo = "Sword fist: off";
        /// <summary>
        /// Shown in the sword info text to tell whether fist readings came from the controller grip
        /// or from finger bones.
        /// </summary>
        private string _fistSource = "none";
        /// <summary>
        /// Spawned swords waiting to be found and launched; ShootSword keeps at most 8 queued.
        /// </summary>
        private readonly List<PendingLaunch> _launches = new List<PendingLaunch>();
        private const float SwordSpeed = 18f;
        private const float SwordRepeat = 0.6f;
        /// <summary>
        /// Fist amount from 0 to 1 at or above which a hand counts as closed for the sword fist.
        /// </summary>
        private const float SwordFistThreshold = 0.8f;

        /// <summary>
        /// A launch request: Before holds instance IDs of rigidbodies near Pos at spawn time, Due
        /// is when searching starts and Expire is when it gives up.
        /// </summary>
        private class PendingLaunch
        {
            public Vector3 Pos;
            public Vector3 Vel;
            public HashSet<int> Before;
            public float Due;
            public float Expire;
        }

        // Bulk spawning
        private const int OnlineMaxPerPress = 25;
        /// <summary>
        /// Index into AmountSteps; 0 means spawn a single item.
        /// </summary>
        private int _amountIdx;
        /// <summary>
        /// The one running bulk spawn, or null; starting another replaces it.
        /// </summary>
        private SpawnJob _job;

        /// <summary>
        /// Bulk spawn progress: Done counts items placed out of Total, Next paces the ticks, and
        /// Origin, Right and Forward span the grid the items fill.
        /// </summary>
        private class SpawnJob
        {
            public CatItem Item;
            public int Total;
            public int Done;
            public bool Online;
            public bool Capped;
            public float Next;
            public Vector3 Origin;
            public Vector3 Right;
            public Vector3 Forward;
        }

        // Claws
        private bool _claws;
        private int _bladeIdx;
        /// <summary>
        /// 0 gives claws on both hands, 1 only on the left, 2 only on the right.
        /// </summary>
        private int _clawHands;
        private readonly Claw _clawL = new Claw { Left = true };
        private readonly Claw _clawR = new Claw { Left = false };
        private string _clawInfo = "Claws: off";
        private Text _infoClaw;
        /// <summary>
        /// The pooled-object type used to return a blade to its pool, looked up by name on first
        /// use.
        /// </summary>
        private Type _pooleeType;
        /// <summary>
        /// Hysteresis for claws: a hand must close to 0.9 to extend a blade but only drops it when
        /// it opens below 0.6, so a wavering grip does not flicker the blade.
        /// </summary>
        private const float ClawOut = 0.9f;
        private const float ClawIn = 0.6f;

        /// <summary>
        /// State of one hand's claw: Pending while waiting for the spawned blade, Body and Go once
        /// attached, HiltLocal and AxisLocal describe the blade's shape, and TargetPos and
        /// TargetRot are where DriveClaw steers it.
        /// </summary>
        private class Claw
        {
            public bool Left;
            public bool Fist;
            public bool Pending;
            public GameObject Go;
            public Rigidbody Body;
            public Vector3 HiltLocal;
            public Vector3 SpawnPos;
            public Vector3 TargetPos;
            public HashSet<int> Before;
            public float Due;
            public float Expire;
            public float LastChange;
            public Vector3 AxisLocal = Vector3.up;
            public Quaternion TargetRot = Quaternion.identity;
        }

        // Void shooter
        private bool _void;
        private bool _voidTrigL;
        /// <summary>
        /// Whether each trigger was pulled on the previous check, so holding it repeats at
        /// VoidRepeat while a fresh pull may fire sooner.
        /// </summary>
        private bool _voidTrigR;
        private bool _trigSearched;
        private float _lastVoid;
        private int _voidIdx;
        private string _voidInfo = "Void: off";
        private Text _infoVoid;
        private MethodInfo _trigFloatL;
        private MethodInfo _trigFloatR;
        private MethodInfo _trigBoolL;
        private MethodInfo _trigBoolR;
        private PropertyInfo _trigPropL;
        private PropertyInfo _trigPropR;
        private string _trigSource = "none";
        /// <summary>
        /// Null until GetVoidCandidates first ranks the catalog; RefreshCatalog resets it to null
        /// so the ranking is rebuilt.
        /// </summary>
        private List<CatItem> _voidCandidates;
        private readonly List<VoidPending> _voidPending = new List<VoidPending>();
        private readonly List<VoidFlying> _voidFlying = new List<VoidFlying>();
        private const float VoidSpeed = 22f;
        private const float VoidRepeat = 0.5f;

        private class VoidPending
        {
            public Vector3 Pos;
            public Vector3 Vel;
            public HashSet<int> Before;
            public float Due;
            public float Expire;
        }

        /// <summary>
        /// A projectile being flown: T is moved by hand each frame when Rb is missing or kinematic,
        /// until the time Until.
        /// </summary>
        private class VoidFlying
        {
            public Transform T;
            public Rigidbody Rb;
            public Vector3 Vel;
            public float Until;
        }

        // Pee
        private bool _pee;
        private bool _peeSearched;
        /// <summary>
        /// Time the next local drop is due; it advances by PeeRate per drop.
        /// </summary>
        private float _nextPeeEmit;
        private float _nextPeeSend;
        private MethodInfo _peeBtnMethod;
        private PropertyInfo _peeBtnProp;
        /// <summary>
        /// Pool of drop spheres; entries whose objects were destroyed are pruned in GetDrop.
        /// </summary>
        private readonly List<Drop> _drops = new List<Drop>();
        /// <summary>
        /// Pee tuning: at most 120 drop objects, each lives 1.5 s, one drop every 0.025 s (40 per
        /// second), and the stream is broadcast every 0.2 s.
        /// </summary>
        private const int MaxDrops = 120;
        private const float DropLife = 1.5f;
        private const float PeeRate = 0.025f;
        private const float PeeSendEvery = 0.2f;

        private class Drop
        {
            public GameObject Go;
            public Vector3 Vel;
            public float Born;
            public bool Alive;
        }

        /// <summary>
        /// A stream reported by another player: it keeps emitting drops at Pos with Vel until
        /// Until, and NextEmit paces it like the local stream.
        /// </summary>
        private class PeeSource
        {
            public Vector3 Pos;
            public Vector3 Vel;
            public float Until;
            public float NextEmit;
        }

        // --------------------------------------------------------------
        // Messages from other players with this mod. The kind says what
        // arrived: 0 flings a player, 1 pushes an object, 2 is a test
        // ping, 4 is a pee stream.
        // --------------------------------------------------------------
        public static Action<Vector3, Vector3, int> FlingBroadcast;
        /// <summary>
        /// Active remote streams keyed by sender; OnRemoteFling accepts at most 16.
        /// </summary>
        private static readonly Dictionary<string, PeeSource> _peeSources =
            new Dictionary<string, PeeSource>();
        /// <summary>
        /// When false, kind 0 flings from others are ignored; kind 1 object pushes still apply.
        /// </summary>
        public static bool AllowFlungByOthers = true;
        private static float _lastFlingReceived;
        private static float _lastRecvTime = -1f;
        /// <summary>
        /// Fusion registration state shown on the Online page; RetryFusion tries again at most 8
        /// times, 5 s apart.
        /// </summary>
        private bool _fusionRegistered;
        private string _fusionStatus = "starting";
        private float _nextFusionTry;
        private int _fusionTries;
        /// <summary>
        /// Counts of messages sent and received, shown on the Online page.
        /// </summary>
        private int _flingSent;
        private static int _flingRecv;
        private static int _flingHit;

        /// <summary>
        /// Theme index i picks ThemeNames[i], ThemeAccent[i] and the colour branch in
        /// ApplyThemeColors; 6, 7 and 8 are the themes that also have a picture.
        /// </summary>
        private static readonly string[] ThemeNames =
            { "Grey", "Blue", "Red", "Green", "Purple", "Yellow", "Graffiti", "Einstein", "Slob Slibe" };
        private static readonly Color[] ThemeAccent = {
            new Color(0.62f, 0.62f, 0.66f),  // grey menu
            new Color(0.25f, 0.50f, 1.00f),  // blue
            new Color(1.00f, 0.25f, 0.25f),  // red
            new Color(0.25f, 0.85f, 0.40f),  // green
            new Color(0.65f, 0.35f, 1.00f),  // purple
            new Color(1.00f, 0.85f, 0.20f),  // yellow
            new Color(0.20f, 0.75f, 0.70f),  // graffiti (teal)
            new Color(0.85f, 0.85f, 0.88f),  // einstein (silver)
            new Color(0.75f, 0.25f, 0.65f),  // slob (pink)
        };
        /// <summary>
        /// Scales each channel and adds an offset, capped at 1; for the blue accent (0.25, 0.5,
        /// 1.0) with mul 0.2 and add 0.05 the result is (0.1, 0.15, 0.25).
        /// </summary>
        private static Color Tint(Color a, float mul, float add, float alpha)
        {
            return new Color(Mathf.Min(1f, a.r * mul + add), Mathf.Min(1f, a.g * mul + add),
                             Mathf.Min(1f, a.b * mul + add), alpha);
        }

        /// <summary>
        /// Index 0 or below restores the grey defaults, 6, 7 and 8 use fixed hand-picked colours,
        /// and 1 to 5 derive every colour from the accent; callers clamp the index to the array
        /// range first.
        /// </summary>
        private static void ApplyThemeColors(int i)
        {
            if (i <= 0)
            {
                Border = new Color(1f, 1f, 1f, 0.2f);
                FillCol = new Color(0.18f, 0.18f, 0.2f, 0.72f);
                RowCol = new Color(0.34f, 0.34f, 0.37f, 0.6f);
                TabOff = new Color(0.3f, 0.3f, 0.33f, 0.55f);
                PillOff = new Color(0.14f, 0.14f, 0.16f, 0.85f);
                Divider = new Color(1f, 1f, 1f, 0.18f);
                return;
            }
            if (i == 6) // graffiti: gold on black
            {
                Border = new Color(0.96f, 0.80f, 0.25f, 0.55f);
                FillCol = new Color(0.03f, 0.03f, 0.04f, 0.80f);
                RowCol = new Color(0.04f, 0.04f, 0.06f, 0.72f);
                TabOff = new Color(0.04f, 0.04f, 0.06f, 0.64f);
                PillOff = new Color(0.02f, 0.02f, 0.04f, 0.90f);
                Divider = new Color(0.96f, 0.80f, 0.25f, 0.45f);
                return;
            }
            if (i == 7) // einstein: dark glass, silver
            {
                Border = new Color(0.92f, 0.92f, 0.94f, 0.55f);
                FillCol = new Color(0.04f, 0.04f, 0.05f, 0.80f);
                RowCol = new Color(0.05f, 0.05f, 0.07f, 0.70f);
                TabOff = new Color(0.05f, 0.05f, 0.07f, 0.62f);
                PillOff = new Color(0.02f, 0.02f, 0.04f, 0.90f);
                Divider = new Color(0.92f, 0.92f, 0.94f, 0.40f);
                return;
            }
            if (i == 8) // slob: plum, with a light lilac frame
            {
                Border = new Color(0.97f, 0.92f, 0.98f, 0.70f);
                FillCol = new Color(0.45f, 0.12f, 0.40f, 0.85f);
                RowCol = new Color(0.22f, 0.04f, 0.22f, 0.66f);
                TabOff = new Color(0.22f, 0.04f, 0.22f, 0.58f);
                PillOff = new Color(0.12f, 0.02f, 0.14f, 0.88f);
                Divider = new Color(0.97f, 0.92f, 0.98f, 0.45f);
                return;
            }

            // For blue the border becomes (0.25 x 0.55 + 0.4, 0.5 x 0.55 + 0.4, 1 x 0.55 + 0.4) =
            // (0.54, 0.68, 0.95) at alpha 0.34.
            Color a = ThemeAccent[i];
            FillCol = Tint(a, 0.2f, 0.05f, 0.74f);
            RowCol = Tint(a, 0.42f, 0.14f, 0.62f);
            TabOff = Tint(a, 0.34f, 0.12f, 0.58f);
            PillOff = Tint(a, 0.10f, 0.05f, 0.88f);
            Border = Tint(a, 0.55f, 0.40f, 0.34f);
            Divider = Tint(a, 0.55f, 0.40f, 0.22f);
        }

        // Pictures behind the menu for themes 6 graffiti, 7 einstein and
        // 8 slob, bundled in the DLL.
        private int _themeIdx;

        /// <summary>
        /// Embedded resource name of a theme's picture, or null for themes without one.
        /// </summary>
        private static string ThemeImageName(int theme)
        {
            return theme == 8 ? "slob.rgba"
                 : theme == 7 ? "einstein.rgba"
                 : theme == 6 ? "graffiti.rgba" : null;
        }

        // How much to darken the picture, per theme.
        private static float ThemeImageDim(int theme)
        {
            // Grey level multiplied into the picture's colour: 0.80 for theme 8, 0.42 for theme 6
            // and 0.55 for theme 7.
            return theme == 8 ? 0.80f
                 : theme == 6 ? 0.42f
                 : 0.55f;
        }
        /// <summary>
        /// Loaded picture sprites by theme, so each resource is read once.
        /// </summary>
        private readonly Dictionary<int, Sprite> _themeSprites =
            new Dictionary<int, Sprite>();
        /// <summary>
        /// Saved theme index, created in OnInitializeMelon; it stays null if that failed, and
        /// SetTheme then skips saving.
        /// </summary>
        private MelonPreferences_Entry<int> _themePref;
        private const int GraffitiTheme = 6;
        private const int EinsteinTheme = 7;
        private const int SlobTheme = 8;

        // The pictures are stored as raw RGBA bytes, which need no decoding.
        private const int GraffitiW = 384;
        /// <summary>
        /// Every picture is loaded with these dimensions, so each resource must hold 384 x 512 x 4
        /// = 786,432 bytes.
        /// </summary>
        private const int GraffitiH = 512;

        /// <summary>
        /// Returns null for themes without a picture, when the resource is missing, or when loading
        /// throws; a successful load is cached by theme.
        /// </summary>
        private Sprite GetThemeSprite(int theme)
        {
            string name = ThemeImageName(theme);
            if (name == null) return null;

            Sprite cached;
            // A destroyed Unity object compares equal to null, so a stale cache entry is loaded
            // again.
            if (_themeSprites.TryGetValue(theme, out cached) && cached != null) return cached;

            try
            {
                using (var s = typeof(Main).Assembly.GetManifestResourceStream(name))
                {
                    if (s == null) { MelonLogger.Warning(name + " is not inside the DLL."); return null; }
                    // Stream.Read may return fewer bytes than asked, so the loop keeps reading
                    // until the buffer is full or the stream ends.
                    var bytes = new byte[s.Length];
                    int total = 0;
                    while (total < bytes.Length)
                    {
                        int n = s.Read(bytes, total, bytes.Length - total);
                        if (n <= 0) break;
                        total += n;
                    }

                    var tex = new Texture2D(Main.GraffitiW, Main.GraffitiH, TextureFormat.RGBA32, false);
                    // The bytes go straight into the texture as RGBA32 pixels; there is no image
                    // format to decode.
                    tex.LoadRawTextureData(bytes);
                    tex.Apply();
                    tex.filterMode = FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    // HideAndDontSave keeps the texture across scene loads and out of any saved
                    // scene.
                    tex.hideFlags = HideFlags.HideAndDontSave;

                    // Pivot in the middle and 100 pixels per unit; the picture Image sizes the
                    // sprite to 436 x 596 canvas units regardless.
                    var sp = Sprite.Create(tex,
                        new Rect(0f, 0f, Main.GraffitiW, Main.GraffitiH),
                        new Vector2(0.5f, 0.5f), 100f);
                    sp.hideFlags = HideFlags.HideAndDontSave;
                    _themeSprites[theme] = sp;
                    return sp;
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Could not load the picture " + name + ": " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Word lists for RandomName, which joins one adjective, one noun and a two-digit number.
        /// </summary>
        private static readonly string[] Adjectives = {
            "Swift","Silent","Giant","Tiny","Wobbly","Crimson","Lunar","Salty","Cosmic","Fuzzy",
            "Turbo","Sleepy","Neon","Rusty","Mighty","Sneaky","Frosty","Spicy","Cursed","Golden"
        };
        private static readonly string[] Nouns = {
            "Fox","Cube","Ranger","Pilot","Goblin","Ghost","Biscuit","Nomad","Pickle","Wizard",
            "Raccoon","Toaster","Falcon","Noodle","Viking","Robot","Bandit","Moth","Walrus","Knight"
        };

        // Fingertip touch
        private const float FallbackReach = 0.12f;
        /// <summary>
        /// Cached humanoid animator of the current avatar, used for finger tips, finger curl and
        /// forearm direction.
        /// </summary>
        private Animator _animator;
        /// <summary>
        /// GetAvatarAnimator searches again at most once a second while no humanoid animator is
        /// cached.
        /// </summary>
        private float _nextAnimatorLookup;
        private string _tipSource = "none";
        /// <summary>
        /// Two small spheres showing where the left and right touch points are; created on first
        /// use.
        /// </summary>
        private readonly GameObject[] _tipDots = new GameObject[2];
        /// <summary>
        /// Set once the touch source has been logged for this opening of the menu.
        /// </summary>
        private bool _tipReported;
        /// <summary>
        /// Seconds a fingertip must rest over a button before it clicks without being pushed
        /// through.
        /// </summary>
        private const float DwellTime = 0.5f;
        /// <summary>
        /// True while a fingertip is close to the canvas; FollowHead then leaves the menu where it
        /// is so it does not slide away from the finger.
        /// </summary>
        private bool _freeze;
        /// <summary>
        /// After a click, the dwell timer stays at zero until the finger leaves the button or the
        /// hovered button is more than 2.5 cm from _lockPos, so resting on a button clicks it only
        /// once.
        /// </summary>
        private bool _dwellLocked;
        private Vector3 _lockPos;
        private Btn _dwellBtn;
        private float _dwellT;

        // Size
        private float _heightBase = -1f;
        /// <summary>
        /// Last result of ApplyScale, kept so the Player page shows it when rebuilt.
        /// </summary>
        private string _scaleInfo = "Size: x1";
        private Text _infoScale;

        /// <summary>
        /// World size of one canvas unit, following the menu size; local z offsets times Cs give
        /// metres.
        /// </summary>
        private float Cs
        {
            get { return _root != null ? _root.transform.localScale.x : CanvasScale; }
        }

        /// <summary>
        /// True when running on Android, which lowers the offline spawn limit.
        /// </summary>
        private static bool IsQuest
        {
            get { return Application.platform == RuntimePlatform.Android; }
        }

        /// <summary>
        /// Largest bulk spawn when not in a lobby: 100 on Android, 1000 elsewhere.
        /// </summary>
        private static int MaxOfflineSpawn
        {
            get { return IsQuest ? 100 : 1000; }
        }

        /// <summary>
        /// Stores the theme, rebuilds the canvas with the new colours and picture, and reopens it
        /// on the settings page at the head.
        /// </summary>
        private void SetTheme(int idx)
        {
            _themeIdx = Mathf.Clamp(idx, 0, ThemeNames.Length - 1);
            ApplyThemeColors(_themeIdx);
            try
            {
                if (_themePref != null)
                {
                    _themePref.Value = _themeIdx;
                    MelonPreferences.Save();
                }
            }
            catch (Exception e) { MelonLogger.Warning("Could not save theme: " + e.Message); }

            // Panels keep the colours they were built with, so the old canvas is destroyed and a
            // new one built from the new static colours.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _content = null;
            BuildRoot();
            ShowPage("settings");
            _root.SetActive(true);
            Place();
            _openedAt = Time.time;
            // Disarms pressing so the fingertip that chose the theme does not click whatever
            // button sits in the same place on the rebuilt page.
            _armed = false;
            Say("Theme: " + ThemeNames[_themeIdx]);
        }

        /// <summary>
        /// Row width and height in canvas units, and HitPad, the extra margin around each button
        /// that still counts as touching it.
        /// </summary>
        private const float RowW = 392f;
        private const float RowH = 44f;
        private const float HitPad = 10f;

        private const bool ShowTipDots = true;

        /// <summary>
        /// Keeps scale as CanvasScale x _menuScale, so Cs and the hover and press depths follow the
        /// menu size.
        /// </summary>
        private void ApplyMenuSize()
        {
            if (_root != null) _root.transform.localScale = Vector3.one * CanvasScale * _menuScale;
        }

        // --------------------------------------------------------------
        // Reflection helpers: the game's settings are found by name, so a
        // game update is less likely to break them.
        // --------------------------------------------------------------
        private static object GetMember(object target, string name)
        {
            // Tries a property first, then a field, by case-insensitive name; returns null when
            // neither exists or the target is null.
            if (target == null) return null;
            var type = target.GetType();
            var prop = type.GetProperty(name, AnyMember);
            if (prop != null) return prop.GetValue(target);
            var field = type.GetField(name, AnyMember);
            return field != null ? field.GetValue(target) : null;
        }

        /// <summary>
        /// First readable and writable float or int property whose name contains every word,
        /// ignoring case; for example ("curr", "health") matches a property named CurrentHealth.
        /// </summary>
        private static PropertyInfo FindNumeric(Type t, params string[] words)
        {
            return t.GetProperties(AnyMember).FirstOrDefault(p =>
                p.CanRead && p.CanWrite &&
                (p.PropertyType == typeof(float) || p.PropertyType == typeof(int)) &&
                words.All(w => p.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>
        /// Reads an int or float property as a double so both kinds compare the same way.
        /// </summary>
        private static double GetNumber(PropertyInfo p, object target)
        {
            return Convert.ToDouble(p.GetValue(target));
        }

        /// <summary>
        /// Writes back in the property's own type; the cast to int drops the fraction, so 99.7 is
        /// stored as 99.
        /// </summary>
        private static void SetNumber(PropertyInfo p, object target, double v)
        {
            p.SetValue(target, p.PropertyType == typeof(int) ? (object)(int)v : (object)(float)v);
        }

        /// <summary>
        /// Searches only assemblies whose name starts with "Il2CppSLZ"; an assembly whose types
        /// fail to load is skipped instead of ending the search.
        /// </summary>
        private static Type FindGameType(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name.StartsWith("Il2CppSLZ"))
                .SelectMany(a =>
                {
                    try { return a.GetTypes(); }
                    catch { return new Type[0]; }
                })
                .FirstOrDefault(t => t.Name == name);
        }

        // --------------------------------------------------------------
        // God mode
        // --------------------------------------------------------------
        private static object FindHealthObject()
        {
            // Tries a member named "health" first, then any non-indexed property whose type name
            // contains "Health" and whose value is not null.
            var rm = Player.RigManager;
            if (rm == null) return null;
            object health = GetMember(rm, "health");
            if (health != null) return health;
            foreach (var p in rm.GetType().GetProperties(AnyMember))
            {
                if (p.GetIndexParameters().Length != 0 ||
                    p.PropertyType.Name.IndexOf("Health", StringComparison.OrdinalIgnoreCase) < 0) continue;
                try
                {
                    object value = p.GetValue(rm);
                    if (value != null) return value;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Sets the first writable enum property whose values include "Invincible" (or "Mortal"
        /// when turning off), then reads it back to report whether the game kept the value.
        /// </summary>
        private string SetGodState(bool on)
        {
            object health = FindHealthObject();
            if (health == null) return "no health object found";
            var type = health.GetType();
            string result = "no Invincible setting found";
            foreach (var p in type.GetProperties(AnyMember))
            {
                if (!p.CanRead || !p.CanWrite || !p.PropertyType.IsEnum || p.GetIndexParameters().Length != 0) continue;
                string wanted = Enum.GetNames(p.PropertyType).FirstOrDefault(n =>
                    n.Equals(on ? "Invincible" : "Mortal", StringComparison.OrdinalIgnoreCase));
                if (wanted == null) continue;
                try
                {
                    p.SetValue(health, Enum.Parse(p.PropertyType, wanted));
                    // Reading back after the write shows whether the game changed the value again
                    // straight away; the text then ends in "(reset by game)".
                    string now = p.GetValue(health).ToString();
                    result = p.Name + " = " + now +
                             (now.Equals(wanted, StringComparison.OrdinalIgnoreCase) ? "" : " (reset by game)");
                }
                catch (Exception e) { result = p.Name + " failed: " + Trunc(e.Message, 20); }
                // Only the first enum property offering the wanted value is changed.
                break;
            }
            // When turning on, current health is raised to maximum if both can be found by name
            // and it is below maximum.
            if (on)
            {
                try
                {
                    var cur = FindNumeric(type, "curr", "health");
                    var max = FindNumeric(type, "max", "health");
                    if (cur != null && max != null && GetNumber(cur, health) < GetNumber(max, health))
                    {
                        SetNumber(cur, health, GetNumber(max, health));
                        result += ", health refilled";
                    }
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Applies the toggle at once and shows the outcome; when the result says a health object
        /// or setting was missing, the health object's members are written to the log for
        /// inspection.
        /// </summary>
        private void ApplyGodMode()
        {
            try
            {
                _godInfo = "God: " + SetGodState(_god);
                Say(_god ? "God mode ON" : "God mode OFF");
                if (_god && _godInfo.Contains("no "))
                    FusionBridge.LogShape(FindHealthObject()?.GetType());
            }
            catch (Exception e)
            {
                _godInfo = "God: error " + Trunc(e.Message, 30);
                MelonLogger.Warning(e.ToString());
            }
            if (_infoGod != null) _infoGod.text = _godInfo;
        }

        // God mode is re-applied quietly so the game cannot undo it
        private void GodTick()
        {
            // Runs four times a second while god mode is on and writes the setting again each
            // time.
            if (!_god || Time.time < _nextGodTick) return;
            _nextGodTick = Time.time + 0.25f;
            try { _godInfo = "God: " + SetGodState(true); }
            catch { }
            if (_infoGod != null) _infoGod.text = _godInfo;
        }

        // --------------------------------------------------------------
        // Infinite ammo
        // --------------------------------------------------------------
        private static PropertyInfo FindNumericDeep(object root, out object owner, params string[] words)
        {
            // Breadth-first search from root for a numeric property matching the words, looking at
            // most 40 objects and following only non-enum properties whose type namespace starts
            // with "Il2CppSLZ"; owner receives the object that holds the match.
            owner = null;
            var queue = new Queue<KeyValuePair<object, int>>();
            queue.Enqueue(new KeyValuePair<object, int>(root, 0));
            int visited = 0;
            while (queue.Count > 0 && visited++ < 40)
            {
                var item = queue.Dequeue();
                object obj = item.Key;
                var type = obj.GetType();
                var found = FindNumeric(type, words);
                if (found != null) { owner = obj; return found; }
                // Objects two levels below the root are checked but not expanded, which bounds the
                // search to root, children and grandchildren.
                if (item.Value >= 2) continue;
                foreach (var p in type.GetProperties(AnyMember))
                {
                    if (!p.CanRead || p.GetIndexParameters().Length != 0 || p.PropertyType.IsEnum) continue;
                    if (!(p.PropertyType.Namespace ?? "").StartsWith("Il2CppSLZ")) continue;
                    try
                    {
                        object child = p.GetValue(obj);
                        if (child != null) queue.Enqueue(new KeyValuePair<object, int>(child, item.Value + 1));
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns -1 when no ammo count is found, 1 when it was raised to full and 0 when it was
        /// already full.
        /// </summary>
        private int RefillMagazine(object mag)
        {
            object countOwner;
            var count = FindNumericDeep(mag, out countOwner, "ammo", "count")
                        ?? FindNumericDeep(mag, out countOwner, "ammo");
            if (count == null) return -1;
            object capOwner;
            var cap = FindNumericDeep(mag, out capOwner, "round")
                      ?? FindNumericDeep(mag, out capOwner, "capacity")
                      ?? FindNumericDeep(mag, out capOwner, "max", "ammo");
            // Capacity comes from a property containing "round", then "capacity", then "max" with
            // "ammo"; without one, or with one below 1, full is 30.
            double full = cap != null ? GetNumber(cap, capOwner) : 30d;
            if (full < 1d) full = 30d;
            if (GetNumber(count, countOwner) < full)
            {
                SetNumber(count, countOwner, full);
                return 1;
            }
            return 0;
        }

        private void AmmoTick(PhysicsRig rig)
        {
            // Runs four times a second while infinite ammo is on.
            if (!_infAmmo || Time.time < _nextAmmoTick) return;
            _nextAmmoTick = Time.time + 0.25f;
            try
            {
                if (_magazineType == null)
                {
                    _magazineType = FindGameType("Magazine");
                    if (_magazineType == null)
                    {
                        _ammoInfo = "Ammo: no Magazine class in the game files";
                        _infAmmo = false;
                        // _infoAmmo is set only while the Combat page is on screen, so the page is
                        // rebuilt there to show the toggle as off.
                        if (_infoAmmo != null) CombatPage();
                        return;
                    }
                }
                // FindObjectsOfType needs the game-side type, so the managed type found by name is
                // converted first.
                var mags = UnityEngine.Object.FindObjectsOfType(Il2CppType.From(_magazineType));
                // A closed TryCast for the magazine type turns each found object into its managed
                // magazine wrapper so reflection sees its members.
                var cast = typeof(Il2CppObjectBase).GetMethod("TryCast").MakeGenericMethod(_magazineType);
                Vector3 left = rig.leftHand.transform.position;
                Vector3 right = rig.rightHand.transform.position;
                int total = 0, near = 0, refilled = 0, unknown = 0;
                foreach (var obj in mags)
                {
                    total++;
                    object mag = cast.Invoke(obj, null);
                    var comp = mag as Component;
                    if (comp == null) continue;
                    Vector3 pos = comp.transform.position;
                    // Only magazines within 3.5 m of either hand are refilled.
                    if (Vector3.Distance(pos, left) > 3.5f && Vector3.Distance(pos, right) > 3.5f) continue;
                    near++;
                    int r = RefillMagazine(mag);
                    if (r == 1) refilled++;
                    else if (r < 0) { unknown++; LogAmmoShapeOnce(mag); }
                }
                _ammoInfo = "Ammo: " + total + " mags, " + near + " near, " + refilled + " refilled" +
                            (unknown > 0 ? ", fields?" : "");
            }
            catch (Exception e)
            {
                _ammoInfo = "Ammo: error " + Trunc((e.InnerException ?? e).Message, 26);
                MelonLogger.Warning(e.ToString());
            }
            if (_infoAmmo != null) _infoAmmo.text = _ammoInfo;
        }

        /// <summary>
        /// Lists the magazine's properties once per session, the first time no ammo count can be
        /// found.
        /// </summary>
        private void LogAmmoShapeOnce(object mag)
        {
            if (_ammoShapeLogged) return;
            _ammoShapeLogged = true;
            var type = mag.GetType();
            MelonLogger.Warning("Magazine members: " + string.Join(", ",
                type.GetProperties(AnyMember).Select(p => p.Name + ":" + p.PropertyType.Name)));
        }

        // --------------------------------------------------------------
        // Punch fling: the hands throw people and objects
        // --------------------------------------------------------------
        private void PunchTick(PhysicsRig rig)
        {
            // Hand velocity comes from the change in position over the frame: 0.05 m in a 1/90 s
            // frame is 4.5 m/s, above the 3.5 m/s punch speed.
            Vector3 left = rig.leftHand.transform.position;
            Vector3 right = rig.rightHand.transform.position;
            float dt = Time.deltaTime;
            // Each hand is checked separately, and no punch is tried within 0.35 s of the last
            // fling.
            if (_punchFling && _haveLastHands && dt > 0f && Time.time - _lastFlingSent > 0.35f)
            {
                TryPunch(left, (left - _lastLeftHand) / dt);
                TryPunch(right, (right - _lastRightHand) / dt);
            }
            // Positions are stored even while the feature is off, so turning it on does not
            // produce one huge computed speed.
            _lastLeftHand = left;
            _lastRightHand = right;
            _haveLastHands = true;
        }

        private void SetPunchInfo(string text)
        {
            _punchInfo = "Punch: " + text;
            if (_infoPunch != null) _infoPunch.text = _punchInfo;
        }

        /// <summary>
        /// Tries players first, then loose objects; the result is shown in the punch info line.
        /// </summary>
        private void TryPunch(Vector3 handPos, Vector3 handVelocity)
        {
            float speed = handVelocity.magnitude;
            if (speed < PunchSpeed || Time.time - _lastFlingSent < 0.35f) return;
            Vector3 dir = handVelocity / speed;
            // Rebuilds the rig list at most once a second.
            if (Time.time > _nextRigScan)
            {
                _nextRigScan = Time.time + 1f;
                _remoteRigs = UnityEngine.Object.FindObjectsOfType<RigManager>().ToArray();
            }
            var mine = Player.RigManager;
            bool sawOthers = false;
            foreach (var rm in _remoteRigs)
            {
                if (rm == null || rm == mine) continue;
                sawOthers = true;
                Vector3 center = BodyCenter(rm);
                // Checks the body centre and points 0.35 m above and 0.3 m below it, so a hit on
                // the chest or the hips still counts.
                bool inReach = Vector3.Distance(handPos, center) <= PunchReach
                    || Vector3.Distance(handPos, center + Vector3.up * 0.35f) <= PunchReach
                    || Vector3.Distance(handPos, center - Vector3.up * 0.3f) <= PunchReach;
                if (!inReach) continue;
                // Without a send handler the player loop stops here, but the code below still
                // tries to hit an object.
                if (FlingBroadcast == null)
                {
                    SetPunchInfo("hit a player, but Fusion sync is not loaded");
                    break;
                }
                // Within 0.7 s of the last player fling, a player in reach ends the punch with no
                // effect at all.
                if (Time.time - _lastPlayerFling < 0.7f) return;
                // At fling power 1 a level punch sends 10 m/s forward and 4 m/s up, about 10.8
                // m/s; at power 4 it is about 43 m/s, just under the receivers' 45 m/s clamp.
                Vector3 vel = (dir * FlingSpeed + Vector3.up * FlingLift) * _flingPower;
                try
                {
                    FlingBroadcast(center, vel, 0);
                    _flingSent++;
                    _lastPlayerFling = Time.time;
                    _lastFlingSent = Time.time;
                    SetPunchInfo("sent to a player (they need this mod)");
                    Say("Punch!");
                }
                catch (Exception e)
                {
                    SetPunchInfo("send failed: " + Trunc(e.Message, 30));
                    MelonLogger.Warning("Fling send failed: " + e.Message);
                }
                return;
            }
            if (FlingObject(handPos, handVelocity, dir))
            {
                SetPunchInfo("hit an object");
                return;
            }
            SetPunchInfo(sawOthers ? "missed (no player in reach)" : "no other player bodies found");
        }

        /// <summary>
        /// Picks the nearest non-kinematic body within 0.3 m of the hand that is not part of any
        /// rig and whose speed relative to the hand is at least 2.45 m/s, then adds the push to its
        /// velocity.
        /// </summary>
        private bool FlingObject(Vector3 handPos, Vector3 handVelocity, Vector3 dir)
        {
            Rigidbody best = null;
            float bestDist = float.MaxValue;
            foreach (var col in Physics.OverlapSphere(handPos, ObjectReach))
            {
                var rb = col.attachedRigidbody;
                if (rb == null || rb.isKinematic || col.GetComponentInParent<RigManager>() != null) continue;
                if ((handVelocity - rb.velocity).magnitude < 2.45f) continue;
                float d = (rb.worldCenterOfMass - handPos).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = rb; }
            }
            if (best == null) return false;
            // At power 1 the push is 9 m/s along the punch direction plus 2 m/s up.
            Vector3 push = dir * ObjectFlingSpeed * _flingPower + Vector3.up * 2f;
            best.velocity = best.velocity + push;
            _lastFlingSent = Time.time;
            _flingSent++;
            Say("Whack!");
            try
            {
                // Kind 1 lets other players push the body nearest this point on their side as
                // well.
                if (FlingBroadcast != null) FlingBroadcast(best.worldCenterOfMass, push, 1);
            }
            catch (Exception e) { MelonLogger.Warning("Object fling send failed: " + e.Message); }
            return true;
        }

        /// <summary>
        /// Static so another component can call it; kind 2 shows a ping message, kind 4 updates a
        /// stream, kind 1 pushes an object and any other kind flings this player.
        /// </summary>
        public static void OnRemoteFling(string sender, Vector3 targetPos, Vector3 velocity, int kind)
        {
            _flingRecv++;
            _lastRecvTime = Time.time;
            if (kind == 2)
            {
                _pendingSay = "Test ping received from another player!";
                return;
            }
            // A stream lasts 0.4 s after its last update and senders update every 0.2 s, so one
            // missing update does not stop it; new senders past 16 are ignored.
            if (kind == 4)
            {
                PeeSource src;
                if (!_peeSources.TryGetValue(sender, out src))
                {
                    if (_peeSources.Count >= 16) return;
                    src = new PeeSource { NextEmit = Time.time };
                    _peeSources[sender] = src;
                }
                src.Pos = targetPos;
                src.Vel = Vector3.ClampMagnitude(velocity, 6f);
                src.Until = Time.time + 0.4f;
                return;
            }
            try
            {
                // Speeds from others are capped at 45 m/s before use.
                velocity = Vector3.ClampMagnitude(velocity, MaxFlingSpeed);
                if (kind == 1)
                {
                    // One incoming object push at most every 0.15 s; the first qualifying body in
                    // the overlap results is pushed, not necessarily the nearest.
                    if (Time.time - _lastObjectFlingStatic < 0.15f) return;
                    _lastObjectFlingStatic = Time.time;
                    foreach (var col in Physics.OverlapSphere(targetPos, 0.4f))
                    {
                        var rb = col.attachedRigidbody;
                        if (rb == null || rb.isKinematic || col.GetComponentInParent<RigManager>() != null) continue;
                        rb.velocity = rb.velocity + velocity;
                        break;
                    }
                    return;
                }
                if (!AllowFlungByOthers) return;
                if (Time.time - _lastFlingReceived < 0.5f) return;
                var rm = Player.RigManager;
                var rig = Player.PhysicsRig;
                if (rm == null || rig == null) return;
                // The fling applies only if it was aimed within 1.5 m of this player's body
                // centre, and at most once every 0.5 s.
                if (Vector3.Distance(BodyCenter(rm), targetPos) > 1.5f) return;
                _lastFlingReceived = Time.time;
                _flingHit++;
                // Half of the velocity is added at once; OnFixedUpdate adds about the other half
                // over the next 0.15 s.
                foreach (var rb in rig.GetComponentsInChildren<Rigidbody>())
                    rb.velocity += velocity * 0.5f;
                _boostVelocity = velocity;
                _boostUntil = Time.time + BoostDuration;
                _pendingSay = "You got punched!";
            }
            catch (Exception e) { MelonLogger.Warning("Fling failed: " + e.Message); }
        }

        /// <summary>
        /// Returns the cached rigidbodies, refreshing them at most once a second; entries may turn
        /// null between scans and callers skip those.
        /// </summary>
        private Rigidbody[] GetBodyRbs(PhysicsRig rig)
        {
            if (Time.time > _nextBodyScan)
            {
                _nextBodyScan = Time.time + 1f;
                _bodyRbs = rig.GetComponentsInChildren<Rigidbody>().ToArray();
            }
            return _bodyRbs;
        }

        // Body forces (gravity, being punched) and the claws run in the
        // physics step, so the rig's own motion does not override them.
        public override void OnFixedUpdate()
        {
            // Claws are steered every physics step; gravity and boost forces are skipped when
            // gravity is normal and no boost is active.
            var rig = Player.PhysicsRig;
            if (rig == null) return;
            DriveClaw(_clawL);
            DriveClaw(_clawR);
            // The 0.999 threshold treats a gravity setting of 1 as normal despite float rounding.
            bool gravOn = _gravity < 0.999f;
            bool boosting = Time.time < _boostUntil;
            if (!gravOn && !boosting) return;

            // With gravity set to 30% and world gravity 9.81 m/s² down, each body gets 9.81 x 0.7
            // = 6.87 m/s² upward, leaving 30% of its weight.
            Vector3 lift = -Physics.gravity * (1f - _gravity);
            // The boost acceleration is velocity / 0.3 for 0.15 s, adding about half the velocity;
            // with the half added in OnRemoteFling the body gets roughly the full fling.
            Vector3 push = boosting ? _boostVelocity * (1f / 0.3f) : Vector3.zero;
            foreach (var rb in GetBodyRbs(rig))
            {
                if (rb == null || rb.isKinematic) continue;
                if (gravOn) rb.AddForce(lift, ForceMode.Acceleration);
                if (boosting) rb.AddForce(push, ForceMode.Acceleration);
            }
        }

        // --------------------------------------------------------------
        // Flap flight: a fast downward stroke of a hand lifts the body
        // --------------------------------------------------------------
        private float FlapStroke(Vector3 now, Vector3 prev, float dt, float bodyVy, ref float lastFlap)
        {
            // Hand vertical speed is measured relative to the body: a hand moving 0.03 m down in a
            // 1/90 s frame is -2.7 m/s, past -1.6, giving 2.7 x 0.8 = 2.16 m/s of lift, capped at
            // 4.
            float vy = (now.y - prev.y) / dt - bodyVy;
            if (vy > -FlapMinSpeed || Time.time - lastFlap < 0.12f) return 0f;
            lastFlap = Time.time;
            return Mathf.Min(-vy * FlapGain, FlapMaxLift);
        }

        private void FlapTick(PhysicsRig rig)
        {
            Vector3 left = rig.leftHand.transform.position;
            Vector3 right = rig.rightHand.transform.position;
            float dt = Time.deltaTime;
            if (_flap && _flapHavePrev && dt > 0f)
            {
                // The pelvis rigidbody's vertical speed stands for the body's speed; without one
                // it counts as 0.
                var pelvis = rig.m_pelvis != null ? rig.m_pelvis.GetComponent<Rigidbody>() : null;
                float vy = pelvis != null ? pelvis.velocity.y : 0f;
                if (vy < MaxRiseSpeed)
                {
                    float lift = FlapStroke(left, _flapPrevL, dt, vy, ref _lastFlapL)
                               + FlapStroke(right, _flapPrevR, dt, vy, ref _lastFlapR);
                    if (lift > 0f)
                    {
                        // The same upward velocity change goes to every non-kinematic body part,
                        // so the rig rises as a whole.
                        lift *= _flapPower;
                        foreach (var rb in GetBodyRbs(rig))
                            if (rb != null && !rb.isKinematic)
                                rb.AddForce(Vector3.up * lift, ForceMode.VelocityChange);
                    }
                }
            }
            // The previous positions are kept even while flap is off, so turning it on does not
            // read a huge first stroke.
            _flapPrevL = left;
            _flapPrevR = right;
            _flapHavePrev = true;
        }

        // --------------------------------------------------------------
        // Sword fist
        // --------------------------------------------------------------
        private List<CatItem> GetSwords()
        {
            // Items whose title contains "sword"; when there are none, every item tagged melee.
            EnsureCatalog();
            var list = _spawnItems.Where(i =>
                (i.Title ?? "").IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (list.Count == 0) list = _spawnItems.Where(i => i.Melee).ToList();
            return list;
        }

        private string CurrentSwordName()
        {
            var list = GetSwords();
            // The index only grows, so it is taken modulo the list length and stays valid if the
            // catalog changes size.
            return list.Count != 0 ? Trunc(list[_swordIdx % list.Count].Title, 20) : "none found";
        }

        /// <summary>
        /// Looks for a parameterless float method with "grip" in its name; if none, the method
        /// result is null and a readable float property with "grip" is returned through prop.
        /// </summary>
        private static MethodInfo FindGrip(object controller, out PropertyInfo prop)
        {
            prop = null;
            if (controller == null) return null;
            var type = controller.GetType();
            var method = type.GetMethods(AnyMember).FirstOrDefault(x =>
                x.ReturnType == typeof(float) && x.GetParameters().Length == 0 && Has(x.Name, "grip"));
            if (method != null) return method;
            prop = type.GetProperties(AnyMember).FirstOrDefault(x =>
                x.PropertyType == typeof(float) && x.CanRead && x.GetIndexParameters().Length == 0 &&
                Has(x.Name, "grip"));
            return null;
        }

        /// <summary>
        /// Controller grip is preferred; when neither a method nor a property was found, or reading
        /// throws, finger curl is used, and -1 means the hand cannot be read.
        /// </summary>
        private float FistAmount(bool left)
        {
            if (!_gripSearched)
            {
                _gripSearched = true;
                _gripMethodL = FindGrip(Player.LeftController, out _gripPropL);
                _gripMethodR = FindGrip(Player.RightController, out _gripPropR);
            }
            object ctrl = left ? Player.LeftController : Player.RightController;
            var method = left ? _gripMethodL : _gripMethodR;
            var prop = left ? _gripPropL : _gripPropR;
            try
            {
                if (ctrl != null && method != null)
                {
                    _fistSource = "controller grip";
                    return (float)method.Invoke(ctrl, null);
                }
                if (ctrl != null && prop != null)
                {
                    _fistSource = "controller grip";
                    return (float)prop.GetValue(ctrl);
                }
            }
            catch { }
            return FingerCurl(left);
        }

        // How far the fingertips are curled in toward the hand, learnt
        // against the most open hand seen so far.
        private float FingerCurl(bool left)
        {
            // Averages the distance from each of four distal finger bones to the hand; with a
            // learnt open distance of 0.10 m, an average of 0.07 gives (1 - 0.7) / 0.4 = 0.75 and
            // 0.06 or less gives 1.
            var anim = GetAvatarAnimator();
            if (anim == null) return -1f;
            var hand = anim.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            if (hand == null) return -1f;
            HumanBodyBones[] tips = left
                ? new[] { HumanBodyBones.LeftIndexDistal, HumanBodyBones.LeftMiddleDistal,
                          HumanBodyBones.LeftRingDistal, HumanBodyBones.LeftLittleDistal }
                : new[] { HumanBodyBones.RightIndexDistal, HumanBodyBones.RightMiddleDistal,
                          HumanBodyBones.RightRingDistal, HumanBodyBones.RightLittleDistal };
            float sum = 0f;
            int count = 0;
            foreach (var bone in tips)
            {
                var t = anim.GetBoneTransform(bone);
                if (t == null) continue;
                sum += Vector3.Distance(t.position, hand.position);
                count++;
            }
            if (count == 0) return -1f;
            float avg = sum / count;
            // The learnt open distance shrinks by 0.05% per call unless a larger reading replaces
            // it, so one odd large value fades after about 1,400 calls.
            if (left) _openDistL = Mathf.Max(_openDistL * 0.9995f, avg);
            else _openDistR = Mathf.Max(_openDistR * 0.9995f, avg);
            float open = left ? _openDistL : _openDistR;
            _fistSource = "finger bones";
            return Mathf.Clamp01((1f - avg / open) / 0.4f);
        }

        /// <summary>
        /// True when any collider with a rigidbody that is not part of a rig lies within 0.13 m of
        /// the hand; the fist features do nothing then.
        /// </summary>
        private bool HoldingSomething(Vector3 handPos)
        {
            foreach (var col in Physics.OverlapSphere(handPos, 0.13f))
                if (col.attachedRigidbody != null && col.GetComponentInParent<RigManager>() == null)
                    return true;
            return false;
        }

        private void SetSwordInfo(string text)
        {
            _swordInfo = "Sword fist: " + text;
            if (_infoSword != null) _infoSword.text = _swordInfo;
        }

        /// <summary>
        /// Spawns the chosen sword 0.35 m beyond the hand along the line from the head through the
        /// hand, and queues it to be launched once it appears.
        /// </summary>
        private void ShootSword(Transform hand)
        {
            var head = Player.Head;
            if (head == null) return;
            var swords = GetSwords();
            if (swords.Count == 0)
            {
                SetSwordInfo("no sword found in your game");
                return;
            }
            var item = swords[_swordIdx % swords.Count];
            Vector3 dir = (hand.position - head.position).normalized;
            Vector3 pos = hand.position + dir * 0.35f;
            Quaternion rot = Quaternion.LookRotation(dir);
            // IDs of the bodies already within 1 m, so ProcessLaunches can tell the new sword
            // apart from them.
            var before = new HashSet<int>();
            foreach (var col in Physics.OverlapSphere(pos, 1f))
            {
                var rb = col.attachedRigidbody;
                if (rb != null) before.Add(rb.GetInstanceID());
            }
            string why;
            // The networked spawn is tried first; when it fails the item is spawned locally and
            // the reason is shown unless it is "offline".
            bool synced = FusionBridge.TrySpawnNetworked(item.Barcode, pos, rot, out why);
            if (!synced) HelperMethods.SpawnCrate(item.Barcode, pos, rot, Vector3.one, false, null, null);
            // At most 8 launches wait at once; a shot beyond that still spawns but is not
            // launched.
            if (_launches.Count < 8)
                _launches.Add(new PendingLaunch
                {
                    Pos = pos, Vel = dir * SwordSpeed * _flingPower, Before = before,
                    Due = Time.time + 0.2f, Expire = Time.time + 2f
                });
            _lastSword = Time.time;
            SetSwordInfo(Trunc(item.Title, 16) +
                         (synced ? " (synced)" : why == "offline" ? "" : " - LOCAL ONLY: " + Trunc(why, 14)) +
                         " via " + _fistSource);
        }

        // A spawned item appears a moment later: find the new body near the
        // spawn point and send it flying.
        private void ProcessLaunches()
        {
            // Walks backwards because entries are removed inside the loop.
            for (int i = _launches.Count - 1; i >= 0; i--)
            {
                var launch = _launches[i];
                if (Time.time > launch.Expire) { _launches.RemoveAt(i); continue; }
                if (Time.time < launch.Due) continue;
                Rigidbody best = null;
                float bestDist = float.MaxValue;
                foreach (var col in Physics.OverlapSphere(launch.Pos, 1f))
                {
                    var rb = col.attachedRigidbody;
                    if (rb == null || rb.isKinematic || launch.Before.Contains(rb.GetInstanceID()) ||
                        col.GetComponentInParent<RigManager>() != null) continue;
                    float d = (rb.worldCenterOfMass - launch.Pos).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; best = rb; }
                }
                // No new body yet: try again next frame until the launch expires.
                if (best == null) continue;
                best.velocity = launch.Vel;
                _launches.RemoveAt(i);
            }
        }

        private void SwordTick(PhysicsRig rig)
        {
            ProcessLaunches();
            // Clearing the flags means a fist held while the feature was off counts as new when it
            // is turned back on.
            if (!_swordFist)
            {
                _fistL = false;
                _fistR = false;
                return;
            }
            SwordHand(true, rig.leftHand.transform);
            SwordHand(false, rig.rightHand.transform);
        }

        private void SwordHand(bool left, Transform hand)
        {
            float amount = FistAmount(left);
            if (amount < 0f)
            {
                SetSwordInfo("cannot read your hand (no grip or finger data)");
                return;
            }
            bool fist = amount >= SwordFistThreshold;
            bool wasFist = left ? _fistL : _fistR;
            if (left) _fistL = fist; else _fistR = fist;
            if (!fist) return;
            // A held fist fires again every 0.6 s, a freshly closed fist can fire after 0.25 s,
            // and nothing fires while the hand is holding something.
            if (wasFist && Time.time - _lastSword < SwordRepeat) return;
            if (Time.time - _lastSword < 0.25f) return;
            if (HoldingSomething(hand.position)) return;
            ShootSword(hand);
        }

        // --------------------------------------------------------------
        // Bulk spawning
        // --------------------------------------------------------------
        private int Amount
        {
            // Number of items the spawn buttons place at once.
            get { return AmountSteps[_amountIdx]; }
        }

        /// <summary>
        /// InLobby returns a text whose value "no" means not in a lobby.
        /// </summary>
        private static bool InFusionLobby()
        {
            return FusionBridge.IsLoaded && FusionBridge.InLobby() != "no";
        }

        /// <summary>
        /// One item is spawned at once; larger amounts become a job that SpawnJobTick places over
        /// several frames.
        /// </summary>
        private void StartSpawnJob(CatItem item)
        {
            var head = Player.Head;
            if (head == null) return;
            int wanted = Amount;
            if (wanted == 1)
            {
                SpawnCrateAt(item.Barcode, item.Title);
                return;
            }
            bool online = InFusionLobby();
            // Asking for 1000 in a lobby gives 25 and marks the job capped; offline on Android it
            // gives 100.
            int total = online ? Math.Min(wanted, OnlineMaxPerPress) : Math.Min(wanted, MaxOfflineSpawn);
            Vector3 fwd = head.forward;
            fwd.y = 0f;
            // Looking straight up or down leaves almost no flat forward direction, so world
            // forward is used.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            // The grid starts 1.5 m ahead of the head and 0.3 m below it.
            _job = new SpawnJob
            {
                Item = item, Total = total, Online = online, Capped = total < wanted, Next = 0f,
                Origin = head.position + fwd * 1.5f + Vector3.down * 0.3f,
                Right = Vector3.Cross(Vector3.up, fwd), Forward = fwd
            };
            Say("Spawning " + total + (_job.Capped ? " (limit)" : "") + ": " + Trunc(item.Title, 14));
        }

        private void StopSpawnJob()
        {
            _job = null;
            Say("Stopped spawning");
        }

        // Items go into a grid of 10 x 10 x 10 in front of the player
        private void SpawnJobTick()
        {
            // Places up to 8 items per tick offline or 1 in a lobby, with ticks at least 0.05 s or
            // 0.15 s apart.
            var job = _job;
            if (job == null || Time.time < job.Next) return;
            int perTick = job.Online ? 1 : 8;
            for (int n = 0; n < perTick && job.Done < job.Total; n++)
            {
                // Item 123 goes to column 3 - 4.5 = -1.5, layer 12 % 10 = 2 and depth 1, which is
                // 0.45 m left, 0.6 m up and 0.3 m forward from the origin at 0.3 m spacing.
                int idx = job.Done++;
                float x = idx % 10 - 4.5f;
                float y = idx / 10 % 10;
                float z = idx / 100;
                Vector3 pos = job.Origin + job.Right * x * 0.3f + Vector3.up * y * 0.3f + job.Forward * z * 0.3f;
                try
                {
                    string why;
                    // In a lobby a failed networked spawn falls back to a local one.
                    if (!job.Online || !FusionBridge.TrySpawnNetworked(job.Item.Barcode, pos, Quaternion.identity, out why))
                        HelperMethods.SpawnCrate(job.Item.Barcode, pos, Quaternion.identity, Vector3.one, false, null, null);
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Bulk spawn failed: " + e.Message);
                    _job = null;
                    Say("Spawning stopped (error)");
                    return;
                }
            }
            // Offline this allows at most 160 items a second, online at most about 7, and never
            // more than one tick per frame.
            job.Next = Time.time + (job.Online ? 0.15f : 0.05f);
            if (job.Done >= job.Total)
            {
                Say("Spawned " + job.Total + (job.Capped ? " (limit)" : "") + ": " + Trunc(job.Item.Title, 14));
                _job = null;
                return;
            }
            Say("Spawning " + job.Done + "/" + job.Total);
        }

        // --------------------------------------------------------------
        // Claws: a blade held along the forearm while the fist is closed
        // --------------------------------------------------------------
        private List<CatItem> GetBlades()
        {
            // Items whose title contains any blade word; when there are none, every item tagged
            // melee.
            EnsureCatalog();
            string[] words = { "dagger", "knife", "sword", "blade", "katana", "machete", "saber", "sabre" };
            var list = _spawnItems.Where(i => words.Any(w =>
                (i.Title ?? "").IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            if (list.Count == 0) list = _spawnItems.Where(i => i.Melee).ToList();
            return list;
        }

        private string CurrentBladeName()
        {
            var list = GetBlades();
            return list.Count != 0 ? Trunc(list[_bladeIdx % list.Count].Title, 20) : "none found";
        }

        private string ClawHandName()
        {
            // Label for _clawHands 0, 1 and 2.
            return _clawHands == 0 ? "both" : _clawHands == 1 ? "left" : "right";
        }

        private void SetClawInfo(string text)
        {
            _clawInfo = "Claws: " + text;
            if (_infoClaw != null) _infoClaw.text = _clawInfo;
        }

        /// <summary>
        /// Uses the avatar's elbow-to-wrist direction and puts handPos at the wrist; without those
        /// bones it uses the hand's offset from its parent, or the hand's forward axis when that
        /// offset is zero.
        /// </summary>
        private Vector3 ForearmDir(bool left, Transform hand, out Vector3 handPos)
        {
            handPos = hand.position;
            var anim = GetAvatarAnimator();
            if (anim != null)
            {
                var wrist = anim.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
                var elbow = anim.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
                if (wrist != null && elbow != null && (wrist.position - elbow.position).sqrMagnitude > 1e-6f)
                {
                    handPos = wrist.position;
                    return (wrist.position - elbow.position).normalized;
                }
            }
            Vector3 dir = hand.parent != null ? hand.position - hand.parent.position : hand.forward;
            if (dir.sqrMagnitude < 1e-6f) dir = hand.forward;
            return dir.normalized;
        }

        // Finds the long axis of a blade's meshes and which end is the hilt.
        private static bool BladeShape(GameObject go, out Vector3 axisLocal, out Vector3 hiltLocal)
        {
            // Takes the eight corners of every mesh's bounds into the root's local space and
            // builds one box; the longest side is the blade axis, pointing toward the side of the
            // origin where the box centre lies, and the hilt is the box face at the other end.
            axisLocal = Vector3.up;
            hiltLocal = Vector3.zero;
            var root = go.transform;
            bool any = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>())
            {
                var mesh = mf.sharedMesh;
                if (mesh == null) continue;
                Bounds b = mesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of the corner number choose the minus or plus side on x, y
                    // and z.
                    Vector3 local = b.center + Vector3.Scale(b.extents, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    // Mesh-local corners go to world space through the mesh's own transform, then
                    // into the root's local space.
                    Vector3 p = root.InverseTransformPoint(mf.transform.TransformPoint(local));
                    if (!any) { min = p; max = p; any = true; }
                    else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                }
            }
            if (!any) return false;
            Vector3 size = max - min;
            // Ties favour x, then y; a box 0.05 x 0.8 x 0.1 picks y.
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            Vector3 center = (min + max) * 0.5f;
            // With y from -0.1 to 0.7 the centre is 0.3, more than 5% of 0.8, so the axis is +y
            // and the hilt sits at y = -0.1; a centre within 5% of the origin keeps +.
            float sign = Mathf.Abs(center[axis]) > 0.05f * size[axis] ? Mathf.Sign(center[axis]) : 1f;
            axisLocal = Vector3.zero;
            axisLocal[axis] = sign;
            Vector3 hilt = center;
            hilt[axis] = sign > 0f ? min[axis] : max[axis];
            hiltLocal = hilt;
            return true;
        }

        /// <summary>
        /// Returns the object to its pool through a parameterless Despawn when the pooled component
        /// exists; otherwise, or after an exception, the object is destroyed, and the result says
        /// whether the pool took it.
        /// </summary>
        private bool DespawnObject(GameObject go)
        {
            try
            {
                if (_pooleeType == null) _pooleeType = FindGameType("Poolee");
                if (_pooleeType != null)
                {
                    var comp = go.GetComponentInParent(Il2CppType.From(_pooleeType));
                    var despawn = _pooleeType.GetMethods(AnyMember).FirstOrDefault(x =>
                        x.Name == "Despawn" && x.GetParameters().Length == 0);
                    if (comp != null && despawn != null)
                    {
                        object poolee = typeof(Il2CppObjectBase).GetMethod("TryCast")
                            .MakeGenericMethod(_pooleeType).Invoke(comp, null);
                        if (poolee != null)
                        {
                            despawn.Invoke(poolee, null);
                            return true;
                        }
                    }
                }
            }
            catch (Exception e) { MelonLogger.Warning("Despawn failed: " + (e.InnerException ?? e).Message); }
            UnityEngine.Object.Destroy(go);
            return false;
        }

        /// <summary>
        /// Spawns the chosen blade 0.1 m past the wrist, pointing its up axis along the forearm,
        /// and marks the claw pending for TryAttachClaw.
        /// </summary>
        private void ExtendClaw(Claw c, Transform hand)
        {
            var blades = GetBlades();
            if (blades.Count == 0)
            {
                SetClawInfo("no blade found in your game");
                c.Fist = false;
                return;
            }
            var item = blades[_bladeIdx % blades.Count];
            Vector3 handPos;
            Vector3 dir = ForearmDir(c.Left, hand, out handPos);
            // The recorded IDs of existing bodies let TryAttachClaw skip everything that was
            // already there.
            Vector3 pos = handPos + dir * 0.1f;
            c.Before = new HashSet<int>();
            foreach (var col in Physics.OverlapSphere(pos, 1f))
            {
                var rb = col.attachedRigidbody;
                if (rb != null) c.Before.Add(rb.GetInstanceID());
            }
            string why;
            bool synced = FusionBridge.TrySpawnNetworked(item.Barcode, pos, Quaternion.FromToRotation(Vector3.up, dir), out why);
            if (!synced)
                HelperMethods.SpawnCrate(item.Barcode, pos, Quaternion.FromToRotation(Vector3.up, dir), Vector3.one, false, null, null);
            c.SpawnPos = pos;
            c.Pending = true;
            // The blade is searched for from 0.15 s after spawning and given up on after 2.5 s.
            c.Due = Time.time + 0.15f;
            c.Expire = Time.time + 2.5f;
            SetClawInfo(Trunc(item.Title, 16) +
                        (synced ? " (synced)" : why == "offline" ? "" : " - LOCAL ONLY: " + Trunc(why, 14)));
        }

        /// <summary>
        /// Adopts the nearest new non-kinematic body within 1 m of the spawn point as the blade and
        /// prepares it to be steered.
        /// </summary>
        private void TryAttachClaw(Claw c)
        {
            if (Time.time > c.Expire)
            {
                c.Pending = false;
                SetClawInfo("blade did not appear");
                return;
            }
            if (Time.time < c.Due) return;
            Rigidbody best = null;
            float bestDist = float.MaxValue;
            foreach (var col in Physics.OverlapSphere(c.SpawnPos, 1f))
            {
                var rb = col.attachedRigidbody;
                if (rb == null || rb.isKinematic || c.Before.Contains(rb.GetInstanceID()) ||
                    col.GetComponentInParent<RigManager>() != null) continue;
                float d = (rb.worldCenterOfMass - c.SpawnPos).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = rb; }
            }
            if (best == null) return;
            c.Body = best;
            c.Go = best.gameObject;
            c.Pending = false;
            // Gravity is turned off so DriveClaw's velocities alone hold the blade in place.
            best.useGravity = false;
            if (!BladeShape(c.Go, out c.AxisLocal, out c.HiltLocal))
            {
                c.AxisLocal = Vector3.up;
                c.HiltLocal = Vector3.zero;
            }
            // BladeShape works in the root's unscaled local units; multiplying by the world scale
            // gives the real offset, so with scale 2 a hilt at (0, -0.1, 0) becomes (0, -0.2, 0).
            c.HiltLocal = Vector3.Scale(c.HiltLocal, c.Go.transform.lossyScale);
            // The blade must not collide with the body holding it
            var rig = Player.PhysicsRig;
            if (rig != null)
            {
                // Every blade collider ignores every collider of the player's rig, which stops the
                // blade from pushing against the arm holding it.
                foreach (var bladeCol in c.Go.GetComponentsInChildren<Collider>())
                    foreach (var bodyCol in rig.GetComponentsInChildren<Collider>())
                        Physics.IgnoreCollision(bladeCol, bodyCol, true);
            }
        }

        /// <summary>
        /// Returns or destroys the blade and clears the claw; the info text changes only when a
        /// blade existed or was pending.
        /// </summary>
        private void RetractClaw(Claw c)
        {
            bool hadOne = c.Go != null || c.Pending;
            c.Pending = false;
            if (c.Go != null) DespawnObject(c.Go);
            c.Go = null;
            c.Body = null;
            c.Fist = false;
            if (hadOne) SetClawInfo("retracted");
        }

        /// <summary>
        /// Turns fist changes into extend and retract, finishes attaching a pending blade, and
        /// updates the target the blade is steered to.
        /// </summary>
        private void ClawHand(Claw c, Transform hand, bool allowed)
        {
            if (!allowed)
            {
                if (c.Go != null || c.Pending || c.Fist) RetractClaw(c);
                return;
            }
            float amount = FistAmount(c.Left);
            if (amount < 0f)
            {
                SetClawInfo("cannot read your hand (no grip or finger data)");
                return;
            }
            // A closed claw stays out until the amount drops below 0.6; an open one needs 0.9 to
            // come out.
            bool fist = c.Fist ? amount >= ClawIn : amount >= ClawOut;
            // Changes closer than 0.4 s to the last one are ignored.
            if (fist != c.Fist && Time.time - c.LastChange > 0.4f)
            {
                if (fist)
                {
                    // While the hand is holding something the fist is not recorded, so it is
                    // checked again on the next frame.
                    if (!HoldingSomething(hand.position))
                    {
                        c.Fist = true;
                        c.LastChange = Time.time;
                        ExtendClaw(c, hand);
                    }
                }
                else
                {
                    c.LastChange = Time.time;
                    RetractClaw(c);
                }
            }
            if (c.Pending) TryAttachClaw(c);
            // A fist whose blade never attached is cleared after 1 s so closing the hand again can
            // retry.
            if (c.Fist && !c.Pending && c.Body == null && Time.time - c.LastChange > 1f) c.Fist = false;
            if (c.Body != null)
            {
                Vector3 handPos;
                Vector3 dir = ForearmDir(c.Left, hand, out handPos);
                // The rotation maps the blade's local axis onto the forearm, and the position puts
                // the hilt 0.03 m beyond the wrist.
                Quaternion rot = Quaternion.FromToRotation(c.AxisLocal, dir);
                c.TargetRot = rot;
                c.TargetPos = handPos + dir * 0.03f - rot * c.HiltLocal;
            }
        }

        /// <summary>
        /// Setting 1 disables the right claw and 2 the left; turning claws off retracts both.
        /// </summary>
        private void ClawTick(PhysicsRig rig)
        {
            ClawHand(_clawL, rig.leftHand.transform, _claws && _clawHands != 2);
            ClawHand(_clawR, rig.rightHand.transform, _claws && _clawHands != 1);
        }

        // Moves the blade to its target with velocities, so it still hits things
        private void DriveClaw(Claw c)
        {
            // Sets the velocity that would reach the target in one physics step: 0.3 m away with a
            // 0.02 s step is 15 m/s, and speeds are capped at 60.
            var rb = c.Body;
            if (rb == null) return;
            float dt = Time.fixedDeltaTime;
            rb.velocity = Vector3.ClampMagnitude((c.TargetPos - rb.position) / dt, 60f);
            Quaternion delta = c.TargetRot * Quaternion.Inverse(rb.rotation);
            float angle;
            Vector3 axis;
            delta.ToAngleAxis(out angle, out axis);
            // ToAngleAxis gives 0 to 360 degrees, so larger angles are turned into the shorter way
            // around.
            if (angle > 180f) angle -= 360f;
            // A rotation already at its target gives an axis of zero or NaN, and no angular
            // velocity is set then.
            if (axis.sqrMagnitude > 1e-6f && !float.IsNaN(axis.x))
                rb.angularVelocity = Vector3.ClampMagnitude(axis * (angle * Mathf.Deg2Rad / dt), 60f);
        }

        // --------------------------------------------------------------
        // Void shooter
        // --------------------------------------------------------------
        private static bool Has(string name, string word)
        {
            // Case-insensitive substring test that treats a null name as empty.
            return (name ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Prefers a parameterless float method with "trigger" but not "grip" in its name, then
        /// such a float property, then a bool method with "trigger" or "primaryinteraction"; later
        /// outputs stay null once an earlier one is found.
        /// </summary>
        private static void FindTrigger(object controller, out MethodInfo floatM, out PropertyInfo floatP, out MethodInfo boolM)
        {
            floatM = null;
            floatP = null;
            boolM = null;
            if (controller == null) return;
            var type = controller.GetType();
            var methods = type.GetMethods(AnyMember).Where(x => x.GetParameters().Length == 0).ToList();
            floatM = methods.FirstOrDefault(x =>
                x.ReturnType == typeof(float) && Has(x.Name, "trigger") && !Has(x.Name, "grip"));
            if (floatM != null) return;
            floatP = type.GetProperties(AnyMember).FirstOrDefault(x =>
                x.PropertyType == typeof(float) && x.CanRead && x.GetIndexParameters().Length == 0 &&
                Has(x.Name, "trigger") && !Has(x.Name, "grip"));
            if (floatP != null) return;
            boolM = methods.FirstOrDefault(x =>
                x.ReturnType == typeof(bool) && (Has(x.Name, "trigger") || Has(x.Name, "primaryinteraction")));
        }

        /// <summary>
        /// Searches both controllers once, then reads whichever member was found; -1 means nothing
        /// could be read.
        /// </summary>
        private float TriggerAmount(bool left)
        {
            if (!_trigSearched)
            {
                _trigSearched = true;
                FindTrigger(Player.LeftController, out _trigFloatL, out _trigPropL, out _trigBoolL);
                FindTrigger(Player.RightController, out _trigFloatR, out _trigPropR, out _trigBoolR);
            }
            object ctrl = left ? Player.LeftController : Player.RightController;
            var floatM = left ? _trigFloatL : _trigFloatR;
            var floatP = left ? _trigPropL : _trigPropR;
            var boolM = left ? _trigBoolL : _trigBoolR;
            try
            {
                if (ctrl != null && floatM != null)
                {
                    _trigSource = floatM.Name;
                    return (float)floatM.Invoke(ctrl, null);
                }
                if (ctrl != null && floatP != null)
                {
                    _trigSource = floatP.Name;
                    return (float)floatP.GetValue(ctrl);
                }
                if (ctrl != null && boolM != null)
                {
                    _trigSource = boolM.Name;
                    return (bool)boolM.Invoke(ctrl, null) ? 1f : 0f;
                }
            }
            catch { }
            return -1f;
        }

        /// <summary>
        /// Items match on "projectile", "energy", or "void" or "null" together with "ball" or
        /// "orb"; a title "Void Energy Orb" scores 1 + 3 for void + 2 for energy = 6.
        /// </summary>
        private static int VoidScore(CatItem i)
        {
            string s = i.Title + " " + i.Barcode;
            bool match = Has(s, "projectile") || Has(s, "energy") ||
                         ((Has(s, "void") || Has(s, "null")) && (Has(s, "ball") || Has(s, "orb")));
            if (!match) return 0;
            int score = 1;
            if (Has(s, "projectile")) score += 3;
            if (Has(s, "void")) score += 3;
            if (Has(s, "energy")) score += 2;
            if (Has(s, "null")) score += 2;
            if (Has(s, "corrupt")) score += 2;
            return score;
        }

        /// <summary>
        /// Ranks normal and hidden spawnables together, keeps the 25 best by score then title, and
        /// logs each one so it can be found in the log.
        /// </summary>
        private List<CatItem> GetVoidCandidates()
        {
            EnsureCatalog();
            if (_voidCandidates != null) return _voidCandidates;
            _voidCandidates = _spawnItems.Concat(_hiddenItems)
                .Select(i => new KeyValuePair<int, CatItem>(VoidScore(i), i))
                .Where(k => k.Key > 0)
                .OrderByDescending(k => k.Key)
                .ThenBy(k => k.Value.Title ?? "")
                .Take(25)
                .Select(k => k.Value)
                .ToList();
            foreach (var item in _voidCandidates)
                MelonLogger.Msg("Void projectile candidate: " + item.Title + "  [" + item.Barcode + "]");
            if (_voidCandidates.Count == 0)
                MelonLogger.Warning("No Void Energy projectile candidates found in the game's spawnables.");
            return _voidCandidates;
        }

        private string CurrentVoidName()
        {
            var list = GetVoidCandidates();
            return list.Count != 0 ? Trunc(list[_voidIdx % list.Count].Title, 20) : "none found";
        }

        private void SetVoidInfo(string text)
        {
            _voidInfo = "Void: " + text;
            if (_infoVoid != null) _infoVoid.text = _voidInfo;
        }

        /// <summary>
        /// Identifies a collider by its rigidbody, or by its root object when it has none, so
        /// projectiles without physics bodies can still be told apart.
        /// </summary>
        private static int BodyId(Collider col)
        {
            var rb = col.attachedRigidbody;
            return rb != null ? rb.GetInstanceID() : col.transform.root.GetInstanceID();
        }

        /// <summary>
        /// Spawns the chosen projectile 0.3 m along the forearm and queues it to be launched when
        /// it appears.
        /// </summary>
        private void FireVoid(bool left, Transform hand)
        {
            var list = GetVoidCandidates();
            if (list.Count == 0)
            {
                SetVoidInfo("projectile not found in your game (see Latest.log)");
                return;
            }
            var item = list[_voidIdx % list.Count];
            Vector3 handPos;
            Vector3 dir = ForearmDir(left, hand, out handPos);
            Vector3 pos = handPos + dir * 0.3f;
            Quaternion rot = Quaternion.LookRotation(dir);
            var before = new HashSet<int>();
            foreach (var col in Physics.OverlapSphere(pos, 1.2f)) before.Add(BodyId(col));
            string why;
            bool synced = FusionBridge.TrySpawnNetworked(item.Barcode, pos, rot, out why);
            if (!synced) HelperMethods.SpawnCrate(item.Barcode, pos, rot, Vector3.one, false, null, null);
            if (_voidPending.Count < 8)
                _voidPending.Add(new VoidPending
                {
                    Pos = pos, Vel = dir * VoidSpeed * _flingPower, Before = before,
                    Due = Time.time + 0.15f, Expire = Time.time + 2.5f
                });
            _lastVoid = Time.time;
            SetVoidInfo(Trunc(item.Title, 18) +
                        (synced ? " (synced)" : why == "offline" ? "" : " - LOCAL ONLY: " + Trunc(why, 14)));
        }

        /// <summary>
        /// Adopts the nearest new object within 1.2 m of each due request, then moves kinematic or
        /// body-less projectiles along their velocity for up to 4 s.
        /// </summary>
        private void ProcessVoid()
        {
            for (int i = _voidPending.Count - 1; i >= 0; i--)
            {
                var p = _voidPending[i];
                if (Time.time > p.Expire) { _voidPending.RemoveAt(i); continue; }
                if (Time.time < p.Due) continue;
                Transform bestT = null;
                Rigidbody bestRb = null;
                float bestDist = float.MaxValue;
                foreach (var col in Physics.OverlapSphere(p.Pos, 1.2f))
                {
                    // Anything present before the shot or belonging to a rig is skipped.
                    if (p.Before.Contains(BodyId(col)) || col.GetComponentInParent<RigManager>() != null) continue;
                    var rb = col.attachedRigidbody;
                    var t = rb != null ? rb.transform : col.transform.root;
                    float d = (t.position - p.Pos).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; bestT = t; bestRb = rb; }
                }
                if (bestT == null) continue;
                _voidPending.RemoveAt(i);
                _voidFlying.Add(new VoidFlying { T = bestT, Rb = bestRb, Vel = p.Vel, Until = Time.time + 4f });
                // A physics projectile gets its velocity once with gravity off; kinematic ones are
                // moved each frame below.
                if (bestRb != null && !bestRb.isKinematic)
                {
                    bestRb.useGravity = false;
                    bestRb.velocity = p.Vel;
                }
            }

            // Projectiles without a physics body are moved by hand
            float dt = Time.deltaTime;
            for (int i = _voidFlying.Count - 1; i >= 0; i--)
            {
                var f = _voidFlying[i];
                if (f.T == null || Time.time > f.Until) { _voidFlying.RemoveAt(i); continue; }
                if (f.Rb == null || f.Rb.isKinematic) f.T.position = f.T.position + f.Vel * dt;
            }
        }

        /// <summary>
        /// Fires on a pull of 0.8 or more; a bool trigger reads as 0 or 1.
        /// </summary>
        private void VoidHand(bool left, Transform hand)
        {
            float amount = TriggerAmount(left);
            if (amount < 0f)
            {
                SetVoidInfo("cannot read your trigger");
                return;
            }
            bool pulled = amount >= 0.8f;
            bool wasPulled = left ? _voidTrigL : _voidTrigR;
            if (left) _voidTrigL = pulled; else _voidTrigR = pulled;
            if (!pulled) return;
            // A held trigger repeats every 0.5 s, a new pull may fire after 0.25 s, and nothing
            // fires while the hand holds something.
            if (wasPulled && Time.time - _lastVoid < VoidRepeat) return;
            if (Time.time - _lastVoid < 0.25f) return;
            if (HoldingSomething(hand.position)) return;
            FireVoid(left, hand);
        }

        private void VoidTick(PhysicsRig rig)
        {
            ProcessVoid();
            if (!_void)
            {
                _voidTrigL = false;
                _voidTrigR = false;
                return;
            }
            VoidHand(true, rig.leftHand.transform);
            VoidHand(false, rig.rightHand.transform);
        }

        // --------------------------------------------------------------
        // Pee: a stream of small drops, shared with other players
        // --------------------------------------------------------------
        private int ReadBButton()
        {
            // Searches the right controller once for a bool method, then a bool property, whose
            // name contains one of the words, and logs what was found.
            if (!_peeSearched)
            {
                _peeSearched = true;
                var type = Player.RightController != null ? Player.RightController.GetType() : null;
                string[] words = { "bbutton", "secondaryinteraction", "secondary" };
                if (type != null)
                {
                    _peeBtnMethod = type.GetMethods(AnyMember).FirstOrDefault(x =>
                        x.ReturnType == typeof(bool) && x.GetParameters().Length == 0 &&
                        words.Any(w => Has(x.Name, w)));
                    if (_peeBtnMethod == null)
                        _peeBtnProp = type.GetProperties(AnyMember).FirstOrDefault(x =>
                            x.PropertyType == typeof(bool) && x.CanRead && x.GetIndexParameters().Length == 0 &&
                            words.Any(w => Has(x.Name, w)));
                }
                MelonLogger.Msg("B button read through: " +
                    (_peeBtnMethod != null ? _peeBtnMethod.Name : _peeBtnProp != null ? _peeBtnProp.Name : "nothing found"));
            }
            object ctrl = Player.RightController;
            try
            {
                if (ctrl != null && _peeBtnMethod != null) return (bool)_peeBtnMethod.Invoke(ctrl, null) ? 1 : 0;
                if (ctrl != null && _peeBtnProp != null) return (bool)_peeBtnProp.GetValue(ctrl) ? 1 : 0;
            }
            catch { }
            // -1 means the button cannot be read; PeeTick then turns the feature off.
            return -1;
        }

        /// <summary>
        /// Returns a free drop from the pool or a new one, or null when 120 exist and all are in
        /// flight.
        /// </summary>
        private Drop GetDrop()
        {
            for (int i = _drops.Count - 1; i >= 0; i--)
                if (_drops[i].Go == null) _drops.RemoveAt(i);
            foreach (var d in _drops)
                if (!d.Alive) return d;
            if (_drops.Count >= MaxDrops) return null;

            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var col = go.GetComponent<Collider>();
            // The collider is removed so drops neither push objects nor stop their own raycasts.
            if (col != null) UnityEngine.Object.Destroy(col);
            go.transform.localScale = new Vector3(0.025f, 0.04f, 0.025f);
            try
            {
                var rend = go.GetComponent<Renderer>();
                if (rend != null) rend.material.color = new Color(0.95f, 0.85f, 0.2f, 1f);
            }
            catch { }
            go.SetActive(false);
            var drop = new Drop { Go = go };
            _drops.Add(drop);
            return drop;
        }

        /// <summary>
        /// Jitters each drop's velocity by up to 0.15 m/s so the stream spreads.
        /// </summary>
        private void EmitDrop(Vector3 pos, Vector3 vel)
        {
            var d = GetDrop();
            if (d == null) return;
            d.Go.transform.position = pos;
            d.Vel = vel + UnityEngine.Random.insideUnitSphere * 0.15f;
            d.Born = Time.time;
            d.Alive = true;
            d.Go.SetActive(true);
        }

        /// <summary>
        /// Moves each live drop with gravity and raycasts along its step; a drop that would hit
        /// something, or is older than 1.5 s, is hidden and freed.
        /// </summary>
        private void UpdateDrops()
        {
            float dt = Time.deltaTime;
            foreach (var d in _drops)
            {
                if (!d.Alive) continue;
                if (d.Go == null || Time.time - d.Born > DropLife)
                {
                    if (d.Go != null) d.Go.SetActive(false);
                    d.Alive = false;
                    continue;
                }
                d.Vel = d.Vel + Vector3.down * 9.8f * dt;
                Vector3 step = d.Vel * dt;
                Vector3 pos = d.Go.transform.position;
                float len = step.magnitude;
                RaycastHit hit;
                if (len > 1e-5f && Physics.Raycast(pos, step / len, out hit, len))
                {
                    d.Go.SetActive(false);
                    d.Alive = false;
                }
                else d.Go.transform.position = pos + step;
            }
        }

        /// <summary>
        /// Emits up to 3 drops per frame per remote stream at 40 drops a second and drops streams
        /// whose time has run out.
        /// </summary>
        private void EmitRemotePee()
        {
            if (_peeSources.Count == 0) return;
            List<string> stale = null;
            foreach (var kv in _peeSources)
            {
                var src = kv.Value;
                if (Time.time > src.Until)
                {
                    if (stale == null) stale = new List<string>();
                    stale.Add(kv.Key);
                    continue;
                }
                int n = 0;
                while (Time.time >= src.NextEmit && n++ < 3)
                {
                    EmitDrop(src.Pos, src.Vel);
                    src.NextEmit += PeeRate;
                }
                // A stream more than 0.2 s behind restarts from now instead of emitting the
                // backlog.
                if (src.NextEmit < Time.time - PeeSendEvery) src.NextEmit = Time.time;
            }
            // Keys are removed after the loop because a dictionary cannot change while it is being
            // enumerated.
            if (stale != null)
                foreach (var key in stale) _peeSources.Remove(key);
        }

        /// <summary>
        /// Drops are updated and remote streams drawn even with the local stream off, so other
        /// players' streams still show.
        /// </summary>
        private void PeeTick(PhysicsRig rig)
        {
            UpdateDrops();
            EmitRemotePee();
            if (!_pee) return;
            int button = ReadBButton();
            if (button < 0)
            {
                Say("Pee: cannot read the B button");
                _pee = false;
                // The Player page is rebuilt so its pill shows the stream as off.
                if (_page == "player" && _root != null) PlayerPage();
                return;
            }
            if (button == 0) return;
            var pelvis = rig.m_pelvis;
            var head = Player.Head;
            if (pelvis == null || head == null) return;
            Vector3 fwd = head.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            // The stream starts 0.18 m ahead of and 0.05 m below the pelvis, heading 1.8 m/s
            // forward and 0.8 m/s up.
            Vector3 pos = pelvis.position + fwd * 0.18f + Vector3.down * 0.05f;
            Vector3 vel = fwd * 1.8f + Vector3.up * 0.8f;
            if (_nextPeeEmit < Time.time - PeeSendEvery) _nextPeeEmit = Time.time;
            int n = 0;
            while (Time.time >= _nextPeeEmit && n++ < 3)
            {
                EmitDrop(pos, vel);
                _nextPeeEmit += PeeRate;
            }
            // The stream is broadcast at most every 0.2 s while the button is held.
            if (FlingBroadcast != null && Time.time >= _nextPeeSend)
            {
                _nextPeeSend = Time.time + PeeSendEvery;
                try
                {
                    FlingBroadcast(pos, vel, 4);
                    _flingSent++;
                }
                catch (Exception e) { MelonLogger.Warning("Stream send failed: " + e.Message); }
            }
        }

        // --------------------------------------------------------------
        // Startup and Fusion
        // --------------------------------------------------------------
        public override void OnInitializeMelon()
        {
            // Loads the saved theme before anything is built, then tries to register the Fusion
            // module.
            try
            {
                var category = MelonPreferences.CreateCategory("ModMenu");
                _themePref = category.CreateEntry("Theme", 0);
                _themeIdx = Mathf.Clamp(_themePref.Value, 0, ThemeNames.Length - 1);
                ApplyThemeColors(_themeIdx);
            }
            catch (Exception e) { MelonLogger.Warning("Could not load theme: " + e.Message); }
            TryRegisterFusion();
        }

        private static void LoadFusionModule()
        {
            FusionSync.Register();
        }

        /// <summary>
        /// Without LabFusion the status says so and registration is not attempted; a failure keeps
        /// the first error for the Online page.
        /// </summary>
        private void TryRegisterFusion()
        {
            if (_fusionRegistered) return;
            if (!FusionBridge.IsLoaded)
            {
                _fusionStatus = "LabFusion not found";
                return;
            }
            try
            {
                LoadFusionModule();
                _fusionRegistered = true;
                _fusionStatus = "module registered";
                MelonLogger.Msg("Fusion sync registered.");
            }
            catch (Exception e)
            {
                _fusionStatus = "error: " + Trunc((e.InnerException ?? e).Message, 34);
                MelonLogger.Warning("Fusion sync failed to register: " + e);
            }
        }

        /// <summary>
        /// Uses the pelvis position, or 0.7 m above the rig root when there is no pelvis.
        /// </summary>
        private static Vector3 BodyCenter(RigManager rm)
        {
            var rig = rm.physicsRig;
            if (rig != null && rig.m_pelvis != null) return rig.m_pelvis.position;
            return rm.transform.position + Vector3.up * 0.7f;
        }

        /// <summary>
        /// Up to 8 more attempts, 5 s apart, while registration has not succeeded.
        /// </summary>
        private void RetryFusion()
        {
            if (_fusionRegistered || _fusionTries >= 8 || Time.time < _nextFusionTry) return;
            _nextFusionTry = Time.time + 5f;
            _fusionTries++;
            TryRegisterFusion();
        }

        private void Say(string msg)
        {
            if (_status != null) _status.text = msg;
        }

        /// <summary>
        /// Shortens to n characters including the ellipsis, so "Long sword name" with n 8 becomes
        /// "Long sw…"; null or empty gives "?".
        /// </summary>
        private static string Trunc(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "?";
            return s.Length > n ? s.Substring(0, n - 1) + "…" : s;
        }

        /// <summary>
        /// Every tick below needs the physics rig, so nothing runs while it is missing; the menu is
        /// handled last, after the feature ticks.
        /// </summary>
        public override void OnUpdate()
        {
            RetryFusion();
            // Shows text left by OnRemoteFling on this frame.
            if (_pendingSay != null) { Say(_pendingSay); _pendingSay = null; }

            var rig = Player.PhysicsRig;
            if (rig == null) return;

            GodTick();

            // Infinite ammo
            AmmoTick(rig);

            // Punch fling: the hands throw people
            PunchTick(rig);
            FlapTick(rig);

            // Sword fist
            SwordTick(rig);

            // Claws
            ClawTick(rig);

            // Void shooter
            VoidTick(rig);

            // Pee
            PeeTick(rig);

            SpawnJobTick();

            // A destroyed canvas compares equal to null, so the menu is marked closed and
            // reopening builds a new one.
            if (_open && _root == null) _open = false;

            DetectWristTap(rig);
            if (_open) { FollowHead(); PokeButtons(rig); }
            if (_fly) DoFly(rig);
        }

        // --------------------------------------------------------------
        // Open or close the menu when the hands touch twice
        // --------------------------------------------------------------
        private void DetectWristTap(PhysicsRig rig)
        {
            // Only the moment the hands come together counts; two such moments within 0.6 s toggle
            // the menu.
            bool t = Vector3.Distance(rig.leftHand.transform.position,
                                      rig.rightHand.transform.position) < TogetherDist;
            if (t && !_together)
            {
                if (Time.time - _lastTap < DoubleTapWindow)
                {
                    Toggle();
                    // Resetting the tap time means a third touch starts a new pair instead of
                    // toggling again.
                    _lastTap = -10f;
                }
                else _lastTap = Time.time;
            }
            _together = t;
        }

        /// <summary>
        /// Opening always starts on the home page and disarms pressing so the closing tap cannot
        /// click a button.
        /// </summary>
        private void Toggle()
        {
            _open = !_open;
            if (_open)
            {
                if (_root == null) BuildRoot();
                ShowPage("home");
                _root.SetActive(true);
                Place();
                _openedAt = Time.time;
                _armed = false;
                _tipReported = false;
                return;
            }
            if (_root != null) _root.SetActive(false);
            HideTipDots();
        }

        /// <summary>
        /// Puts the menu 0.45 m in front of the head and 0.05 m lower, with its forward axis
        /// pointing away from the head.
        /// </summary>
        private void Place()
        {
            var head = Player.Head; if (head == null) return;
            Vector3 pos = head.position + head.forward * 0.45f + Vector3.down * 0.05f;
            _root.transform.position = pos;
            _root.transform.rotation = Quaternion.LookRotation(pos - head.position);
        }

        /// <summary>
        /// Each frame covers 5 x deltaTime of the remaining distance, about 5.6% at 90 frames a
        /// second, so the menu trails the head smoothly.
        /// </summary>
        private void FollowHead()
        {
            if (_freeze || !_followHead) return;
            var head = Player.Head; if (head == null) return;
            Vector3 target = head.position + head.forward * 0.45f + Vector3.down * 0.05f;
            _root.transform.position = Vector3.Lerp(_root.transform.position, target, Time.deltaTime * 5f);
            // The rotation is taken from where the menu actually is, so it keeps facing away from
            // the head while trailing.
            Quaternion look = Quaternion.LookRotation(_root.transform.position - head.position);
            _root.transform.rotation = Quaternion.Slerp(_root.transform.rotation, look, Time.deltaTime * 8f);
        }

        // --------------------------------------------------------------
        // UI helpers
        // --------------------------------------------------------------
        // Arial may be missing from the built-in resources, so each lookup
        // is guarded and falls back to LegacyRuntime.
        private Font GetFont()
        {
            Font f = null;
            try { f = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
            catch { }
            if (f == null)
            {
                try { f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
                catch { }
            }
            return f;
        }

        // A soft rounded square, generated once and used for every panel in the
        // menu (with a 9-slice border, so the frame stays a frame).
        private Sprite MakeRound(int size, int radius)
        {
            // Only cosmetic (rounded corners). If the engine refuses any of the
            // texture calls, fall back to plain square panels instead of
            // killing the whole menu build.
            try
            {
                // Each pixel's alpha comes from its distance to the inner square inset by the
                // radius; with size 48 and radius 12 the corner pixel is 16.3 away and
                // transparent, inner pixels are opaque, and the edge fades over one pixel.
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        float px = x + 0.5f, py = y + 0.5f;
                        float cx = Mathf.Clamp(px, radius, size - radius);
                        float cy = Mathf.Clamp(py, radius, size - radius);
                        float dx = px - cx, dy = py - cy;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        float a = Mathf.Clamp01(radius + 0.5f - d);
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                    }
                tex.Apply();
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.HideAndDontSave;

                // The 9-slice border of radius + 2 keeps the rounded corners from stretching when
                // panels are resized.
                float border = radius + 2;
                var sp = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f,
                    0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
                sp.hideFlags = HideFlags.HideAndDontSave;
                return sp;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Rounded sprite failed, using square panels: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A panel centred at (x, y) in its parent; ppm below 1 draws the sliced corners larger,
        /// which the frame and fill use to look rounder.
        /// </summary>
        private Image AddPanel(Transform parent, string name, float x, float y, float w, float h,
                               Color col, float ppm = 1f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, y);
            var img = go.AddComponent<Image>();
            if (_round != null)
            {
                img.sprite = _round;
                img.type = Image.Type.Sliced;
                img.pixelsPerUnitMultiplier = ppm;
            }
            img.color = col;
            return img;
        }

        /// <summary>
        /// The label's rectangle is centred at (x, y); text is aligned inside it by anchor.
        /// </summary>
        private Text AddLabel(Transform parent, string content, float x, float y, float w, float h,
                              int size, TextAnchor anchor, Color col, bool bold = false)
        {
            var go = new GameObject("Label");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, y);
            var t = go.AddComponent<Text>();
            t.font = GetFont();   // may be null; Text then uses the engine default
            t.text = content;
            t.fontSize = size;
            t.alignment = anchor;
            t.color = col;
            if (bold) t.fontStyle = FontStyle.Bold;
            return t;
        }

        /// <summary>
        /// The label is inset by the hit padding on both sides: a 392-wide row gets 392 - 20 - 4 =
        /// 368 units of text, never less than 30.
        /// </summary>
        private Btn AddButton(string label, float x, float y, float w, float h,
                              Color baseCol, Color textCol, int size, TextAnchor anchor,
                              Action<Text> click)
        {
            var img = AddPanel(_content.transform, "Btn", x, y, w, h, baseCol);
            var txt = AddLabel(img.transform, label, 0f, 0f, Mathf.Max(w - 2 * HitPad - 4f, 30f),
                               h, size, anchor, textCol);
            // A lighter version of the same colour for hover
            Color hover = Color.Lerp(baseCol, Color.white, 0.35f);
            // Hover is 35% closer to white and 0.2 more opaque, capped at 1.
            hover.a = Mathf.Min(1f, baseCol.a + 0.2f);
            var b = new Btn { Rt = img.rectTransform, Img = img, Txt = txt,
                              Act = click, Base = baseCol, Hover = hover, TextBase = textCol };
            _buttons.Add(b);
            return b;
        }

        /// <summary>
        /// A row button with an ON or OFF pill at its right; the pill is drawn from get() at build
        /// time and refreshed after each click unless after rebuilds the page instead.
        /// </summary>
        private void AddToggle(float y, string label, Func<bool> get, Action set, Action after = null)
        {
            var b = AddButton(label, 0, y, RowW, RowH, RowCol, Color.white, 19, TextAnchor.MiddleLeft, null);
            var pill = AddPanel(b.Rt, "Pill", 148, 0, 70, 26, get() ? WhiteCol : PillOff);
            var pt = AddLabel(pill.transform, get() ? "ON" : "OFF", 0, 0, 70, 26, 15,
                              TextAnchor.MiddleCenter, get() ? DarkCol : SoftCol, true);

            Action refresh = () =>
            {
                bool on = get();
                pill.color = on ? WhiteCol : PillOff;
                pt.text = on ? "ON" : "OFF";
                pt.color = on ? DarkCol : SoftCol;
            };
            // The click runs the setting first, then refreshes the pill from
            // the setting itself (or runs "after" instead)
            b.Act = _ =>
            {
                set();
                if (after != null) after();
                else refresh();
            };
        }

        /// <summary>
        /// The row and value label are not buttons; only - and + are, and each calls its action and
        /// then reads the value again.
        /// </summary>
        private void AddStepper(float y, string label, Func<string> value, Action dec, Action inc)
        {
            AddPanel(_content.transform, "Row", 0, y, RowW, RowH, RowCol);
            AddLabel(_content.transform, label, -60f, y, 220f, RowH, 19, TextAnchor.MiddleLeft, Color.white);
            var val = AddLabel(_content.transform, value(), 112, y, 56, RowH, 17, TextAnchor.MiddleCenter, SoftCol, true);
            AddButton("-", 62, y, 46, 38, TabOff, Color.white, 26, TextAnchor.MiddleCenter, _ =>
            {
                dec();
                val.text = value();
            });
            AddButton("+", 162, y, 46, 38, TabOff, Color.white, 24, TextAnchor.MiddleCenter, _ =>
            {
                inc();
                val.text = value();
            });
        }

        // --------------------------------------------------------------
        // Pages
        // --------------------------------------------------------------
        private void BuildRoot()
        {
            // The rounded sprite is made once; if making it failed it stays null and panels are
            // square.
            if (_round == null) _round = MakeRound(48, 12);

            _root = new GameObject("ModMenuCanvas");
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            var crt = _root.GetComponent<RectTransform>();
            crt.sizeDelta = new Vector2(440f, 600f);
            _root.transform.localScale = Vector3.one * CanvasScale * _menuScale;

            // Thin border: the fill Panel is inset 2px, leaving a ~2px frame of this rounded shape behind it.
            var frame = _root.AddComponent<Image>();
            if (_round != null)
            {
                frame.sprite = _round;
                frame.type = Image.Type.Sliced;
                frame.pixelsPerUnitMultiplier = 0.5f;
            }
            frame.color = Border;
            // The fill is 4 units smaller than the 440 x 600 canvas, leaving a 2-unit frame of the
            // border colour.
            var fill = AddPanel(_root.transform, "Fill", 0f, 0f, 436f, 596f, FillCol, 0.5f);

            // The colour theme picture, drawn behind the buttons so the menu
            // still reads. Dimmed, so it does not fight the buttons.
            var picSprite = GetThemeSprite(_themeIdx);
            // The picture is added after the fill and before any page content, so it is drawn over
            // the fill and under the labels and buttons.
            if (picSprite != null)
            {
                var pic = new GameObject("Picture");
                pic.transform.SetParent(_root.transform, false);
                var prt = pic.AddComponent<RectTransform>();
                prt.sizeDelta = new Vector2(436f, 596f);
                var img = pic.AddComponent<Image>();
                img.sprite = picSprite;
                img.type = Image.Type.Simple;
                float dim = ThemeImageDim(_themeIdx);
                img.color = new Color(dim, dim, dim, 1f);
            }

            // Header and footer live on the canvas itself, so page changes keep them.
            AddLabel(_root.transform, "MOD MENU", 0f, 268, RowW, 40f, 28, TextAnchor.MiddleLeft, Color.white, true);
            AddLabel(_root.transform, "v0.4", 0f, 268, RowW, 40f, 15, TextAnchor.MiddleRight, SoftCol);
            _status = AddLabel(_root.transform, "Ready", 0f, 240, RowW, 24f, 15, TextAnchor.MiddleLeft, SoftCol);
            AddPanel(_root.transform, "Divider", 0f, 222, RowW, 2f, Divider);
            AddLabel(_root.transform, "Tap hands together twice to close", 0f, -278f, RowW, 24f, 14,
                     TextAnchor.MiddleCenter, SoftCol);
        }

        /// <summary>
        /// Starts a page: clears the buttons, forgets info labels from the old page, replaces the
        /// content object and adds a back button on every page but home.
        /// </summary>
        private void Begin(string page, string title, float titleW = 280, string backLabel = "< Home",
                           Action back = null)
        {
            _page = page;
            _buttons.Clear();
            // Ticks update these labels only when not null, so nulling them stops writes into a
            // page that is about to be destroyed.
            _infoGod = null; _infoAmmo = null; _infoPunch = null; _infoSword = null; _infoClaw = null; _infoVoid = null; _infoScale = null; _queryLabel = null;
            if (_content != null) UnityEngine.Object.Destroy(_content);
            _content = new GameObject("Content");
            _content.transform.SetParent(_root.transform, false);
            _content.AddComponent<RectTransform>().sizeDelta = Vector2.zero;
            if (page != "home")
            {
                // Without a custom back action, back goes home.
                Action goBack = back ?? (() => ShowPage("home"));
                AddButton(backLabel, -140f, 190, 112, 36, TabOff, Color.white, 17, TextAnchor.MiddleCenter, _ => goBack());
                AddLabel(_content.transform, title, -84f + titleW / 2f, 190, titleW, 36f, 22,
                         TextAnchor.MiddleLeft, Color.white, true);
            }
        }

        /// <summary>
        /// Unknown names fall back to the home page.
        /// </summary>
        private void ShowPage(string page)
        {
            switch (page)
            {
                case "player": PlayerPage(); break;
                case "combat": CombatPage(); break;
                case "claws": ClawsPage(); break;
                case "spawn": ListPage("spawn", 0); break;
                case "avatar": ListPage("avatar", 0); break;
                case "online": OnlinePage(); break;
                case "settings": SettingsPage(); break;
                default: HomePage(); break;
            }
        }

        // --------------------------------------------------------------
        // Home grid
        // --------------------------------------------------------------
        private void AddTile(string title, string subtitle, float x, float y, Action go)
        {
            // A 190 x 84 tile whose bold title is raised and whose subtitle sits below in grey.
            var b = AddButton(title, x, y, 190, 84, RowCol, Color.white, 22,
                              TextAnchor.MiddleCenter, _ => go());
            // Title sits higher and bigger, the description below in a smaller grey line
            b.Txt.rectTransform.anchoredPosition = new Vector2(0, 11);
            b.Txt.fontStyle = FontStyle.Bold;
            b.Txt2 = AddLabel(b.Rt, subtitle, 0f, -20f, 176f, 24, 13, TextAnchor.MiddleCenter, SoftCol);
        }

        private void HomePage()
        {
            Begin("home", "");
            AddTile("Player", "fly, strength, size", -100, 140, () => PlayerPage());
            AddTile("Combat", "god, ammo, punch", 100, 140, () => CombatPage());
            AddTile("Claws", "claws and sword fist", -100, 46, () => ClawsPage());
            // Opening the Spawn or Avatars list clears any previous search.
            AddTile("Spawn", "items and guns", 100, 46, () => { _query = ""; ListPage("spawn", 0); });
            AddTile("Avatars", "switch avatar", -100, -48, () => { _query = ""; ListPage("avatar", 0); });
            AddTile("Online", "fusion and status", 100, -48, () => OnlinePage());
            AddTile("Settings", "menu options", -100, -142, () => SettingsPage());
            AddLabel(_content.transform, "Touch a tile with your fingertip", 0f, -214, RowW, 26f, 14,
                     TextAnchor.MiddleCenter, SoftCol);
        }

        // --------------------------------------------------------------
        private void ClawsPage()
        {
            // Claws and sword fist exclude each other: turning one on turns the other off, and the
            // page is rebuilt so both pills match.
            Begin("claws", "Claws");
            AddToggle(140, "Claws", () => _claws,
                () => { _claws = !_claws; if (_claws) _swordFist = false; if (!_claws) { RetractClaw(_clawL); RetractClaw(_clawR); } SetClawInfo(_claws ? "make a FULL fist with an empty hand" : "off"); }, () => ClawsPage());
            AddButton("Blade: " + CurrentBladeName() + "  >", 0, 94, RowW, RowH, RowCol, Color.white, 17, TextAnchor.MiddleLeft, t =>
            {
                // Changing the blade retracts both claws so the next fist uses the new blade.
                _bladeIdx++; t.text = "Blade: " + CurrentBladeName() + "  >"; RetractClaw(_clawL); RetractClaw(_clawR);
            });
            AddButton("Hand: " + ClawHandName() + "  >", 0, 48, RowW, RowH, RowCol, Color.white, 17, TextAnchor.MiddleLeft, t =>
            {
                // Cycles both, left, right.
                _clawHands = (_clawHands + 1) % 3; t.text = "Hand: " + ClawHandName() + "  >";
            });
            AddButton("Retract now", 0, 2, RowW, RowH, TabOff, Color.white, 18,
                      TextAnchor.MiddleCenter, _ => { RetractClaw(_clawL); RetractClaw(_clawR); SetClawInfo("retracted"); });
            AddToggle(-44, "Sword fist", () => _swordFist,
                () => { _swordFist = !_swordFist; if (_swordFist && _claws) { _claws = false; RetractClaw(_clawL); RetractClaw(_clawR); } SetSwordInfo(_swordFist ? "make a fist with an empty hand" : "off"); }, () => ClawsPage());
            AddButton("Sword: " + CurrentSwordName() + "  >", 0, -90, RowW, RowH, RowCol, Color.white, 17, TextAnchor.MiddleLeft, t =>
            {
                _swordIdx++; t.text = "Sword: " + CurrentSwordName() + "  >";
            });
            _infoClaw = AddLabel(_content.transform, _clawInfo, 0f, -136f, RowW, 26f, 14,
                                 TextAnchor.MiddleLeft, SoftCol);
            _infoSword = AddLabel(_content.transform, _swordInfo, 0f, -162f, RowW, 26f, 14,
                                  TextAnchor.MiddleLeft, SoftCol);
            AddLabel(_content.transform, "Claws: full fist = blade comes out, relax = it goes away.", 0f, -192f, RowW, 24f, 13, TextAnchor.MiddleLeft, SoftCol);
            AddLabel(_content.transform, "Open your hand fully once so it learns what open is.", 0f, -216f, RowW, 24f, 13, TextAnchor.MiddleLeft, SoftCol);
        }

        private void PlayerPage()
        {
            Begin("player", "Player", 150f);
            AddButton("Reset", 150, 190, 92, 36, TabOff, Color.white, 17,
                      TextAnchor.MiddleCenter, _ =>
                      { _fly = false; _flap = false; _pee = false; _gravity = 1f; _flapPower = 1f;
                        _strength = 1f; _scale = 1f;
                          ApplyStrength(); ApplyScale(); PlayerPage(); Say("Reset"); });
            AddToggle(140, "Fly", () => _fly, () => { _fly = !_fly; });
            // Fly speed from 2 to 30 m/s in steps of 2.
            AddStepper(94, "Fly speed", () => _speed.ToString("0"),
                () => _speed = Mathf.Max(_speed - 2f, 2f), () => _speed = Mathf.Min(_speed + 2f, 30f));
            // Gravity from 0% to 100% in steps of 10%.
            AddStepper(48, "Gravity", () => Mathf.RoundToInt(_gravity * 100f) + "%",
                () => _gravity = Mathf.Max(0f, _gravity - 0.10f), () => _gravity = Mathf.Min(1f, _gravity + 0.10f));
            AddToggle(2, "Flap flight", () => _flap, () => { _flap = !_flap; });
            // Flap power from 0.5 to 3 in steps of 0.25.
            AddStepper(-44, "Flap power", () => "x" + _flapPower.ToString("0.0"),
                () => _flapPower = Mathf.Max(0.5f, _flapPower - 0.25f),
                () => _flapPower = Mathf.Min(3f, _flapPower + 0.25f));
            // Strength goes down to 0.5 in steps of 0.5 and has no upper limit; each change
            // reapplies the jump value.
            AddStepper(-90, "Strength", () => "x" + _strength.ToString("0.0"),
                () => { _strength = Mathf.Max(0.5f, _strength - 0.5f); ApplyStrength(); },
                () => { _strength = _strength + 0.5f; ApplyStrength(); });
            // Scale from 0.25 to 5 in steps of 0.25, each change applied through the Fusion height
            // setting.
            AddStepper(-136, "Scale", () => "x" + _scale.ToString("0.00"),
                () => { _scale = Mathf.Max(0.25f, _scale - 0.25f); ApplyScale(); },
                () => { _scale = Mathf.Min(_scale + 0.25f, 5f); ApplyScale(); });
            AddToggle(-182, "Pee (hold B)", () => _pee, () =>
            {
                _pee = !_pee;
                Say(_pee ? "Pee ON: hold B on your right controller" : "Pee OFF");
            });
            _infoScale = AddLabel(_content.transform, _scaleInfo, 0f, -228f, RowW, 30f, 13,
                                  TextAnchor.MiddleLeft, SoftCol);
        }

        /// <summary>
        /// Info labels on this page are stored in fields so the ticks can update them while it is
        /// shown.
        /// </summary>
        private void CombatPage()
        {
            Begin("combat", "Combat");
            AddToggle(140, "God mode", () => _god, () => { _god = !_god; ApplyGodMode(); });
            AddToggle(94, "Infinite ammo", () => _infAmmo,
                () => { _infAmmo = !_infAmmo; _ammoInfo = _infAmmo ? "Ammo: starting..." : "Ammo: off"; if (_infoAmmo != null) _infoAmmo.text = _ammoInfo; Say(_infAmmo ? "Infinite ammo ON" : "Infinite ammo OFF"); });
            AddToggle(48, "Punch fling", () => _punchFling,
                () => { _punchFling = !_punchFling; Say(!_punchFling ? "Punch fling OFF" : FlingBroadcast == null ? "Punch fling needs Fusion (objects still work)" : "Punch fling ON"); });
            // Fling power from 0.5 to 4 in steps of 0.5.
            AddStepper(2, "Fling power", () => "x" + _flingPower.ToString("0.0"),
                () => _flingPower = Mathf.Max(0.5f, _flingPower - 0.5f), () => _flingPower = Mathf.Min(4f, _flingPower + 0.5f));
            AddToggle(-44, "Void shooter", () => _void, () => { _void = !_void; SetVoidInfo(_void ? "pull the trigger with an empty hand" : "off"); });
            // Cycles through the ranked void candidates.
            AddButton("Projectile: " + CurrentVoidName() + "  >", 0f, -90, RowW, RowH, RowCol,
                      Color.white, 17, TextAnchor.MiddleLeft, t =>
            { _voidIdx++; t.text = "Projectile: " + CurrentVoidName() + "  >"; });
            _infoGod = AddLabel(_content.transform, _godInfo, 0f, -136, RowW, 26f, 14, TextAnchor.MiddleLeft, SoftCol);
            _infoAmmo = AddLabel(_content.transform, _ammoInfo, 0f, -162f, RowW, 26f, 14,
                                 TextAnchor.MiddleLeft, SoftCol);
            _infoPunch = AddLabel(_content.transform, _punchInfo, 0f, -188, RowW, 26f, 14, TextAnchor.MiddleLeft, SoftCol);
            _infoVoid = AddLabel(_content.transform, _voidInfo, 0f, -214f, RowW, 26f, 14,
                                 TextAnchor.MiddleLeft, SoftCol);
            AddLabel(_content.transform, "Some Fusion servers block god mode.", 0f, -242, RowW, 24f, 13, TextAnchor.MiddleLeft, SoftCol);
        }

        // --------------------------------------------------------------
        // Online: Fusion status
        // --------------------------------------------------------------
        private int CountOtherBodies()
        {
            // Counts rigs in the scene other than this player's own; an exception leaves the count
            // reached so far.
            int n = 0;
            try
            {
                var mine = Player.RigManager;
                foreach (var rm in UnityEngine.Object.FindObjectsOfType<RigManager>())
                    if (rm != null && rm != mine) n++;
            }
            catch { }
            return n;
        }

        /// <summary>
        /// Kind 2 at the origin; receivers only show a message.
        /// </summary>
        private void SendPing()
        {
            if (FlingBroadcast == null)
            {
                Say("Fusion sync not loaded: " + _fusionStatus);
                return;
            }
            try
            {
                FlingBroadcast(Vector3.zero, Vector3.zero, 2);
                _flingSent++;
                Say("Ping sent. Others with this mod will see a message.");
            }
            catch (Exception e) { Say("Ping failed: " + Trunc(e.Message, 30)); }
        }

        /// <summary>
        /// The status lines are read once when the page is built; Refresh status rebuilds the page.
        /// </summary>
        private void OnlinePage()
        {
            Begin("online", "Online");
            AddButton("Random Fusion name", 0, 140, RowW, RowH, RowCol, Color.white, 19,
                      TextAnchor.MiddleLeft, _ => RandomName());
            AddButton("Make lobby private", 0, 94, RowW, RowH, RowCol, Color.white, 19,
                      TextAnchor.MiddleLeft, _ => Say(FusionBridge.TrySetPrivate()));
            AddButton("Refresh spawn + avatar lists", 0, 48, RowW, RowH, RowCol, Color.white, 19,
                      TextAnchor.MiddleLeft, _ => { RefreshCatalog(); if (_catalogLoaded) Say("Lists refreshed"); });
            AddButton("Send test ping to other players", 0, 2, RowW, RowH, RowCol, Color.white, 18,
                      TextAnchor.MiddleLeft, _ => SendPing());
            AddButton("Refresh status", 0, -44, RowW, RowH, TabOff, Color.white, 18,
                      TextAnchor.MiddleCenter, _ => OnlinePage());
            AddLabel(_content.transform, "Fusion: " + _fusionStatus + "   [" + (IsQuest ? "Quest" : "PC") + "]", 0f, -90, RowW, 26f, 14,
                     TextAnchor.MiddleLeft, SoftCol);
            AddLabel(_content.transform, "In lobby: " + FusionBridge.InLobby() + "   Other bodies seen: " + CountOtherBodies(), 0f, -116, RowW, 26f, 14,
                     TextAnchor.MiddleLeft, SoftCol);
            AddLabel(_content.transform, "Sent: punches/pings " + _flingSent, 0f, -142f, RowW, 26f, 14,
                     TextAnchor.MiddleLeft, SoftCol);
            AddLabel(_content.transform, "Got: punch/ping " + _flingRecv + " (hit me " + _flingHit + ")", 0f, -168f, RowW, 26f, 14,
                     TextAnchor.MiddleLeft, SoftCol);
            AddLabel(_content.transform, "Last message from others: " +
                     (_lastRecvTime < 0 ? "never" : ((int)(Time.time - _lastRecvTime)) + "s ago"), 0f, -194f, RowW, 26f, 14,
                     TextAnchor.MiddleLeft, SoftCol);
        }

        // --------------------------------------------------------------
        // Settings
        // --------------------------------------------------------------
        private void SettingsPage()
        {
            // Menu size from 0.6 to 1.6; the theme buttons below rebuild the canvas through
            // SetTheme.
            Begin("settings", "Settings");
            AddStepper(140, "Menu size", () => "x" + _menuScale.ToString("0.0"),
                () => { _menuScale = Mathf.Max(0.6f, _menuScale - 0.1f); ApplyMenuSize(); },
                () => { _menuScale = Mathf.Min(1.6f, _menuScale + 0.1f); ApplyMenuSize(); });
            AddToggle(94, "Menu follows my head", () => _followHead, () => { _followHead = !_followHead; });
            AddToggle(48, "Show fingertip dots", () => _showDots, () => { _showDots = !_showDots; });
            AddToggle(2, "Show stock content in lists", () => _showStock, () => { _showStock = !_showStock; });
            AddToggle(-44, "Let others punch-fling me", () => AllowFlungByOthers, () => { AllowFlungByOthers = !AllowFlungByOthers; });
            AddLabel(_content.transform, "Theme color", 0f, -72f, RowW, 22f, 14, TextAnchor.MiddleLeft, SoftCol);
            // 392 / 5 = 78.4 units per column; theme 7 lands in column 2 of row 1, at x = -196 +
            // 78.4 x 2.5 = 0 and y = -104 - 44 = -148.
            float sp = 78.4f;
            for (int i = 0; i < ThemeNames.Length; i++)
            {
                int idx = i;
                Color acc = ThemeAccent[i];
                string nm = (i == _themeIdx ? "[" + ThemeNames[i] + "]" : ThemeNames[i]);
                // Two rows of five, so nine buttons fit inside the rounded
                // corners instead of running past them
                float bx2 = -196f + sp * (i % 5 + 0.5f);
                float by = -104f - (i / 5) * RowH;
                AddButton(nm, bx2, by, sp - 6f, 38f,
                          new Color(acc.r, acc.g, acc.b, 0.88f),
                          DarkCol, 12, TextAnchor.MiddleCenter, _ => SetTheme(idx));
            }

            AddLabel(_content.transform, "Open or close the menu: tap your hands together twice",
                     0f, -198f, RowW, 30f, 14, TextAnchor.MiddleCenter, SoftCol);
        }

        // --------------------------------------------------------------
        // Shared list page (spawn items and avatars)
        // --------------------------------------------------------------
        private void ListPage(string kind, int page)
        {
            // Filters the chosen list by the stock setting and the search text and shows one page
            // of it with paging, plus the random and amount controls for spawns or the stock
            // toggle for avatars.
            bool spawn = kind == "spawn";
            string title = (spawn ? "Spawn" : "Avatars") + (_query.Length > 0 ? ": " + _query : "");
            Begin(kind, Trunc(title, 15), 150f);
            AddButton("Search", 150, 190, 92, 36, TabOff, Color.white, 17,
                      TextAnchor.MiddleCenter, _ => { _kbKind = kind; KeyboardPage(); });

            EnsureCatalog();
            var shown = (spawn ? _spawnItems : _avatarItems).Where(i =>
                    (_showStock || !i.Stock) &&
                    (_query.Length == 0 || (i.Title ?? "").IndexOf(_query, StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();

            // Spawn pages show 5 rows because the random buttons take one; 23 spawnables make (23
            // + 4) / 5 = 5 pages, and a requested page 7 is clamped to the last.
            int per = spawn ? 5 : 7;
            int pages = Mathf.Max(1, (shown.Count + per - 1) / per);
            page = Mathf.Clamp(page, 0, pages - 1);

            float yTop = 140f, step = 46f;
            if (spawn)
            {
                AddButton("Random gun", -134, yTop, 124, RowH, TabOff, Color.white, 16,
                          TextAnchor.MiddleCenter, _ => RandomSpawn(i => i.Gun, "gun"));
                AddButton("Random melee", 0, yTop, 124, RowH, TabOff, Color.white, 16,
                          TextAnchor.MiddleCenter, _ => RandomSpawn(i => i.Melee, "melee"));
                AddButton("Random any", 134, yTop, 124, RowH, TabOff, Color.white, 16,
                          TextAnchor.MiddleCenter, _ => RandomSpawn(i => true, "item"));
                yTop -= 46f;
            }

            // Each row button captures its own item for Pick.
            for (int k = page * per; k < Math.Min(shown.Count, (page + 1) * per); k++)
            {
                var it = shown[k];
                var b = AddButton(Trunc(it.Title, 28), 0, yTop, RowW, RowH, RowCol, Color.white, 18,
                                  TextAnchor.MiddleLeft, _ => Pick(kind, it));
                AddLabel(b.Rt, ">", 170, 0, 30, RowH, 22, TextAnchor.MiddleCenter, SoftCol);
                yTop -= step;
            }
            if (shown.Count == 0)
                AddLabel(_content.transform, _query.Length > 0
                    ? "No matches. Try another search."
                    : "Nothing here. Try the stock toggle below.", 0, yTop, RowW, RowH, 16, TextAnchor.MiddleCenter, SoftCol);

            float navY = spawn ? -136f : -190f;
            // Paging past either end rebuilds the same page, since the page number is clamped.
            AddButton("<", -150, navY, 92, 36, TabOff, Color.white, 22,
                      TextAnchor.MiddleCenter, _ => ListPage(kind, page - 1));
            AddLabel(_content.transform, (page + 1) + " / " + pages, 0f, navY, 150, 36f, 18,
                     TextAnchor.MiddleCenter, Color.white, true);
            AddButton(">", 150, navY, 92, 36, TabOff, Color.white, 22,
                      TextAnchor.MiddleCenter, _ => ListPage(kind, page + 1));

            if (spawn)
            {
                // Steps through AmountSteps from 1 to 1000.
                AddStepper(-182, "Amount", () => Amount.ToString(),
                    () => _amountIdx = Math.Max(0, _amountIdx - 1),
                    () => _amountIdx = Math.Min(AmountSteps.Length - 1, _amountIdx + 1));
                AddButton("Stop spawning", 0, -228, RowW, RowH, TabOff, Color.white, 18,
                          TextAnchor.MiddleCenter, _ => StopSpawnJob());
            }
            else
            {
                // The toggle rebuilds the list from page 0 so the filter takes effect.
                AddToggle(-236, "Show stock content", () => _showStock, () => { _showStock = !_showStock; }, () => ListPage(kind, 0));
            }

            Say((spawn ? "Spawnables: " : "Avatars: ") + shown.Count);
        }

        // --------------------------------------------------------------
        // On-screen keyboard
        // --------------------------------------------------------------
        private void RefreshQuery()
        {
            if (_queryLabel != null) _queryLabel.text = _query + "_";
        }

        private void TypeKey(string k)
        {
            // The query stops growing at 24 characters.
            if (_query.Length < 24) _query += k;
            RefreshQuery();
        }

        /// <summary>
        /// Typing changes only _query and its label; Done rebuilds the list page of _kbKind with
        /// the new filter.
        /// </summary>
        private void KeyboardPage()
        {
            Begin("keyboard", "Search", 150f, "Done", () => ListPage(_kbKind, 0));
            var field = AddPanel(_content.transform, "Field", 0, 140, RowW, 40f, PillOff);
            _queryLabel = AddLabel(field.transform, _query + "_", 0, 0, RowW - 20f, 40f, 20,
                                   TextAnchor.MiddleLeft, Color.white);

            string[] rows = { "1234567890", "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" };
            float y = 94f;
            foreach (var row in rows)
            {
                // Rows are centred: the 10-key row starts at x = -171 and ends at 171 with 38
                // units per key.
                float x0 = -(row.Length - 1) * 19f;
                for (int i = 0; i < row.Length; i++)
                {
                    char ch = row[i];
                    AddButton(ch.ToString(), x0 + i * 38f, y, 34, 36, RowCol, Color.white, 18,
                              TextAnchor.MiddleCenter, _ => TypeKey(char.ToLower(ch).ToString()));
                }
                y -= 42f;
            }
            AddButton("Space", -100, y, 180, 36, RowCol, Color.white, 17, TextAnchor.MiddleCenter, _ => TypeKey(" "));
            AddButton("Del", 40, y, 80, 36, RowCol, Color.white, 17, TextAnchor.MiddleCenter, _ =>
            {
                if (_query.Length > 0) _query = _query.Substring(0, _query.Length - 1);
                RefreshQuery();
            });
            AddButton("Clear", 135, y, 90, 36, RowCol, Color.white, 17, TextAnchor.MiddleCenter, _ =>
            {
                _query = ""; RefreshQuery();
            });
            AddLabel(_content.transform, "Type, then press Done", 0f, -130, RowW, 26f, 14,
                     TextAnchor.MiddleCenter, SoftCol);
        }

        /// <summary>
        /// Avatar rows swap the avatar; spawn rows start a spawn of the chosen amount.
        /// </summary>
        private void Pick(string kind, CatItem it)
        {
            if (kind == "avatar") SwapAvatar(it);
            else StartSpawnJob(it);
        }

        // --------------------------------------------------------------
        // Fingertip touch
        // --------------------------------------------------------------
        private Animator GetAvatarAnimator()
        {
            // Keeps the animator while it is human; otherwise searches the avatar at most once a
            // second and returns null in between.
            if (_animator != null && _animator.isHuman) return _animator;
            if (Time.time < _nextAnimatorLookup) return null;
            _nextAnimatorLookup = Time.time + 1f;
            _animator = null;
            var avatar = Player.RigManager?.avatar;
            if (avatar == null) return null;
            var anim = avatar.GetComponentInChildren<Animator>();
            if (anim != null && anim.isHuman) _animator = anim;
            return _animator;
        }

        /// <summary>
        /// Uses the index finger's last bone extended 0.02 m along the finger; without it, a point
        /// 0.12 m beyond the hand along the parent-to-hand direction.
        /// </summary>
        private Vector3 TipOf(Transform hand, bool left)
        {
            var anim = GetAvatarAnimator();
            if (anim != null)
            {
                var tip = anim.GetBoneTransform(left ? HumanBodyBones.LeftIndexDistal : HumanBodyBones.RightIndexDistal);
                var mid = anim.GetBoneTransform(left ? HumanBodyBones.LeftIndexIntermediate : HumanBodyBones.RightIndexIntermediate);
                if (tip != null)
                {
                    _tipSource = "avatar fingers";
                    if (mid != null) return tip.position + (tip.position - mid.position).normalized * 0.02f;
                    return tip.position;
                }
            }
            _tipSource = "estimated";
            Vector3 dir = hand.parent != null ? hand.position - hand.parent.position : hand.forward;
            if (dir.sqrMagnitude < 1e-6f) dir = hand.forward;
            return hand.position + dir.normalized * FallbackReach;
        }

        /// <summary>
        /// Creates the dots without colliders the first time and moves them to the touch points
        /// each frame.
        /// </summary>
        private void UpdateTipDots(Vector3[] tips)
        {
            for (int i = 0; i < 2; i++)
            {
                if (_tipDots[i] == null)
                {
                    var dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    var col = dot.GetComponent<Collider>();
                    if (col != null) UnityEngine.Object.Destroy(col);
                    dot.transform.localScale = Vector3.one * 0.015f;
                    var rend = dot.GetComponent<Renderer>();
                    if (rend != null) rend.material.color = Color.white;
                    _tipDots[i] = dot;
                }
                _tipDots[i].SetActive(true);
                _tipDots[i].transform.position = tips[i];
            }
        }

        private void HideTipDots()
        {
            foreach (var dot in _tipDots)
                if (dot != null) dot.SetActive(false);
        }

        // A button is pressed by pushing a fingertip through it, or by
        // holding a fingertip over it for DwellTime.
        private void PokeButtons(PhysicsRig rig)
        {
            // Finds the nearest button each fingertip hovers or presses, updates the dwell timer
            // and colours, and fires one button at most per frame.
            Vector3[] tips = { TipOf(rig.leftHand.transform, true), TipOf(rig.rightHand.transform, false) };
            // The touch source is reported once, 0.3 s after opening, when the animator lookup has
            // had a chance to run.
            if (!_tipReported && Time.time - _openedAt > 0.3f)
            {
                _tipReported = true;
                MelonLogger.Msg("Touch points come from: " + _tipSource);
                Say("Touch: " + _tipSource);
            }
            if (_showDots) UpdateTipDots(tips);
            else HideTipDots();

            // The menu holds still while a fingertip is over it
            bool near = false;
            foreach (var tip in tips)
            {
                Vector3 local = _root.transform.InverseTransformPoint(tip);
                // The canvas is 440 x 600, so a tip counts as near within 60 units beyond each
                // edge and 0.3 m in front of or behind it.
                if (Mathf.Abs(local.x) < 280f && Mathf.Abs(local.y) < 360f && Mathf.Abs(local.z) * Cs < 0.3f)
                    near = true;
            }
            _freeze = near;

            Btn hover = null, press = null;
            float hoverBest = float.MaxValue, pressBest = float.MaxValue;
            foreach (var b in _buttons)
            {
                float hoverDist = float.MaxValue, pressDist = float.MaxValue;
                Rect r = b.Rt.rect;
                // The hit area is the button's rectangle grown by HitPad on each side.
                var padded = new Rect(r.x - HitPad, r.y - HitPad, r.width + 2 * HitPad, r.height + 2 * HitPad);
                foreach (var tip in tips)
                {
                    Vector3 p = b.Rt.InverseTransformPoint(tip);
                    if (!padded.Contains(new Vector2(p.x, p.y))) continue;
                    // A tip 90 canvas units in front of a button at size 1 is 90 x 0.0007 = 0.063
                    // m deep, close enough to press; 100 units is 0.07 m, not less than
                    // ClickDepth.
                    float depth = Mathf.Abs(p.z) * Cs;
                    // The squared distance from the button centre decides between overlapping
                    // padded buttons.
                    float off = (new Vector2(p.x, p.y) - r.center).sqrMagnitude;
                    if (depth < HoverDepth && off < hoverDist) hoverDist = off;
                    if (depth < ClickDepth && off < pressDist) pressDist = off;
                }
                if (hoverDist < hoverBest) { hoverBest = hoverDist; hover = b; }
                if (pressDist < pressBest) { pressBest = pressDist; press = b; }
            }

            // The lock lifts when nothing is hovered or the hovered button lies more than 2.5 cm
            // from where the last press happened, as after a page change.
            if (hover == null) _dwellLocked = false;
            else if (_dwellLocked && Vector3.Distance(hover.Rt.position, _lockPos) > 0.025f) _dwellLocked = false;
            // Dwell time restarts whenever the hovered button changes.
            if (hover != _dwellBtn)
            {
                _dwellBtn = hover;
                _dwellT = 0f;
            }
            else if (hover != null && !_dwellLocked) _dwellT += Time.deltaTime;
            if (_dwellLocked) _dwellT = 0f;

            foreach (var b in _buttons)
            {
                Color txt, sub;
                if (Time.time < b.FlashUntil)
                {
                    b.Img.color = WhiteCol;
                    txt = DarkCol;
                    sub = DarkCol;
                }
                else if (b == hover)
                {
                    // The hovered button fades toward white as the dwell fills, showing how close
                    // it is to clicking.
                    float k = _dwellLocked ? 0f : Mathf.Clamp01(_dwellT / DwellTime);
                    b.Img.color = Color.Lerp(b.Hover, WhiteCol, k * 0.9f);
                    txt = Color.Lerp(b.TextBase, DarkCol, k);
                    sub = Color.Lerp(SoftCol, DarkCol, k);
                }
                else
                {
                    b.Img.color = b.Base;
                    txt = b.TextBase;
                    sub = SoftCol;
                }
                b.Txt.color = txt;
                if (b.Txt2 != null) b.Txt2.color = sub;
            }

            // No click within 0.3 s of the last one or 0.4 s of opening.
            bool ready = Time.time - _lastPress > 0.3f && Time.time - _openedAt > 0.4f;
            Btn fire = null;
            if (ready)
            {
                // Pushing through wins over resting; pushing also needs the armed flag.
                if (press != null && _armed) fire = press;
                else if (hover != null && !_dwellLocked && _dwellT >= DwellTime) fire = hover;
            }
            if (press == null) _armed = true;
            if (fire != null && fire.Act != null)
            {
                _armed = false;
                _lastPress = Time.time;
                _dwellLocked = true;
                _lockPos = fire.Rt.position;
                _dwellT = 0f;
                fire.FlashUntil = Time.time + 0.2f;
                fire.Img.color = WhiteCol;
                fire.Txt.color = DarkCol;
                // The action runs last because it may rebuild the page and clear _buttons, which
                // the loops above iterate.
                fire.Act(fire.Txt);
            }
        }

        // --------------------------------------------------------------
        // Player settings
        // --------------------------------------------------------------
        private void DoFly(PhysicsRig rig)
        {
            // Sets the pelvis velocity every frame: the left stick moves along the head's forward
            // and right, the right stick's y moves up, so a full forward push at speed 4 gives 4
            // m/s in the view direction.
            var head = Player.Head;
            var pelvis = rig.m_pelvis != null ? rig.m_pelvis.GetComponent<Rigidbody>() : null;
            if (head == null || pelvis == null) return;
            Vector2 move = Player.LeftController.GetThumbStickAxis();
            float up = Player.RightController.GetThumbStickAxis().y;
            Vector3 dir = head.forward * move.y + head.right * move.x + Vector3.up * up;
            pelvis.velocity = dir * _speed;
        }

        // Strength scales the game's jump power, found by name on the rigs
        private void ApplyStrength()
        {
            try
            {
                // Only public properties are searched, and only the first target with a float
                // property containing "jump" is changed.
                foreach (object target in new object[] { Player.RigManager?.remapHeptaRig, Player.ControllerRig, Player.PhysicsRig })
                {
                    var jump = target != null
                        ? target.GetType().GetProperties().FirstOrDefault(p =>
                            p.PropertyType == typeof(float) && p.CanRead && p.CanWrite &&
                            p.Name.IndexOf("jump", StringComparison.OrdinalIgnoreCase) >= 0)
                        : null;
                    if (jump == null) continue;
                    // The base value is read once, so strength 1.5 always means 1.5 x the first
                    // value read.
                    if (_baseJump < 0f) _baseJump = (float)jump.GetValue(target);
                    jump.SetValue(target, _baseJump * _strength);
                    Say("Strength x" + _strength);
                    return;
                }
                Say("Strength: no jump setting found");
            }
            catch (Exception e)
            {
                Say("Strength failed");
                MelonLogger.Warning(e.Message);
            }
        }

        private void SetScaleInfo(string text)
        {
            _scaleInfo = "Size: " + text;
            if (_infoScale != null) _infoScale.text = _scaleInfo;
        }

        /// <summary>
        /// Head height above the rig root plus 0.12 m, at least 1.2; 1.76 when head or rig is
        /// missing.
        /// </summary>
        private float FallbackHeight()
        {
            var head = Player.Head;
            var rm = Player.RigManager;
            if (head == null || rm == null) return 1.76f;
            return Mathf.Max(1.2f, head.position.y - rm.transform.position.y + 0.12f);
        }

        /// <summary>
        /// The Fusion bridge returns a description of the setting it used, or null when none was
        /// found; _heightBase is passed by reference so the bridge can keep the base height between
        /// calls.
        /// </summary>
        private void ApplyScale()
        {
            string via = null;
            try
            {
                via = FusionBridge.TrySetHeightOverride(_scale, ref _heightBase, FallbackHeight());
            }
            catch (Exception e) { MelonLogger.Warning("Height override failed: " + e); }
            if (via == null)
            {
                SetScaleInfo("no Fusion height setting found (see Latest.log)");
                Say("Fusion height setting not found");
                return;
            }
            SetScaleInfo("x" + _scale.ToString("0.##") + " via " + Trunc(via, 44));
            Say("Size x" + _scale.ToString("0.##") + " (Fusion height)");
        }

        // --------------------------------------------------------------
        // Spawning, avatars and the item catalog
        // --------------------------------------------------------------
        private void SpawnCrateAt(string barcode, string name)
        {
            // One item 1 m in front of the head and 0.2 m up, networked when possible and local
            // otherwise.
            var head = Player.Head;
            if (head == null) return;
            Vector3 pos = head.position + head.forward * 1f + Vector3.up * 0.2f;
            try
            {
                string why;
                if (FusionBridge.TrySpawnNetworked(barcode, pos, Quaternion.identity, out why))
                {
                    Say("Spawned (synced): " + Trunc(name, 18));
                    return;
                }
                HelperMethods.SpawnCrate(barcode, pos, Quaternion.identity, Vector3.one, false, null, null);
                // "offline" is the normal reason outside a lobby, so only other reasons are shown
                // as local only.
                Say(why == "offline" ? "Spawned: " + Trunc(name, 22) : "Spawned LOCAL ONLY: " + Trunc(why, 18));
            }
            catch (Exception e)
            {
                Say("Spawn failed");
                MelonLogger.Warning(e.Message);
            }
        }

        private void SwapAvatar(CatItem it)
        {
            try
            {
                // An exception, for instance from a missing rig, is caught and shown as a failed
                // swap.
                Player.RigManager.SwapAvatarCrate(new Barcode(it.Barcode), false, null);
                Say("Avatar: " + Trunc(it.Title, 24));
            }
            catch (Exception e)
            {
                Say("Avatar swap failed");
                MelonLogger.Warning(e.Message);
            }
        }

        /// <summary>
        /// Stock items are included here whatever the stock setting says.
        /// </summary>
        private void RandomSpawn(Func<CatItem, bool> filter, string what)
        {
            EnsureCatalog();
            var list = _spawnItems.Where(filter).ToList();
            if (list.Count == 0)
            {
                Say("No " + what + " found");
                return;
            }
            var item = list[new System.Random().Next(list.Count)];
            SpawnCrateAt(item.Barcode, item.Title);
        }

        private void EnsureCatalog()
        {
            if (!_catalogLoaded) RefreshCatalog();
        }

        /// <summary>
        /// Reads a Tags property by reflection and matches tag text by substring, so "gun" matches
        /// any tag containing it; errors count as no match.
        /// </summary>
        private static bool HasTag(object crate, string tag)
        {
            try
            {
                var tags = crate.GetType().GetProperty("Tags")?.GetValue(crate) as IEnumerable;
                if (tags == null) return false;
                foreach (object t in tags)
                    if (t != null && t.ToString().IndexOf(tag, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
            }
            catch { }
            return false;
        }

        // Reads every pallet: avatars, spawnables, and hidden spawnables
        // (only used when looking for projectiles)
        private void RefreshCatalog()
        {
            // Everything is cleared first; if reading fails, _catalogLoaded stays false and the
            // next EnsureCatalog tries again.
            _avatarItems.Clear();
            _spawnItems.Clear();
            _hiddenItems.Clear();
            _catalogLoaded = false;
            _voidCandidates = null;
            try
            {
                var warehouse = AssetWarehouse.Instance;
                if (warehouse == null)
                {
                    Say("Warehouse not ready");
                    return;
                }
                foreach (var pallet in warehouse.GetPallets())
                {
                    // A pallet counts as stock when its barcode ID starts with "SLZ.".
                    bool stock = pallet.Barcode.ID.StartsWith("SLZ.");
                    foreach (var crate in pallet.Crates)
                    {
                        // Redacted avatars are skipped, and redacted spawnables go to the hidden
                        // list only.
                        bool hidden = crate.Redacted;
                        var item = new CatItem { Title = crate.Title, Barcode = crate.Barcode.ID, Stock = stock };
                        if (crate.TryCast<AvatarCrate>() != null)
                        {
                            if (!hidden) _avatarItems.Add(item);
                        }
                        else if (crate.TryCast<SpawnableCrate>() != null)
                        {
                            if (hidden) _hiddenItems.Add(item);
                            else
                            {
                                item.Gun = HasTag(crate, "gun");
                                item.Melee = HasTag(crate, "melee");
                                _spawnItems.Add(item);
                            }
                        }
                    }
                }
                // The visible lists are sorted by title; hidden items are ranked by
                // GetVoidCandidates instead.
                _avatarItems.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
                _spawnItems.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
                _catalogLoaded = true;
            }
            catch (Exception e)
            {
                Say("Could not read warehouse");
                MelonLogger.Warning(e.ToString());
            }
        }

        /// <summary>
        /// Next(10, 99) gives 10 to 98, so names look like "TurboMoth42".
        /// </summary>
        private void RandomName()
        {
            var rnd = new System.Random();
            string name = Adjectives[rnd.Next(Adjectives.Length)] + Nouns[rnd.Next(Nouns.Length)] + rnd.Next(10, 99);
            Say(FusionBridge.SetNickname(name) ? "Name: " + name : "Fusion setting not found");
        }

    }
}
