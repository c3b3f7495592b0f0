using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JJKCards.Util;

namespace JJKCards.Core
{
    // Technique cancel: while a player is nullified, every technique object they own is ended. The nullified time is
    // sent to remote clients, and each client destroys its own copy of the visuals.
    internal static class Nullify
    {
        /// <summary>
        /// Absolute end times in Time.time, keyed by playerID. Entries are only dropped by
        /// ClearAll, and an expired one reads as not nullified.
        /// </summary>
        private static readonly Dictionary<int, float> Until = new Dictionary<int, float>();

        internal static bool IsNullified(Player p) => p != null && Until.TryGetValue(p.playerID, out float u) && UnityEngine.Time.time < u;
        internal static float Remaining(Player p) => p != null && Until.TryGetValue(p.playerID, out float u) ? UnityEngine.Mathf.Max(0f, u - UnityEngine.Time.time) : 0f;

        internal static void ApplyNetworked(Player p, float seconds)
        {
            if (p == null) return;
            Apply(p.playerID, seconds);
            // The sender applies locally first and then only notifies others, so no client applies
            // it twice.
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(Nullify), nameof(RPCA_Nullify), p.playerID, seconds);
        }

        [UnboundRPC]
        public static void RPCA_Nullify(int playerID, float seconds) => Apply(playerID, seconds);

        internal static void ClearAll() => Until.Clear();

