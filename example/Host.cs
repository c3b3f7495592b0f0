// The example host: plays the part of BepInEx and ROUNDS for the JJK Cards plug-in. It loads the plug-in
// on a GameObject, builds a match (camera, a plain floor, the card draft, two players), runs script lines
// and reports what happens: damage with its source, heals, deaths, blocks, locks, effects, HP.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Holds state across every match in the process. Plugin and the Chainloader entries persist, so
/// Boot does its work once. Events, locked and seen are emptied by each NewMatch.
/// </summary>
public static class Host
{
    /// <summary>
    /// A non-null value marks Boot as done. The component sits on a GameObject kept through scene
    /// loads, so it outlives every NewMatch.
    /// </summary>
    public static JJKCards.Plugin Plugin;
    /// <summary>
    /// Every line Say writes, in order, with its time stamp. NewMatch clears it, so it only covers
    /// the current match.
    /// </summary>
    public static readonly List<string> Events = new List<string>();
    public static bool Echo = true;
    /// <summary>
    /// Fallback positions by playerID: P1 at x -6 and P2 at x 6, both just above the floor's top at
    /// y 0. The point command uses them when the current map has no MapSpawn.
    /// </summary>
    public static readonly Vector2[] Spawns = { new Vector2(-6f, 0.5f), new Vector2(6f, 0.5f) };

    /// <summary>
    /// Last stunnedInput seen for each player, so Watch only reports changes. A player not yet
    /// recorded reads as false, so a player already locked on the first watched frame is reported
    /// as locked.
    /// </summary>
    static readonly Dictionary<Player, bool> locked = new Dictionary<Player, bool>();
    /// <summary>
    /// Instance IDs of plug-in behaviours already reported or deliberately hidden. HashSet.Add
    /// returning false is what stops Watch from repeating one.
    /// </summary>
    static readonly HashSet<int> seen = new HashSet<int>();

    /// <summary>
    /// Player numbers are 1-based: P(1) is players[0]. A number past the player count throws.
    /// </summary>
    public static Player P(int n) => PlayerManager.instance.players[n - 1];
    /// <summary>
    /// playerID 0 prints as P1, and a null player as nobody, so a death or damage with no source
    /// still prints.
    /// </summary>
    static string Name(Player p) => p == null ? "nobody" : "P" + (p.playerID + 1);
    /// <summary>
    /// Invariant culture makes "0.5" parse the same on every machine locale. Text that is not a
    /// number throws FormatException.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>
    /// A by-reference accessor to PlayerVelocity's field named velocity. Vel can therefore both
    /// read it and assign it in place, as with Vel(p) = Vector2.zero.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerVelocity, Vector2> Velocity = AccessTools.FieldRefAccess<PlayerVelocity, Vector2>("velocity");
    public static ref Vector2 Vel(Player p) => ref Velocity(p.data.playerVel);

    public static void Say(string line)
    {
        // Stamps with Time.time to two decimals, e.g. "[1.50] P1 blocks".
        line = $"[{Time.time:0.00}] {line}";
        Events.Add(line);
        if (Echo) Console.WriteLine(line);
    }

