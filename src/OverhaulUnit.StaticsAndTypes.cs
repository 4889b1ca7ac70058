/*
 * Declares the shared static state and nested data types of the partial OverhaulUnit
 * MonoBehaviour: scratch lists and fixed-size hit arrays, a DataHandler lookup and a list of
 * units, lookup tables keyed by ints or strings, keyword lists for matching names, colours, and
 * many arrays of short spoken lines. Every field is static, so all OverhaulUnit instances share
 * one copy, and that copy outlives scene loads until some code clears it. The nested enums,
 * classes and structs hold only data and no methods; their behaviour comes from the members that
 * fill and read them. Static initializers here run top to bottom, which matters for Pools.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HarmonyLib;
using BepInEx;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        /// <summary>
        /// Starts with room for 64 entries. Because the list is static, every unit shares it, so
        /// any caller that fills it must be done with the contents before another caller clears or
        /// refills it.
        /// </summary>
        private static readonly List<OverhaulUnit> imScan = new List<OverhaulUnit>(64);

        /// <summary>
        /// Starting capacity 32. Like the other static scratch lists, it belongs to the type rather
        /// than to any unit.
        /// </summary>
        private static readonly List<OverhaulUnit> imScan2 = new List<OverhaulUnit>(32);

        /// <summary>
        /// Capacity 24 is only the first allocation; a List grows past it when more items are
        /// added, so it is not a limit on candidates.
        /// </summary>
        private static readonly List<OverhaulUnit> imCands = new List<OverhaulUnit>(24);

        /// <summary>
        /// A float list with the same starting capacity as imCands. As two separate lists, nothing
        /// in their types keeps their counts equal.
        /// </summary>
        private static readonly List<float> imCosts = new List<float>(24);

        /// <summary>
        /// Public, so other classes can read it. readonly fixes the array reference, but any caller
        /// can still overwrite single elements.
        /// </summary>
        public static readonly string[] SayTooHeavy = new string[] { "He's too heavy!", "I can't move him!", "Someone help me lift him!", "Ngh- won't budge!" };

        /// <summary>
        /// Dictionary keys are unique, so each DataHandler maps to at most one unit. Calling Add
        /// with a key that is already present throws, while assigning through the indexer replaces
        /// the old unit.
        /// </summary>
        private static readonly Dictionary<DataHandler, OverhaulUnit> map = new Dictionary<DataHandler, OverhaulUnit>();
        /// <summary>
        /// readonly stops the field from being reassigned, but any code can add or remove units. It
        /// is a separate collection from map.
        /// </summary>
        public static readonly List<OverhaulUnit> All = new List<OverhaulUnit>();
        /// <summary>
        /// Fixed at 12 elements, so it can hold at most 12 raycast hits at a time.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[12];

        /// <summary>
        /// Private, unlike most Say arrays. It is declared above Pools, so it is already assigned
        /// when BuildPools runs.
        /// </summary>
        private static readonly string[] SayContact = new string[] { "Contact!", "Here they come!", "Enemy sighted!", "Eyes up, here they come!", "There they are!", "Contact front!" };

        private static readonly string[] SayVictory = new string[] { "WE WON!", "It's over! It's OVER!", "Victory!", "We did it!", "That's all of them!", "We made it...", "Hell yeah!" };

        private static readonly string[] SayTaunt = new string[] { "Come on then!", "Is that it?!", "Over here!", "What are you waiting for?!", "Come and get it!" };

        private static readonly string[] SayRage = new string[] { "RAAAAGH!", "You're DEAD!", "I'll kill you all!", "For him! FOR HIM!", "YOU BASTARDS!" };

        /// <summary>
        /// Assigned once, during type initialization, with one string array for each Persona and
        /// Line pair. Static initializers in this part run in textual order. Fields declared
        /// earlier, SayContact through SayRage, are set when BuildPools runs. Fields declared
        /// later, such as SayTrip or SayRally, are still null at that moment.
        /// </summary>
        private static readonly Dictionary<OverhaulUnit.Persona, Dictionary<OverhaulUnit.Line, string[]>> Pools = OverhaulUnit.BuildPools();

        /// <summary>
        /// Maps an int key to a float. Being static, its entries stay across units and scenes until
        /// they are removed.
        /// </summary>
        private static readonly Dictionary<int, float> contactCalled = new Dictionary<int, float>();

        /// <summary>
        /// Public like most Say arrays. It is declared after Pools, so it is still null while
        /// BuildPools runs.
        /// </summary>
        public static readonly string[] SayTrip = new string[] { "Whoa-!", "Agh!", "Oof!", "Damn it!", "My ankle!", "Who put that there?!", "Argh, not now!", "Ugh!" };

        public static readonly string[] SayFumble = new string[] { "My weapon!", "No no no-!", "I dropped it!", "Damn it, my weapon!", "Where'd it go?!", "Oh, come ON!", "Butterfingers..." };

        public static readonly string[] SayFists = new string[] { "Fine! Fists it is!", "I don't need it!", "Come here then!", "I'll do it with my bare hands!", "Who needs a weapon?!" };

        public static readonly string[] SayUnarmed = new string[] { "I've got nothing!", "I'm unarmed!", "Somebody give me a weapon!", "Where's my-? Forget it!" };

        public static readonly string[] SayShock = new string[] { "My ears... I can't hear!", "What... what happened?", "Where... where am I?", "Everything's ringing...", "I can't... I can't hear you!", "Mama...?", "Is it over?", "What? WHAT?", "My head..." };

        /// <summary>
        /// With nine lines, it is among the largest Say arrays. Its length is the only bound on a
        /// random index into it.
        /// </summary>
        public static readonly string[] SayCower = new string[] { "I can't do this!", "Make it stop! Make it stop!", "Oh God, oh God, oh God...", "I don't wanna die!", "Not today, not today...", "I want to go home!", "Please... please...", "I can't, I CAN'T!", "Too many of them!" };

        public static readonly string[] SayPanic = new string[] { "I'm out! I'm OUT!", "Run! RUN!", "Forget this!", "They're everywhere!", "I'm not dying here!", "Every man for himself!", "Nope. NOPE!" };

        public static readonly string[] SayCalm = new string[] { "...Okay. Okay.", "Get it together...", "Breathe... breathe.", "Alright. Back in.", "I'm okay. I'm okay.", "Come on, come on..." };

        public static readonly string[] SayCheer = new string[] { "Yeah! YEAH!", "Who's next?!", "Got him!", "That's what you get!", "Come on!", "Woo!", "Stay down!", "Too easy!", "HA!" };

        /// <summary>
        /// Public, so callers outside the class can read or overwrite its lines.
        /// </summary>
        public static readonly string[] SayRally = new string[] { "Hold the line!", "Steady! STEADY!", "Stay with me, lads!", "Don't you run!", "Keep it together!", "We hold here!", "Eyes front! We've got this!" };

        public static readonly string[] SayHelp = new string[] { "Get up! Come on!", "On your feet!", "I've got you, up you get!", "Snap out of it!", "Hey! HEY! Look at me!", "You're alright, get up!", "Come on, we need you!" };

        public static readonly string[] SayThanks = new string[] { "Th-thanks...", "I'm okay, I'm okay...", "Right... right.", "Thanks, mate.", "I owe you one." };

        /// <summary>
        /// A shared scratch list starting at 32 entries, the same size as imScan2 and aimNear.
        /// </summary>
        private static readonly List<OverhaulUnit> psyNear = new List<OverhaulUnit>(32);

        public static readonly string[] SayUnderFire = new string[] { "Taking fire!", "They're shooting at us!", "That was close!", "Incoming!", "Contact!", "Where's that coming from?!", "Keep your heads down!", "Whoa! Too close!", "They've got us pinned!" };

        public static readonly string[] SayGetDown = new string[] { "Get down!", "Hit the dirt!", "Down! DOWN!", "Incoming! Get down!", "Eat dirt!", "Take cover!" };

        public static readonly string[] SayGetUp = new string[] { "Move! Move!", "Up! Get up!", "Go go go!", "On your feet!", "Up, up!", "Let's go!" };

        public static readonly string[] SayMoving = new string[] { "Moving!", "I'm up!", "Advancing!", "Going!", "Cover me, I'm moving!" };

        public static readonly string[] SayCovering = new string[] { "Covering!", "Covering fire!", "I've got you covered!", "Suppressing!", "Go, I've got you!", "Firing!" };

        public static readonly string[] SayDuck = new string[] { "Reloading!", "Changing!", "Cover me!", "Ducking!", "Taking fire, getting down!" };

        public static readonly string[] SayHighGround = new string[] { "Taking the high ground!", "Get up top!", "Going up!", "I'll take the high ground!", "Up the stairs, go!", "Getting eyes from up there!" };

        public static readonly string[] SayToCover = new string[] { "Moving to cover!", "Behind that wall!", "Getting behind cover!", "Cover over there!", "Moving up to cover!" };

        public static readonly string[] SayExposed = new string[] { "Too exposed here, moving!", "I'm a sitting duck here!", "Can't stay here!", "Relocating!", "Need a better spot!" };

        public static readonly string[] SayAngle = new string[] { "Better angle over there!", "Repositioning!", "Flanking for a shot!", "I can't see them, moving!", "Shifting position!" };

        public static readonly string[] SayInPosition = new string[] { "In position!", "Set!", "Got a good angle here.", "I've got eyes on!", "Holding here!" };

        public static readonly string[] SayLedge = new string[] { "Going prone!", "Getting low behind this!", "Prone, covering!", "Down behind the ledge!" };

        /// <summary>
        /// All entries are lowercase. Short entries also occur inside longer ones: "gun" is part of
        /// "minigun" and "shotgun". "cannon" appears here and also in ArtilleryWords.
        /// </summary>
        private static readonly string[] GunWords = new string[] { "gun", "musket", "rifle", "pistol", "blunderbuss", "minigun", "gatling", "flintlock", "revolver", "sniper", "shotgun", "blaster", "laser", "cannon", "arquebus", "uzi", "smg" };

        /// <summary>
        /// Holds Candidate structs by value. To change a field of an element, read the element out,
        /// edit that copy, and write it back through the indexer; editing the copy alone leaves the
        /// list unchanged.
        /// </summary>
        private static readonly List<OverhaulUnit.Candidate> cands = new List<OverhaulUnit.Candidate>(24);

        /// <summary>
        /// Eleven values: zero first, then pairs of equal size with the positive value before the
        /// negative, growing from 20 to 140. A loop in index order therefore moves outward from
        /// zero and alternates sign at each step.
        /// </summary>
        private static readonly float[] EyeAngles = new float[] { 0f, 20f, -20f, 42f, -42f, 68f, -68f, 100f, -100f, 140f, -140f };

        /// <summary>
        /// Fixed at 16 elements, the largest of the RaycastHit arrays here.
        /// </summary>
        private static readonly RaycastHit[] eyeHits = new RaycastHit[16];

        /// <summary>
        /// Starts at -10 and is shared by every unit instead of kept per unit.
        /// </summary>
        private static float moraleAt = -10f;

        /// <summary>
        /// Starts at 100, the same value as redAvg, so the two begin equal.
        /// </summary>
        private static float blueAvg = 100f;

        private static float redAvg = 100f;

        private static readonly string[] SayPush = new string[] { "Moving up!", "Next cover!", "Push up!", "Advancing!", "Cover me, I'm moving!", "Go, I've got you!" };

        private static readonly string[] SayBound = new string[] { "Covering!", "Go, I'll cover!", "Moving when you're set!", "Holding, go!" };

        /// <summary>
        /// Fixed at 8 elements, the smallest of the RaycastHit arrays here.
        /// </summary>
        private static readonly RaycastHit[] pushHits = new RaycastHit[8];

        private static readonly string[] SayBlocked = new string[] { "Ha!", "Too slow!", "Blocked!", "Not today!", "Missed me!" };

        private static readonly string[] SayAmbush = new string[] { "NOW!", "Ambush!", "Get them!", "Surprise!" };

        /// <summary>
        /// A set, so adding an int that is already present changes nothing and HashSet.Add returns
        /// false.
        /// </summary>
        private static readonly HashSet<int> blockedWeapons = new HashSet<int>();

        /// <summary>
        /// All entries are lowercase. "wolves" is listed beside "wolf" because "wolf" is not a
        /// substring of "wolves". Fragments such as "saurus", "ceratops" and "tusk" can match
        /// inside longer names.
        /// </summary>
        private static readonly string[] BeastWords = new string[] { "horse", "mammoth", "wolf", "bear", "boar", "dragon", "raptor", "dino", "rex", "cow", "bull", "sheep", "chicken", "camel", "elephant", "shark", "lion", "tiger", "dog", "hound", "deer", "pig", "goat", "mount", "steed", "stallion", "pony", "rhino", "hippo", "croc", "spider", "turtle", "beast", "griffin", "unicorn", "pegasus", "cerberus", "serpent", "snake", "squirrel", "ostrich", "eagle", "wolves", "sabertooth", "smilodon", "tusk", "saurus", "ceratops", "bison", "buffalo", "moose", "hyena", "leopard", "panther", "cheetah", "jaguar", "llama", "walrus", "scorpion", "beetle" };

        /// <summary>
        /// Each entry contains a BeastWords entry. "bearer" holds "bear"; "bullet", "bully" and
        /// "bulldozer" hold "bull"; "coward" holds "cow"; "mountain" holds "mount"; "million" and
        /// "billion" hold "lion"; "rexx" holds "rex"; "dogma" holds "dog".
        /// </summary>
        private static readonly string[] NotBeastWords = new string[] { "bearer", "bullet", "coward", "mountain", "million", "billion", "bulldozer", "bully", "rexx", "dogma" };

        public static readonly string[] SayRetreat = new string[] { "Falling back!", "I'm hit, pulling back!", "Medic! MEDIC!", "I need to get out of here!", "Cover me, I'm hurt!", "Back! Get back!" };

        public static readonly string[] SayMedicGo = new string[] { "I've got you!", "Hold still!", "Let me see it!", "Stay with me, I'll patch you up!", "Medic coming through!", "Pressure, keep pressure on it!" };

        public static readonly string[] SayPatched = new string[] { "Thanks... I owe you.", "Alright, I'm good to go!", "Better. Let's go!", "Patched up!", "Thanks, mate!" };

        public static readonly string[] SayScatter = new string[] { "Spread out!", "Scatter!", "Don't bunch up!", "Break formation!", "Take cover, spread out!" };

        public static readonly string[] SayFormUp = new string[] { "Form up!", "On me, in line!", "Keep the line!", "Stay together!", "Advance in line!" };

        public static readonly string[] SayPickup = new string[] { "Got it back!", "There it is!", "That'll do!", "Armed again!" };

        public static readonly string[] SayClimb = new string[] { "Going up!", "Give me a hand- nevermind!", "Over the top!", "Climbing!" };

        public static readonly string[] SayBurning = new string[] { "I'M ON FIRE!", "AAAAAH!", "PUT IT OUT! PUT IT OUT!", "It burns! IT BURNS!", "GET IT OFF ME!", "WATER! WATER!" };

        public static readonly string[] SayHeadHit = new string[] { "Agh, my head!", "Ngh...", "Everything's spinning...", "What... hit me?", "Ugh, my head!" };

        public static readonly string[] SayChoke = new string[] { "*gurgle*", "*choking*", "Can't... breathe...", "*cough* *cough*", "Hhhk-" };

        public static readonly string[] SayGut = new string[] { "Oof- my gut!", "Gnnh!", "Right in the stomach...", "Hrrk!", "Oh God, my stomach..." };

        public static readonly string[] SayFalling = new string[] { "WAAAAAH!", "Whoa-whoa-WHOA!", "AAAAAAA-", "Nooooo-!" };

        public static readonly string[] SayZapped = new string[] { "GAAAH!", "Bzzhh-!", "Hnnnngh!", "AAGH!" };

        /// <summary>
        /// Lists one name three ways: joined, with a space, and with an underscore. Like GunWords,
        /// it contains "cannon".
        /// </summary>
        private static readonly string[] ArtilleryWords = new string[] { "cannon", "ballista", "catapult", "trebuchet", "hwacha", "mortar", "bombard", "artillery", "onager", "culverin", "howitzer", "siege", "davinci", "da vinci", "da_vinci", "springald", "mangonel" };

        /// <summary>
        /// Each entry contains "cannon", the ArtilleryWords entry it overlaps. The variants cover a
        /// space, an underscore, a hyphen and no separator.
        /// </summary>
        private static readonly string[] NotArtilleryWords = new string[] { "hand cannon", "handcannon", "hand_cannon", "hand-cannon", "arm cannon", "armcannon", "cannoneer pistol" };

        /// <summary>
        /// Maps an int to a bool. Static, so its entries stay for the life of the type unless they
        /// are removed.
        /// </summary>
        private static readonly Dictionary<int, bool> facingWeapons = new Dictionary<int, bool>();

        /// <summary>
        /// String keys use the default comparer, which is ordinal and case-sensitive, so "Cannon"
        /// and "cannon" would be separate entries.
        /// </summary>
        private static readonly Dictionary<string, bool> heavyShots = new Dictionary<string, bool>();

        /// <summary>
        /// Holds units, not weapon objects, and starts with room for 16.
        /// </summary>
        private static readonly List<OverhaulUnit> artyGuns = new List<OverhaulUnit>(16);

        private static readonly List<OverhaulUnit> aimNear = new List<OverhaulUnit>(32);

        public static readonly string[] SayArtyFire = new string[] { "Fire!", "Firing!", "Shot out!", "Fire in the hole!", "Loose!", "Away!", "On the way!", "Give 'em a broadside!" };

        public static readonly string[] SayArtyLane = new string[] { "Clear the line!", "Out of the way!", "Get clear, I'm firing!", "Move, you're in my shot!", "Clear the front!" };

        public static readonly string[] SayArtyGuard = new string[] { "Protect the gun!", "They're on the gun!", "Cover the crew!", "Get them off the gun!", "Guard the gun!" };

        public static readonly string[] SayArtyLaying = new string[] { "Target spotted, laying the gun!", "Adjusting aim!", "Bring it round!", "Range set!" };

        public static readonly string[] SayDodgeLane = new string[] { "Clear!", "Moving!", "Watch it!" };

        /// <summary>
        /// Starting capacity 48, the same as v5Scan and v5Near.
        /// </summary>
        private static readonly List<OverhaulUnit> apNear = new List<OverhaulUnit>(48);

        /// <summary>
        /// Internal rather than private, so other types in the same assembly can read these lines.
        /// The same holds for SayGoRight and SayGoWide.
        /// </summary>
        internal static readonly string[] SayGoLeft = new string[] { "I'll go round the left!", "Left side, with me!", "Going around left!", "Swing left!" };

        internal static readonly string[] SayGoRight = new string[] { "I'll go round the right!", "Right side, with me!", "Going around right!", "Swing right!" };

        internal static readonly string[] SayGoWide = new string[] { "This way, around them!", "Other way, cut through here!", "Follow me, we'll come in behind!", "Round the back!" };

        private static readonly string[] SayBurnScream = new string[] { "AAAAAAAH!", "AAGH! AAGH!", "IT BURNS!", "HELP ME!", "MAKE IT STOP!", "*screaming*", "GET IT OFF! GET IT OFF!", "AAAAH- *cough*" };

        /// <summary>
        /// Holds Rigidbody references, not units, and starts with room for 8.
        /// </summary>
        private static readonly List<Rigidbody> crushNear = new List<Rigidbody>(8);

        /// <summary>
        /// Created without a starting capacity, unlike the lists around it.
        /// </summary>
        private static readonly List<OverhaulUnit> dfOwners = new List<OverhaulUnit>();

        /// <summary>
        /// Starts at -1 and is shared by all units.
        /// </summary>
        private static int dfFrame = -1;

        /// <summary>
        /// Starts with room for 2048 ints, by far the largest first allocation of any list here.
        /// </summary>
        private static readonly List<int> dfIdx = new List<int>(2048);

        private static readonly List<OverhaulUnit> fireNear = new List<OverhaulUnit>(16);

        private static readonly string[] SayBurntGroan = new string[] { "*groans*", "Hhh... hhh...", "It hurts... it hurts...", "Water...", "*whimpers*", "I can't... feel my...", "Help me up...", "*ragged breathing*" };

        private static readonly string[] SayCaught = new string[] { "I'M ON FIRE!", "AAH! IT CAUGHT ME!", "PUT IT OUT!", "No no no NO!" };

        private static readonly string[] SayPatOut = new string[] { "*slaps out the flames*", "Phew- out, it's out!", "*coughing*" };

        /// <summary>
        /// Same fixed size of 12 as hits, but a separate array, so filling one leaves the other
        /// unchanged.
        /// </summary>
        private static readonly RaycastHit[] v53Hits = new RaycastHit[12];

        private static readonly List<OverhaulUnit> tackleNear = new List<OverhaulUnit>(16);

        /// <summary>
        /// RGBA with alpha 0.7. Its three colour channels are close together, so it reads as a
        /// near-neutral grey.
        /// </summary>
        private static readonly Color AshGrey = new Color(0.56f, 0.54f, 0.51f, 0.7f);

        private static readonly string[] SayTackle = new string[] { "AAAAAGH!", "GET OFF- GET IT OFF!", "HELP ME! HELP ME!", "*shrieking*", "MOVE!", "AAH- AAH- AAH!" };

        private static readonly string[] SayTackleWater = new string[] { "OUT OF MY WAY!", "MOVE! THE WATER!", "WATER! WATER!", "GET OUT OF THE WAY!" };

        private static readonly string[] SayTackled = new string[] { "HEY-!", "Oof-!", "Get off me!", "You're on fire- get off!", "AAH! Get away!", "What the-!" };

        /// <summary>
        /// Keyed by int like owSpread. They are separate dictionaries, so removing a key from one
        /// leaves the other as it was.
        /// </summary>
        private static readonly Dictionary<int, Vector3> owCentroid = new Dictionary<int, Vector3>();

        private static readonly Dictionary<int, float> owSpread = new Dictionary<int, float>();

        private static readonly List<OverhaulUnit> owNear = new List<OverhaulUnit>(32);

        private static readonly string[] SayHeadUp = new string[] { "*GASP*", "*cough* *hack*", "Hhhah-!", "*spluttering*" };

        private static readonly string[] SayLeap = new string[] { "WATER!", "AAAAAHH-!", "*screaming*", "Gotta-! AAAH!", "JUMP!" };

        private static readonly string[] SaySurface = new string[] { "*GASP*", "*cough* *cough*", "Pwah-!", "*gasp*... *gasp*", "*spluttering*" };

        private static readonly string[] SayStruggle = new string[] { "*glub*", "Help-!", "*splash* *splash*", "Can't-! *glub*" };

        private static readonly string[] SayPlunge = new string[] { "*glub*", "Hrk-!", "*bubbles*" };

        /// <summary>
        /// A scratch list of units starting at 48, separate from v5Near even though both have the
        /// same capacity.
        /// </summary>
        private static readonly List<OverhaulUnit> v5Scan = new List<OverhaulUnit>(48);

        private static readonly string[] SayDuel = new string[] { "You and me.", "Just us now.", "Come on then.", "I'll end this.", "Let's dance.", "Your move." };

        private static readonly string[] SayDuelTaunt = new string[] { "Too slow!", "Is that all?!", "Ha! Missed me!", "Get up!", "Come on, again!", "You call that a swing?", "Hah!" };

        private static readonly string[] SayFinish = new string[] { "Stay down.", "It's over.", "Rest now.", "Enough." };

        private static readonly List<OverhaulUnit> v5Near = new List<OverhaulUnit>(48);

        private static readonly string[] SayDrowning = new string[] { "*glub*", "Hhk-!", "*gasp*", "Help-! *glub*" };

        private static readonly string[] SayBreath = new string[] { "*GASP*", "*cough cough*", "Air!", "*gasp*... *gasp*" };

        private static readonly string[] SayExtinguished = new string[] { "Phew...", "*sizzle*", "Ahh... ahh..." };

        /// <summary>
        /// Dark brown at alpha 0.8. DirtDust below is lighter and more transparent at 0.65, and
        /// Soot is near black at 0.85.
        /// </summary>
        private static readonly Color DirtMud = new Color(0.3f, 0.23f, 0.15f, 0.8f);

        private static readonly Color DirtDust = new Color(0.52f, 0.47f, 0.38f, 0.65f);

        private static readonly Color Soot = new Color(0.07f, 0.065f, 0.06f, 0.85f);

        /// <summary>
        /// Internal and static, starting at -100. It is one value shared by all units, not kept per
        /// unit.
        /// </summary>
        internal static float LastBurnSeen = -100f;

        /// <summary>
        /// Neutral is the zero value, so an Emotion field that was never assigned reads Neutral.
        /// </summary>
        internal enum Emotion
        {
            Neutral,
            Scared,
            Dazed,
            Pain,
            Angry,
            Happy,
            Sad,
            Dying,
            Zapped,
            Focused,
            Intimidate,
            Squint
        }

        /// <summary>
        /// None is the zero value, so a Tech field that was never assigned reads None.
        /// </summary>
        private enum Tech
        {
            None,
            Thrust,
            Slash,
            Overhead,
            Low,
            Head
        }

        /// <summary>
        /// None is the zero value. The upper and lower states are separate enums, each with its own
        /// None.
        /// </summary>
        private enum NmUpper
        {
            None,
            HeadGrab,
            NeckGrab,
            Tension,
            Shock,
            SpineArch,
            DuckCover,
            Burning,
            Spasm
        }

        /// <summary>
        /// None is the zero value, which is a separate member from NmUpper.None.
        /// </summary>
        private enum NmLower
        {
            None,
            Woozy,
            Windmill,
            Shoved,
            Airborne,
            Roll,
            LedgeHang,
            Topple
        }

        /// <summary>
        /// None is the zero value, so an unset phase reads None.
        /// </summary>
        private enum CrawlPhase
        {
            None,
            Beat,
            Roll,
            Crawl,
            Wall,
            Last
        }

        /// <summary>
        /// Has no None member. The zero value is Reel, so a DeathStyle field that was never
        /// assigned reads Reel.
        /// </summary>
        private enum DeathStyle
        {
            Reel,
            Stumble,
            Spin,
            Knees,
            Wall,
            Ally
        }

        /// <summary>
        /// A class, so every variable that holds a rig points to the same object. tearStart starts
        /// at -10 and frontSign at 1. All other fields start null, false or zero until set.
        /// </summary>
        private class EyeRig
        {
            public GooglyEye eye;

            public Transform overlay;

            public Transform pupil;

            public Vector3 pupilScale;

            public GameObject pupilGo;

            public float radius;

            public Vector2 centre;

            public bool left;

            public GameObject spiral;

            public GameObject arc;

            public GameObject brow;

            public GameObject tear;

            public GameObject lid;

            public GameObject strain;

            public Transform openT;

            public Vector3 openScale;

            public Vector3 baseTarget;

            public float frontZ;

            public float tearStart = -10f;

            public float frontSign = 1f;
        }

        /// <summary>
        /// A class with references to a hand Rigidbody, a SpringJoint and a target Rigidbody. The
        /// float fields made, startDist, refreshed and mass start at zero.
        /// </summary>
        private class Hold
        {
            public Rigidbody hand;

            public SpringJoint joint;

            public Rigidbody target;

            public float made;

            public float startDist;

            public float refreshed;

            public float mass;
        }

        /// <summary>
        /// local and localOut are Vector3 structs, so assigning them stores copies; later changes
        /// to the source vectors do not carry over.
        /// </summary>
        private class Wound
        {
            public Rigidbody rig;

            public Vector3 local;

            public Vector3 localOut;

            public float severity;

            public float until;

            public float next;
        }

        /// <summary>
        /// None is the zero value, so an unset throw reads None.
        /// </summary>
        private enum Throw
        {
            None,
            Blowback,
            SpinOut,
            Crumple,
            Topple,
            Twist,
            Launch,
            LastGasp,
            Tumble
        }

        /// <summary>
        /// Stores joint settings as values. JointDrive and SoftJointLimit are Unity structs, so
        /// these fields are copies, and later edits to the joint do not change them.
        /// </summary>
        private class Fracture
        {
            public Rigidbody rig;

            public ConfigurableJoint joint;

            public JointDrive x;

            public JointDrive yz;

            public JointDrive slerp;

            public SoftJointLimit hiX;

            public SoftJointLimit loX;

            public SoftJointLimit y;

            public SoftJointLimit z;

            public ConfigurableJointMotion mx;

            public ConfigurableJointMotion my;

            public ConfigurableJointMotion mz;

            public Rigidbody parent;

            public Quaternion relTarget;

            public float born;

            public bool deform;

            public Vector3 breakLocal;

            /// <summary>
            /// Defaults to Vector3.up rather than zero, so it is a unit vector even if never
            /// assigned.
            /// </summary>
            public Vector3 breakOut = Vector3.up;
        }

        /// <summary>
        /// until starts at zero and wall at false until they are set.
        /// </summary>
        private class Grip
        {
            public Rigidbody hand;

            public SpringJoint joint;

            public float until;

            public bool wall;
        }

        /// <summary>
        /// None is the zero value, followed by Catch and Slide.
        /// </summary>
        private enum WallPhase
        {
            None,
            Catch,
            Slide
        }

        /// <summary>
        /// None is the zero value, so an unset grab reads None.
        /// </summary>
        private enum GrabMode
        {
            None,
            Wall,
            Ally
        }

        /// <summary>
        /// None is the zero value, so an unset clutch reads None.
        /// </summary>
        private enum ClutchKind
        {
            None,
            Wound,
            Bone,
            Stump
        }

        /// <summary>
        /// Has fields for both a SkinnedMeshRenderer and a MeshFilter. orig and copy are separate
        /// Mesh references, and the arrays start null until they are allocated.
        /// </summary>
        private class DMesh
        {
            public SkinnedMeshRenderer smr;

            public MeshFilter mf;

            public Transform tr;

            public Mesh orig;

            public Mesh copy;

            public Vector3[] baseV;

            public Vector3[] acc;

            public Vector3[] work;

            public BoneWeight[] bw;

            public Matrix4x4[] bind;

            public Transform[] bones;

            public Rigidbody[] boneRig;

            public Rigidbody owner;

            public Dictionary<Rigidbody, int[]> byRig;

            /// <summary>
            /// An array of lists. Allocating the array leaves every slot null until a List is
            /// created for it.
            /// </summary>
            public List<int>[] tris;

            public bool trisDirty;

            public bool dirty;

            public Vector3[] burnDir;

            public float[] lump;

            public float size;

            public float burn;

            public Matrix4x4[] m;

            public Matrix4x4[] mi;
        }

        /// <summary>
        /// lastDent starts at -10. Every other number starts at zero and the array references start
        /// null.
        /// </summary>
        private class DRig
        {
            public float thick;

            public float used;

            public float crushK;

            public float crushPending;

            public Vector3 crushCenterLocal;

            public Vector3 crushNormalLocal;

            public bool opened;

            public bool bent;

            public int crushStage;

            public Collider[] cols;

            public float[] colOrig;

            public Vector3[] colOrigSize;

            public float squashed;

            public float lastDent = -10f;
        }

        /// <summary>
        /// kind is a plain int, so no enum limits which values it can take.
        /// </summary>
        private class DOp
        {
            public int kind;

            public Rigidbody rig;

            public Vector3 c;

            public Vector3 d;

            public Vector3 e;

            public float r;

            public float w;

            public float depth;

            public float a;

            public float b;
        }

        /// <summary>
        /// Public. Steady is the zero value, and Persona is the outer key type of Pools.
        /// </summary>
        public enum Persona
        {
            Steady,
            Veteran,
            Rookie,
            Hothead,
            Joker,
            Caretaker,
            Stoic,
            Leader
        }

        /// <summary>
        /// Stand is the zero value, so an unset posture reads Stand.
        /// </summary>
        private enum Posture
        {
            Stand,
            Crouch,
            Prone
        }

        /// <summary>
        /// Stand is the zero value, so a default Candidate has plan Stand.
        /// </summary>
        private enum FirePlan
        {
            Stand,
            Kneel,
            Peek,
            Ledge,
            Lean
        }

        /// <summary>
        /// A struct, so copies are independent. A default Candidate has a zero position and score,
        /// plan Stand, and both flags false.
        /// </summary>
        private struct Candidate
        {
            public Vector3 p;

            public float score;

            public FirePlan plan;

            public float height;

            public bool cover;

            public bool exposed;

            public Vector3 leanSide;
        }

        /// <summary>
        /// Internal, so it is visible across the assembly. None is the zero value.
        /// </summary>
        internal enum HuntMode
        {
            None,
            Search,
            Hold,
            Other
        }

        /// <summary>
        /// None is the zero value, so an unset guard reads None.
        /// </summary>
        private enum GuardKind
        {
            None,
            Block,
            Back,
            Side,
            Duck
        }

        /// <summary>
        /// None is the zero value, so an unset mood reads None.
        /// </summary>
        private enum Mood
        {
            None,
            Trip,
            Fumble,
            Shock,
            Cower,
            Panic,
            Cheer,
            HelpUp,
            Rage,
            Taunt,
            Relief
        }

        /// <summary>
        /// The inner key type of Pools. Kill is the zero value, so an unassigned Line reads Kill.
        /// </summary>
        internal enum Line
        {
            Kill,
            Hurt,
            AllyDown,
            UnderFire,
            Charge,
            Rally,
            Scared,
            Victory,
            Taunt,
            Contact
        }

        /// <summary>
        /// None is the zero value, followed by Limp, Writhe and Crawl.
        /// </summary>
        private enum DownState
        {
            None,
            Limp,
            Writhe,
            Crawl
        }

        /// <summary>
        /// Internal, with None as the zero value.
        /// </summary>
        internal enum ApproachMode
        {
            None,
            Direct,
            Lane,
            Flank,
            Wide
        }

        /// <summary>
        /// A struct with a zero position, a zero score and cover false by default.
        /// </summary>
        internal struct DebugSpot
        {
            public Vector3 p;

            public float score;

            public bool cover;
        }

        /// <summary>
        /// Unknown is the zero value, so a HitSource that was never set reads Unknown.
        /// </summary>
        internal enum HitSource
        {
            Unknown,
            Enemy,
            Ally,
            Self
        }

        /// <summary>
        /// A struct, so a default entry has t zero and s null.
        /// </summary>
        internal struct ThoughtEntry
        {
            public float t;

            public string s;
        }
    }
}
