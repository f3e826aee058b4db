/*
 * Binds a MelonPreferences category named K9Unit to its own file under MelonLoader's UserData
 * folder, declares each tunable as a typed entry with a default, a display name and a description,
 * then saves once so a first run writes a complete file. The entries are static fields that stay
 * null until Init runs, and callers read their Value when they need it. Logger wraps MelonLogger
 * with a [K9] prefix and drops Debug lines unless the DebugLogging entry is true, which is why
 * Init has to run before anything logs at Debug level.
 */
using MelonLoader;
using MelonLoader.Utils;
using K9_Patrol.Source;
using System.IO;

namespace K9_Patrol.Source
{
    // Everything here can be changed by hand without a rebuild. The file is
    // written on first run to:
    //
    //   UserData\NormeTo-K9Patrol\K9Patrol.cfg
    //
    // Delete it to get these defaults back.
    internal static class K9Config
    {
        /// <summary>
        /// Holds the file binding; every entry below is created on it, so all of them are saved to
        /// and read from K9Patrol.cfg.
        /// </summary>
        internal static MelonPreferences_Category Cat;

        internal static MelonPreferences_Entry<int> UnitCount;
        internal static MelonPreferences_Entry<float> SniffRadius;
        // How much contraband counts as "a normal amount" - the score at
        // which a dog smells you at the full SniffRadius. Above it the
        // radius reaches further; below it, closer.
        internal static MelonPreferences_Entry<float> ScentFullRadiusScore;
        internal static MelonPreferences_Entry<float> ScentMaxRadiusMultiplier;
        internal static MelonPreferences_Entry<float> RecheckInterval;
        internal static MelonPreferences_Entry<float> BodySearchStartDistance;
        internal static MelonPreferences_Entry<float> SearchCooldown;
        internal static MelonPreferences_Entry<float> PursuitSpeedMultiplier;
        internal static MelonPreferences_Entry<float> DogBaseSpeed;
        internal static MelonPreferences_Entry<float> DogAcceleration;
        internal static MelonPreferences_Entry<float> DogAngularSpeed;
        internal static MelonPreferences_Entry<float> CatchupStartDistance;
        internal static MelonPreferences_Entry<float> CatchupMaxMultiplier;
        internal static MelonPreferences_Entry<float> HardWarpDistance;
        internal static MelonPreferences_Entry<float> HardWarpVerticalDelta;
        internal static MelonPreferences_Entry<float> WarpCooldown;
        internal static MelonPreferences_Entry<float> DogAnimationSpeedScale;
        internal static MelonPreferences_Entry<bool> AmbientBarkEnabled;
        internal static MelonPreferences_Entry<float> AmbientBarkRadius;
        internal static MelonPreferences_Entry<float> AmbientBarkMinInterval;
        internal static MelonPreferences_Entry<float> AmbientBarkMaxInterval;
        // False by default. Logging happens a lot, so leave it off unless
        // you are chasing a problem.
        internal static MelonPreferences_Entry<bool> DebugLogging;

        /// <summary>
        /// HostNote ends the descriptions of the first sixteen entries created in Init and
        /// YoursNote ends the last six. They are only text that appears beside each entry in the
        /// file; this class applies no host-or-local rule itself.
        /// </summary>
        private const string HostNote = "MULTIPLAYER: the host decides this one for everybody. Your copy is only used when you are hosting.";
        private const string YoursNote = "MULTIPLAYER: this one is always yours, host or not.";

        /// <summary>
        /// Reads UnitCount.Value on every access instead of caching it, so it reflects whatever the
        /// entry holds at that moment; like every entry here, it throws a NullReferenceException if
        /// read before Init.
        /// </summary>
        public static int MaxUnitCount
        {
            get => UnitCount.Value;
        }