    // As BepInEx's chainloader: the plug-ins are known, the plug-in is put on a kept GameObject (Awake),
    // and the game's first frame runs its Start (the cards are built).
    public static void Boot()
    {
        // Makes Boot safe to call from every NewMatch.
        if (Plugin != null) return;
        // Reads the plug-in's own BepInPlugin attribute for its GUID. First throws if the class
        // has none.
        var meta = typeof(JJKCards.Plugin).GetCustomAttributes(typeof(BepInPlugin), false).Cast<BepInPlugin>().First();
        // These entries must exist before AddComponent. AddComponent runs the plug-in's Awake at
        // once, and any lookup of PluginInfos there has to find the plug-in and the maps library
        // already listed.
        Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = typeof(JJKCards.Plugin).Assembly.Location };
        Chainloader.PluginInfos["io.olavim.rounds.mapsextended"] = new PluginInfo
        {
            Metadata = new BepInPlugin("io.olavim.rounds.mapsextended", "MapsExtended", "1.0.0"),
            Location = typeof(MapsExt.CustomMap).Assembly.Location
        };
        // Used below to mark each .map file as written during this boot or kept from before.
        var started = DateTime.Now;
        var manager = new GameObject("BepInEx_Manager");
        // Keeps the manager, and so the plug-in, alive through the LoadScene in NewMatch.
        UnityEngine.Object.DontDestroyOnLoad(manager);
        Plugin = manager.AddComponent<JJKCards.Plugin>();
        // Set only after AddComponent returns, so during Awake this entry's Instance is still
        // null.
        Chainloader.PluginInfos[meta.GUID].Instance = Plugin;
        // Before is the prefix for both DoDamage and Heal. Harmony fills ___data from the
        // handler's data field and hands __state, the health before the call, to the matching
        // postfix.
        var harmony = new Harmony("example.host");
        harmony.Patch(AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.DoDamage)),
            new HarmonyMethod(typeof(Host), nameof(Before)), new HarmonyMethod(typeof(Host), nameof(AfterDamage)));
        harmony.Patch(AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.Heal)),
            new HarmonyMethod(typeof(Host), nameof(Before)), new HarmonyMethod(typeof(Host), nameof(AfterHeal)));
        // Both death paths share one postfix, so a phoenix death is reported the same way.
        harmony.Patch(AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.RPCA_Die)), postfix: new HarmonyMethod(typeof(Host), nameof(AfterDie)));
        harmony.Patch(AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.RPCA_Die_Phoenix)), postfix: new HarmonyMethod(typeof(Host), nameof(AfterDie)));
        var keys = Plugin.Config.Keys;
        // Counts distinct sections among the bound keys, e.g. "12 entries in 3 sections".
        Say($"config {Plugin.Config.ConfigFilePath}: {keys.Count} entries in {keys.Select(k => k.Section).Distinct().Count()} sections");
        var maps = System.IO.Path.Combine(Paths.PluginPath, "dalvovik-JJKCards");
        if (System.IO.Directory.Exists(maps))
            Say("map files: " + string.Join(", ", System.IO.Directory.GetFiles(maps, "*.map").OrderBy(f => f)
                .Select(f => System.IO.Path.GetFileName(f) + (System.IO.File.GetLastWriteTime(f) >= started ? " (written)" : " (kept)"))));
        // One frame, so the plug-in's Start runs and registers its cards before the count is read.
        StandInLoop.Frame();
        Say($"{CardRegistry.Cards.Count} cards built");
    }

    /// <summary>
    /// Health before the call, or 0 when the handler has no data.
    /// </summary>
    static void Before(CharacterData ___data, out float __state) => __state = ___data != null ? ___data.health : 0f;
    /// <summary>
    /// Reports only a real drop, measured as the change in health. For example, 100 before and 75
    /// after prints "takes 25". Damage that changes nothing prints nothing. Deaths are flushed
    /// after the line, so "dies" follows the hit that caused it.
    /// </summary>
    static void AfterDamage(CharacterData ___data, Player damagingPlayer, float __state)
    {
        if (___data != null && ___data.health < __state)
            Say($"{Name(___data.player)} takes {__state - ___data.health:0.#} from {Name(damagingPlayer)} (HP {___data.health:0.#}/{___data.maxHealth:0})");
        SayDeaths();
    }
    /// <summary>
    /// Reports only a rise, so a heal at full HP prints nothing.
    /// </summary>
    static void AfterHeal(CharacterData ___data, float __state)
    {
        if (___data != null && ___data.health > __state)
            Say($"{Name(___data.player)} heals {___data.health - __state:0.#} (HP {___data.health:0.#}/{___data.maxHealth:0})");
    }
    static readonly List<string> deaths = new List<string>();   // said after the damage that killed
    /// <summary>
    /// Queued instead of printed, so the order stays damage line, then death line.
    /// </summary>
    static void AfterDie(CharacterData ___data) => deaths.Add($"{Name(___data?.player)} dies");
    /// <summary>
    /// Clears after printing, so each death is printed once.
    /// </summary>
    static void SayDeaths() { foreach (var d in deaths) Say(d); deaths.Clear(); }

    // A new match: the scene is loaded again (only kept objects stay), then camera, floor, draft and two
    // players; the game-start hooks run.
    public static void NewMatch(int seed = 1)
    {
        // Boot comes first so its manager object already exists, marked to survive this scene
        // load.
        Boot();
        // Loading the scene removes every object not marked to be kept.
        SceneManager.LoadScene("Main");
        // A fixed seed makes UnityEngine.Random give the same sequence each run with the same
        // seed, so deals repeat.
        UnityEngine.Random.InitState(seed);
        // Only host bookkeeping is reset. Plugin and the Chainloader entries stay.
        Events.Clear(); locked.Clear(); seen.Clear();
        new GameObject("MainCam", typeof(Camera)).AddComponent<MainCam>().cam.orthographicSize = 20f;
        var map = new GameObject("Map").AddComponent<Map>();
        var floor = new GameObject("Floor");
        floor.transform.SetParent(map.transform, false);
        // Centred at y -1 with height 2, so the top face is at y 0, just under the spawns at y
        // 0.5. The floor spans x -30 to 30.
        MapLoader.Pose(floor.transform, new Vector2(0f, -1f), new Vector2(60f, 2f), 0f);   // 60 x 2, as a map's ground
        // Unit size because the transform's 60 x 2 scale sizes the collider.
        floor.AddComponent<BoxCollider2D>().size = Vector2.one;
        floor.AddComponent<SpriteRenderer>().sprite = MapLoader.Square();
        SetMap(map);
        new GameObject("CardChoice").AddComponent<CardChoice>().cards = CardRegistry.Cards.ToArray();
        for (int i = 0; i < 2; i++)
        {
            var p = PlayerPrefab.Spawn(i, i, Spawns[i]);
            // p is declared inside the loop body, so each handler captures its own player rather
            // than the last one.
            p.data.block.BlockAction += t => Say($"{Name(p)} blocks");
        }
        // Game-start hooks run before the first frame of the match.
        Hook(GameModeHooks.HookGameStart);
        StandInLoop.Frame();
    }

    public static void SetMap(Map map)
    {
        // Reuses the existing MapManager if one is present, otherwise creates it.
        var mm = MapManager.instance != null ? MapManager.instance : new GameObject("MapManager").AddComponent<MapManager>();
        // Destroys the previous map unless it is the same one. Loading a map file therefore
        // removes the plain floor.
        if (mm.currentMap?.Map != null && mm.currentMap.Map != map) UnityEngine.Object.Destroy(mm.currentMap.Map.gameObject);
        mm.currentMap = new MapWrapper { Map = map };
    }

    public static void Hook(string key)
    {
        // Steps the returned enumerator to its end in one call. Whatever it yields is not waited
        // on, so every hook finishes within this call.
        var run = GameModeManager.TriggerHook(key);
        while (run.MoveNext()) { }
    }

    // Advances the game, watching each frame for locks and new effects.
    public static void Wait(float seconds)
    {
        // 60 frames per second. The 1e-3 offset keeps float error from adding a frame:
        // Wait(1f/60f) gives 1 frame and Wait(1f) gives 60. Zero or negative seconds give no
        // frames.
        int frames = (int)Math.Ceiling(seconds * 60f - 1e-3f);
        for (int i = 0; i < frames; i++) { StandInLoop.Frame(); Watch(); }
    }

    static void Watch()
    {
        // Flushes any death not followed by a damage report, such as one caused without DoDamage.
        SayDeaths();
        foreach (var p in PlayerManager.instance.players)
        {
            bool now = p.data.input.stunnedInput;
            locked.TryGetValue(p, out bool was);
            if (now != was) Say(now ? $"{Name(p)} is locked" : $"{Name(p)} is free");
            locked[p] = now;
        }
        var fresh = new List<string>();
        foreach (var b in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
        {
            // Only types from the plug-in's assembly count, and each instance is reported at most
            // once.
            if (b.GetType().Assembly != typeof(JJKCards.Plugin).Assembly || !seen.Add(b.GetInstanceID())) continue;
            var owner = b.GetComponentInParent<Player>();
            // Prefixed with the owner only when the behaviour sits on the player's own object,
            // e.g. "P1+Name". A behaviour on a child, or on no player, gives just its type name.
            fresh.Add(owner != null && owner.gameObject == b.gameObject ? $"{Name(owner)}+{b.GetType().Name}" : b.GetType().Name);
        }
        if (fresh.Count > 0)
            Say("effects: " + string.Join(", ", fresh.GroupBy(x => x).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key)));
    }

    /// <summary>
    /// One frame pressed and one released, so every tap advances two frames.
    /// </summary>
    static void Tap(Player p, Action<GeneralInput, bool> set)
    {
        set(p.data.input, true);
        Wait(1f / 60f);
        set(p.data.input, false);
        Wait(1f / 60f);
    }

    /// <summary>
    /// The title is trimmed and matched ignoring case. An unknown title throws instead of returning
    /// null.
    /// </summary>
    public static CardInfo Card(string title) =>
        CardRegistry.Cards.FirstOrDefault(c => string.Equals(c.cardName, title.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException("no card titled " + title);

    // Runs one script line (see README).
    public static void Run(string line)
    {
        line = line.Trim();
        // Blank lines and lines starting with # are skipped.
        if (line.Length == 0 || line.StartsWith("#")) return;
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // p is null unless the second word is a valid player number. Commands that use p then
        // throw. For wait and map the second word is a number of seconds or a path, and p is
        // ignored.
        Player p = w.Length > 1 && int.TryParse(w[1], out int n) && n >= 1 && n <= PlayerManager.instance.players.Count ? P(n) : null;
        switch (w[0])
        {
            case "card":
                // The title is every word from the third on, so "card 1 Two Words" picks "Two
                // Words" for P1.
                var card = Card(string.Join(" ", w.Skip(2)));
                card.GetComponent<ApplyCardStats>().Pick(p);
                Say($"{Name(p)} picks {card.cardName}");
                Wait(1f / 60f);
                break;
            case "roll":
                var hand = CardChoice.instance.DealHand(p.playerID);
                Say($"{Name(p)} is dealt: " + string.Join(" | ", hand.Select(c => c.GetComponent<CardInfo>().cardName)));
                StandInLoop.Frame();   // the shown cards start: CustomCard.Start draws each (text fit, corner tag)
                Func<Transform, string> text = t => { var x = t.GetComponent<TMPro.TextMeshProUGUI>(); return $"{x.text} ({x.fontSize:0.#})"; };
                foreach (var c in hand)
                {
                    foreach (var b in c.GetComponentsInChildren<MonoBehaviour>(true)) seen.Add(b.GetInstanceID());   // a shown card is no effect
                    var d = c.GetComponentInChildren<CardInfoDisplayer>();
                    // Only active grid rows with exactly two children are printed, each as its two
                    // texts with their font sizes.
                    var rows = d.grid.transform.Cast<Transform>().Where(r => r.gameObject.activeSelf && r.childCount == 2).Select(r => text(r.GetChild(0)) + " " + text(r.GetChild(1)));
                    var label = c.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).FirstOrDefault(t => t.name == "ModNameText");
                    // When the corner tag exists its text is reported, otherwise the label's text.
                    var tag = label?.transform.Find("DalvovikCornerTag/Tag");
                    Say($"  {text(d.nameText.transform)} · {text(d.effectText.transform)} · {string.Join(", ", rows)} · "
                        + (tag != null ? "tag " + tag.GetComponent<TMPro.TextMeshProUGUI>().text : "label " + label?.text));
                }
                Wait(1f);
                break;
            case "at":
                // Places the player and zeroes its velocity, so speed carried from before the move
                // has no effect.
                p.transform.position = new Vector3(F(w[2]), F(w[3]), 0f);
                Vel(p) = Vector2.zero;
                p.GetComponent<PlayerCollision>().IgnoreWallForFrames(1);
                break;
            case "aim":
                // aim is the offset from the player to the target point. A player at (-6, 0.5)
                // aiming at (6, 0.5) gets (12, 0).
                p.data.input.aim = new Vector2(F(w[2]), F(w[3])) - (Vector2)p.transform.position;
                Wait(1f / 60f);
                break;
            case "shoot": Tap(p, (i, v) => i.fireHeld = v); break;
            case "block": Tap(p, (i, v) => i.blockHeld = v); break;
            case "cast": p.data.input.fireHeld = true; Wait(1f / 60f); Tap(p, (i, v) => i.blockHeld = v); p.data.input.fireHeld = false; Wait(1f / 60f); break; // block while fire is held (domain cast)
            case "jump": Tap(p, (i, v) => i.jumpHeld = v); break;
            case "hold":
                p.data.input.fireHeld = true;
                // Fire is held for the given number of seconds, then released, then one more frame
                // runs.
                Wait(F(w[2]));
                p.data.input.fireHeld = false;
                Wait(1f / 60f);
                break;
            case "move":
                // Any other direction word throws before input is set.
                p.data.input.move = w[2] switch { "left" => Vector2.left, "right" => Vector2.right, "up" => Vector2.up, "down" => Vector2.down, _ => throw new ArgumentException("direction: left, right, up or down") };
                Wait(F(w[3]));
                p.data.input.move = Vector2.zero;
                break;
            case "wait": Wait(F(w[1])); break;
            case "point":
                var mapSpawns = MapManager.instance.currentMap.Map.GetComponentsInChildren<MapSpawn>().OrderBy(s => s.Id).ToArray(); // a loaded map's own spawns
                foreach (var q in PlayerManager.instance.players)
                {
                    q.data.healthHandler.Revive();
                    // Player i goes to the i-th spawn by Id, wrapping with modulo. With one spawn
                    // both players share it. With none they use Spawns.
                    q.transform.position = mapSpawns.Length > 0 ? mapSpawns[q.playerID % mapSpawns.Length].transform.position : (Vector3)Spawns[q.playerID % 2];
                    q.GetComponent<PlayerCollision>().IgnoreWallForFrames(1);
                    Vel(q) = Vector2.zero;
                }
                Say("new point");
                // Battle-start hooks run after everyone is revived and placed.
                Hook(GameModeHooks.HookBattleStart);
                Wait(1f / 60f);
                break;
            // The second word is the file path.
            case "map": MapLoader.Load(w[1]); Wait(1f / 60f); break;
            case "status":
                foreach (var q in PlayerManager.instance.players)
                {
                    var fx = q.GetComponents<MonoBehaviour>().Where(b => b.GetType().Assembly == typeof(JJKCards.Plugin).Assembly).Select(b => b.GetType().Name);
                    Say($"{Name(q)} HP {q.data.health:0.#}/{q.data.maxHealth:0} at ({q.transform.position.x:0.##}, {q.transform.position.y:0.##}) vel ({Vel(q).x:0.#}, {Vel(q).y:0.#})"
                        + (q.data.dead ? " dead" : "") + (q.data.input.stunnedInput ? " locked" : "") + " cards [" + string.Join(", ", q.data.currentCards.Select(c => c.cardName)) + "] effects [" + string.Join(", ", fx) + "]");
                }
                break;
            // The exception leaves Run, so the rest of the script is not run.
            default: throw new ArgumentException("unknown command: " + line);
        }
    }
}