        private static void Apply(int playerID, float seconds)
        {
            float u = UnityEngine.Time.time + seconds;
            // Keeps the later end, so a short nullify never cuts a longer one short. For example,
            // with an end at 12 and a 1 s apply at time 10, the end stays 12.
            if (!Until.TryGetValue(playerID, out float prev) || prev < u) Until[playerID] = u;
            Player p = Players.ById(playerID);
            // The timer is already recorded, so an unknown player still counts as nullified if it
            // appears before the end.
            if (p == null) return;
            Sfx.Play("nullify", 0.8f, 1.0f);
            // NullifyFx destroys itself when the nullify ends, so a later apply usually adds a
            // fresh one whose Start builds a new sprite.
            var fx = p.GetComponent<NullifyFx>() ?? p.gameObject.AddComponent<NullifyFx>();
            fx.enabled = true;
            // End anything already out.
            foreach (TechniqueObject o in TechniqueObject.All.ToArray())
            {
                // Loops over a snapshot because Cancel can disable the object, and its OnDisable
                // removes it from All.
                if (o != null && o.Owner == p) o.Cancel();
            }
        }
    }

    // A swaying marker above the head while nullified, so the player and everyone around sees why their techniques wont come out.
    public class NullifyFx : MonoBehaviour
    {
        private Player player;
        private SpriteRenderer sr;

        private void Start()
        {
            player = GetComponent<Player>();
            // Falls back to the glow sprite when no "nullify" sprite is found.
            sr = Fx.MakeSprite("JJK_Nullified", Fx.Sprite("nullify", 0.5f, 0.5f) ?? Visuals.GlowSprite, new Color(0.85f, 0.85f, 0.9f, 0.9f), 26, transform);
            sr.transform.localPosition = new Vector3(0f, 1.25f, 0f);
            sr.transform.localScale = Vector3.one * 0.9f;
        }

        private void Update()
        {
            if (player == null || sr == null) return;
            // The sprite and the component go together, leaving nothing behind for the next apply
            // to reuse.
            if (!Nullify.IsNullified(player) || player.data == null || player.data.dead)
            {
                UnityEngine.Object.Destroy(sr.gameObject);
                UnityEngine.Object.Destroy(this);
                return;
            }
            sr.enabled = BodyVisibility.Visible(player);
            // Sways up to 8 degrees either way, one full swing about every 0.7 s (2π/9).
            sr.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 9f) * 8f);
        }
    }

    // Timed button lockout: sets stunnedInput, which every PlayerInput already respects, so movement, shooting and
    // blocking all switch off while any reason is still running.
    public class InputLock : MonoBehaviour
    {
        /// <summary>
        /// One end time per reason. Expired entries are never removed, only ignored by Active.
        /// </summary>
        private readonly Dictionary<string, float> reasons = new Dictionary<string, float>();
        private CharacterData data;
        private bool applied;

        internal static void Set(Player p, string reason, float seconds)
        {
            if (p == null) return;
            InputLock l = p.GetComponent<InputLock>() ?? p.gameObject.AddComponent<InputLock>();
            // A zero or negative length holds the lock until it is cleared.
            float end = seconds <= 0f ? float.MaxValue : Time.time + seconds;
            // Overwrites that reason's end, so a later, shorter Set for the same reason shortens
            // the lock.
            l.reasons[reason] = end;
            l.enabled = true;
            // Applied at once rather than on the next Update, so input stops this frame.
            l.Apply();
        }

        internal static void Clear(Player p, string reason)
        {
            InputLock l = p != null ? p.GetComponent<InputLock>() : null;
            if (l == null) return;
            l.reasons.Remove(reason);
            l.Apply();
        }

        internal static void ClearAll(Player p)
        {
            InputLock l = p != null ? p.GetComponent<InputLock>() : null;
            if (l == null) return;
            l.reasons.Clear();
            l.Apply();
        }

        internal static bool IsLocked(Player p)
        {
            InputLock l = p != null ? p.GetComponent<InputLock>() : null;
            return l != null && l.Active();
        }

        /// <summary>
        /// AddComponent in Set runs Awake on an active object before Apply, so data is ready there.
        /// </summary>
        private void Awake() => data = GetComponent<CharacterData>();

        private bool Active()
        {
            float t = Time.time;
            foreach (KeyValuePair<string, float> r in reasons)
            {
                if (r.Value > t) return true;
            }
            return false;
        }

        // Applied every frame, from our own Update, so the lock also ends on its own once every reason has run out.
        private void Update() => Apply();

        private void Apply()
        {
            // Only the local player's input is written. Remote copies keep the reasons but never
            // touch stunnedInput.
            if (data == null || data.input == null || !Players.IsLocal(data)) return;
            // A dead player is never held locked.
            if (Active() && !data.dead)
            {
                data.input.stunnedInput = true;
                applied = true;
            }
            else if (applied)
            {
                // Restores to the real stun state rather than false, so a stun still running is
                // kept. The applied flag means stunnedInput is only written back when this lock
                // set it.
                data.input.stunnedInput = data.isStunned;
                applied = false;
            }
        }

        private void OnDisable()
        {
            // Disabling mid-lock gives input back the same way Apply does.
            if (applied && data != null && data.input != null) data.input.stunnedInput = data.isStunned;
            applied = false;
        }
    }

    // Holds a player at a world point by steering their velocity toward it on every physics step.
    public class Pin : MonoBehaviour
    {
        private CharacterData data;
        private Vector2 point;
        private float until;

        // Counteracts the mover's own fall, so a pinned player stays at the point.
        private const float BuiltInGravity = 20f;

        /// <summary>
        /// If the field is not found this is null and FixedUpdate does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo VelocityField = HarmonyLib.AccessTools.Field(typeof(PlayerVelocity), "velocity");

        internal static bool IsPinned(Component c)
        {
            Pin p = c.GetComponent<Pin>();
            // Release only zeroes until and never disables, so both checks are needed.
            return p != null && p.enabled && Time.time < p.until;
        }

        internal static void Hold(Player p, Vector2 at, float seconds)
        {
            if (p == null) return;
            Pin pin = p.GetComponent<Pin>() ?? p.gameObject.AddComponent<Pin>();
            // data is set here, not in Awake, so a Pin added any other way never moves anything.
            pin.data = p.data;
            pin.point = at;
            // A repeated Hold replaces both the point and the end time.
            pin.until = Time.time + seconds;
            pin.enabled = true;
        }

        internal static void Release(Player p)
        {
            Pin pin = p != null ? p.GetComponent<Pin>() : null;
            if (pin != null) pin.until = 0f;
        }

        private void FixedUpdate()
        {
            if (data == null || Time.time >= until || data.playerVel == null || VelocityField == null) return;
            // Scaled by TimeHandler.timeScale, so the velocity matches the distance the transform actually moves in a step.
            float dt = Time.fixedDeltaTime * TimeHandler.timeScale;
            // A zero time scale skips the step rather than dividing by zero.
            if (dt <= 0f) return;
            // Clamped, so the pull toward the point never becomes a single huge jump.
            Vector2 v = (point - (Vector2)transform.position) / Mathf.Max(dt, 0.005f);
            v = Vector2.ClampMagnitude(v, 25f);
            v.y += BuiltInGravity * dt; // see BuiltInGravity: counteracts the mover's own unconditional fall
            VelocityField.SetValue(data.playerVel, v);
            // Keeps sinceGrounded at 0 while held.
            data.sinceGrounded = 0f;
        }
    }

    // Repositioning that does not visibly flick a remote player: the collision's last position is moved along with the
    // transform, so the mover reads no movement this frame, walls are ignored briefly, and a remote player's movement
    // sync pauses for a moment.
    internal static class Warp
    {
        private static readonly System.Reflection.FieldInfo LastPosField = HarmonyLib.AccessTools.Field(typeof(PlayerCollision), "lastPos");
        private static readonly System.Reflection.FieldInfo VelocityField = HarmonyLib.AccessTools.Field(typeof(PlayerVelocity), "velocity");

        internal static void SetVelocity(Player p, UnityEngine.Vector2 v)
        {
            if (p == null || p.data == null || p.data.playerVel == null || VelocityField == null) return;
            // Replaces the whole velocity, and does nothing if the field cannot be found.
            VelocityField.SetValue(p.data.playerVel, v);
        }

        internal static void MoveTo(Player p, UnityEngine.Vector2 pos)
        {
            if (p == null) return;
            UnityEngine.Transform t = p.transform;
            // Keeps the current z.
            t.position = new UnityEngine.Vector3(pos.x, pos.y, t.position.z);
            PlayerCollision col = p.GetComponent<PlayerCollision>();
            if (col != null)
            {
                if (LastPosField != null) LastPosField.SetValue(col, pos);
                // Two frames of wall ignoring, so the collision check does not push back from the
                // new spot.
                col.IgnoreWallForFrames(2);
            }
            if (!Players.IsLocal(p.data))
            {
                Photon.Pun.SyncPlayerMovement sm = p.GetComponent<Photon.Pun.SyncPlayerMovement>();
                // 0.3 s without incoming sync, so the owner's stale position does not pull the
                // remote copy back.
                if (sm != null) sm.SetDontSyncFor(0.3f);
            }
        }
    }
}