        internal static void Init()
        {
            // MelonEnvironment.UserDataDirectory is MelonLoader's UserData folder, so the file
            // lands in a NormeTo-K9Patrol subfolder there.
            string root = Path.Combine(MelonEnvironment.UserDataDirectory, "NormeTo-K9Patrol");
            string path = Path.Combine(root, "K9Patrol.cfg");
            // Creates the folder when it is missing and does nothing when it already exists; the
            // file is written inside it, so the folder has to exist before Save.
            Directory.CreateDirectory(root);

            Cat = MelonPreferences.CreateCategory("K9Unit");
            // Loading is only requested when the file already exists. On a first run there is
            // nothing to read, so the entries keep their defaults and the Save at the end writes
            // the file.
            Cat.SetFilePath(path, File.Exists(path), true);

            // The first argument to each CreateEntry is the key stored in the file, and the second
            // is the default a new file receives. A value saved under an old key is not read by a
            // renamed one, while the display name and description are only text. Nothing in Init
            // limits the range of any value read back.
            UnitCount = Cat.CreateEntry("UnitCount", 2, "Maximum K9 Units",
                "How many officer-and-dog pairs are out on patrol at once. They are put onto the game's own police foot-patrol routes, so more of them means you run into one more often, not that they hunt you harder. " + HostNote);

            SniffRadius = Cat.CreateEntry("SniffRadius", 10f, "Sniff Radius (m)",
                "How far a dog can smell contraband, in metres, as a starting point rather than a fixed distance. What you are carrying stretches or shrinks it: see Scent Score For Full Sniff Radius below, and K9Scents.cfg for the per-drug and per-packaging numbers. A wall, floor or door between you and the dog cuts whatever is left to about a third. In multiplayer the host's K9Scents.cfg is used for everybody, the same as this setting - and that file is also where the backpack number lives, under [containers]. " + HostNote);

            ScentFullRadiusScore = Cat.CreateEntry("ScentFullRadiusScore", 20f, "Scent Score For Full Sniff Radius",
                "How much contraband counts as \"a normal amount\". Carry that much and the dog smells you at the full Sniff Radius; carry less and it has to get closer; carry more and it reaches further, up to the cap below. The scores come from K9Scents.cfg, where one unit of any loose drug is worth 1. At 20, a full stack of loose product is smelled at the full radius, ten of it at about half that, and it takes thirty to reach the cap. LOWER THIS NUMBER to make the dogs sharper; raise it to let yourself carry more before you are noticed. " + HostNote);
            ScentMaxRadiusMultiplier = Cat.CreateEntry("ScentMaxRadiusMultiplier", 1.5f, "Maximum Sniff Radius Multiplier",
                "A hard limit on how far a huge stash can push the sniff radius, written as a multiple of Sniff Radius. At 1.5 with the default 10 m radius, no amount of contraband will ever let a dog smell you from beyond 15 m. " + HostNote);
            RecheckInterval = Cat.CreateEntry("RecheckInterval", 0.2f, "Detection Poll Interval (s)",
                "How often, in seconds, each dog checks whether anyone nearby is carrying. Lower makes them react faster and costs a little more performance; there is no reason to go below 0.1 or above about 1. " + HostNote);

            BodySearchStartDistance = Cat.CreateEntry("BodySearchStartDistance", 1.25f, "Body Search Start Distance (m)",
                "Metres. How close the officer has to actually get before the body search begins. That is the game's own search, with all the consequences that normally come with it. Raise it and you get searched from further away; lower it and the officer has to walk right up to you. " + HostNote);
            SearchCooldown = Cat.CreateEntry("SearchCooldown", 30f, "Search Cooldown (s)",
                "Seconds of peace after a search before any K9 will start on the same person again. It is shared between all the dogs, so being cleared by one officer does not hand you straight to the next. " + HostNote);

            PursuitSpeedMultiplier = Cat.CreateEntry("PursuitSpeedMultiplier", 1.25f, "Officer Pursuit Speed Multiplier",
                "How much faster the officer moves while chasing you, compared to their normal patrol speed. 1 is no faster at all; 1.25 is a quarter faster. The boost is given back the moment the chase ends. " + HostNote);
            DogBaseSpeed = Cat.CreateEntry("DogBaseSpeed", 3f, "Dog Base Speed",
                "The dog's ordinary speed in metres per second, while it is trotting along beside its handler. It goes faster than this only when it has fallen behind. See the two catch-up settings below. " + HostNote);
            DogAcceleration = Cat.CreateEntry("DogAcceleration", 14f, "Dog Acceleration",
                "How quickly the dog gets up to speed and slows down again. High numbers look eager and a bit twitchy; low numbers make it drift into a stop like it is on ice. " + HostNote);

            // How fast the dog swings round WHILE MOVING, not how fast it
            // spins on the spot to face someone.
            DogAngularSpeed = Cat.CreateEntry("DogAngularSpeed", 720f, "Dog Angular Speed",
                "How fast the dog can swing round WHILE IT IS MOVING, in degrees per second, so how tightly it corners. 720 is two full turns a second, brisk enough that it never looks like it is steering a bus. How fast it spins on the spot to face someone is fixed, and is not this setting. " + HostNote);

            CatchupStartDistance = Cat.CreateEntry("CatchupStartDistance", 6f, "Catch-up Start Distance (m)",
                "Metres. How far behind its handler the dog is allowed to drift before it breaks into a run to catch up. " + HostNote);
            // The display name and description both give this as a multiple of DogBaseSpeed, so at
            // the defaults the ceiling works out to 3 × 2.2 = 6.6 m/s.
            CatchupMaxMultiplier = Cat.CreateEntry("CatchupMaxMultiplier", 2.2f, "Catch-up Max Speed Multiplier",
                "The fastest the dog is allowed to go while catching up, as a multiple of Dog Base Speed. 2.2 means it can sprint at a little over twice its walking pace. It eases back down as it closes the gap rather than stopping dead. " + HostNote);

            HardWarpDistance = Cat.CreateEntry("HardWarpDistance", 30f, "Hard Warp Distance (m)",
                "Metres. A dog that ends up further than this from its handler gives up walking and teleports back to them. Stairs, doorways and lifts strand dogs, and this is what rescues them. Seeing dogs blink around? Raise it. Seeing dogs stuck far behind? Lower it. " + HostNote);
            HardWarpVerticalDelta = Cat.CreateEntry("HardWarpVerticalDelta", 5f, "Hard Warp Vertical Delta (m)",
                "Metres of height difference that also triggers the teleport above, even when the dog is not far away on the map. This is the one that fetches a dog left on the floor below when its handler goes upstairs. " + HostNote);
            WarpCooldown = Cat.CreateEntry("WarpCooldown", 4f, "Warp Cooldown (s)",
                "The shortest gap allowed between two teleports, so a dog that cannot find its way cannot strobe in and out of existence. " + HostNote);

            // Kept local: how fast this machine's animator plays the legs is
            // purely cosmetic.
            DogAnimationSpeedScale = Cat.CreateEntry("DogAnimationSpeedScale", 4.5f, "Dog Animation Speed",
                "How fast the dog's legs move, as a multiplier, when it is running at full speed. Raise it if the dog looks like it is skating; lower it if its legs look like they are spinning. It scales with how fast the dog is actually going, so changing Dog Base Speed does not require changing this too. " + YoursNote);

            AmbientBarkEnabled = Cat.CreateEntry("AmbientBarkEnabled", true, "Dogs Bark While Idle",
                "true (default): a K9 woofs to itself now and then while patrolling, as long as somebody is close enough to hear it. That is just ambience. The urgent bark it makes when it has actually smelled something on you is a different sound and is not affected by this. Set false for silent dogs. " + YoursNote);
            AmbientBarkRadius = Cat.CreateEntry("AmbientBarkRadius", 15f, "Idle Bark Audible Radius (m)",
                "Metres. A patrolling dog only bothers woofing if somebody is within this far of it, so the map is not full of barking you cannot hear. " + YoursNote);
            AmbientBarkMinInterval = Cat.CreateEntry("AmbientBarkMinInterval", 14f, "Idle Bark Minimum Gap (s)",
                "Seconds. The shortest gap there can be between two woofs from the same dog. " + YoursNote);
            AmbientBarkMaxInterval = Cat.CreateEntry("AmbientBarkMaxInterval", 45f, "Idle Bark Maximum Gap (s)",
                "Seconds. The longest gap there can be between two woofs. Each dog rolls a new gap at random between the minimum and this one, so they do not all bark in time with each other. " + YoursNote);

            DebugLogging = Cat.CreateEntry("DebugLogging", false, "Enable Debug Logging",
                "Writes a lot of extra detail to MelonLoader\\Latest.log. TURN THIS ON BEFORE REPORTING A PROBLEM and attach the log: how the dog worked out what it could smell, and how it decided where to walk, are both completely silent without it. If the problem is in a multiplayer game, turn it on for everyone in the lobby and send every log. One machine on its own almost never shows what went wrong. " + YoursNote);

            // MelonPreferences.Save writes every registered category, so this creates the file on
            // a first run and writes each entry with its current value and description.
            MelonPreferences.Save();
        }
    }

    // Thin wrapper so the rest of the mod does not depend on
    // MelonLogger directly, and so the debug line can be switched off
    // without every call site having to remember to check.
    public static class Logger
    {
        /// <summary>
        /// DebugLogging.Value is read on every call, so a change to the entry takes effect at the
        /// next line rather than once at startup; an interpolated message is still built by the
        /// caller even when the line is dropped.
        /// </summary>
        internal static void Debug(string msg) { if (K9Config.DebugLogging.Value) MelonLoader.MelonLogger.Msg("[K9 Debug] " + msg); }
        /// <summary>
        /// Warning, Error and Msg write whatever DebugLogging holds and never touch it, so they
        /// work before Init; only Debug needs the entry to exist.
        /// </summary>
        internal static void Warning(string msg) => MelonLoader.MelonLogger.Warning("[K9] " + msg);
        internal static void Error(string msg) => MelonLoader.MelonLogger.Error("[K9] " + msg);
        internal static void Msg(string msg) => MelonLoader.MelonLogger.Msg("[K9] " + msg);
    }
}
