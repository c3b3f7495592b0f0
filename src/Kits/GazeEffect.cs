using System;
using System.Collections.Generic;
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
	// Ranta's Gaze: a bullet from the holder that lands on an enemy freezes them for a while (longer with
	// extra copies, up to a cap). Eyes circle the frozen target and a dotted line runs to them from the
	// holder. The freeze ends by the clock, when either side dies or stops playing, when the holder is
	// nullified, or when a wall stands between them. Every new shot of the holder releases all of their
	// gazes; with Unblinking, the next hit on a freed target inside a short window deals bonus damage.
	// A released target is immune to new gazes for a moment.
	public class GazeEffect : Technique
	{
		/// <summary>
		/// Target playerID to the time until which that target's next hit is a breaking shot. It is
		/// filled only where IsLocal holds.
		/// </summary>
		private readonly Dictionary<int, float> breakingShot = new Dictionary<int, float>();
		/// <summary>
		/// A scratch list shared by every holder. It is cleared before and after use so no holder
		/// sees another's targets.
		/// </summary>
		private static readonly List<Player> Freed = new List<Player>();

		// Base freeze plus a bit per extra copy, capped.
		internal float MaxFreeze => Mathf.Min(Mathf.Max(0.5f, Plugin.GazeFreezeCap.Value),
			Plugin.GazeMaxFreeze.Value + Mathf.Max(0f, Plugin.GazeFreezePerCopy.Value) * Copies.Extra(player, "Ranta's Gaze"));

		/// <summary>
		/// Knockback of a breaking shot, passed to HitPlayer with the bonus damage.
		/// </summary>
		private const float BreakingShotKnockback = 900f;

		private Gun gun;
		private Action<GameObject> shotHandler;

		private bool Unblinking => GetComponent<UnblinkingMarker>() != null;

		protected override void Awake()
		{
			base.Awake();
			// The delegate is created once so that the same instance can later be removed with -=.
			// A fresh lambda would not match and would stay subscribed.
			shotHandler = delegate { OnShot(); };
		}

		// Every shot releases the holder's gazes; with Unblinking, each freed target is marked for a breaking shot.
		private void OnShot()
		{
			Freed.Clear();
			// This releases without an RPC.
			FrozenState.ReleaseAllBy(player, false, Freed);
			// Breaking shots are armed only where IsLocal holds, and only if some gaze was
			// actually freed.
			if (Freed.Count == 0 || !IsLocal || !Unblinking) return;
			// The window is floored at 0.2 s. For example, a setting of 0.1 still gives 0.2 s.
			float until = Time.time + Mathf.Max(0.2f, Plugin.UnblinkingWindow.Value);
			foreach (Player p in Freed)
				if (p != null) breakingShot[p.playerID] = until;
			Freed.Clear();
		}

		private void Start() => BindGun();
		private void OnDestroy()
		{
			UnbindGun();
			// Losing the effect releases every gaze it holds, so no target stays frozen by a
			// holder that is gone.
			FrozenState.ReleaseAllBy(player, false);
		}

		private void Update()
		{
			if (data != null && data.weaponHandler != null && data.weaponHandler.gun != gun) BindGun();
		}

		private void BindGun()
		{
			// Unbinding first keeps the handler from being attached twice.
			UnbindGun();
			gun = data != null && data.weaponHandler != null ? data.weaponHandler.gun : null;
			if (gun != null) gun.ShootPojectileAction += shotHandler;
		}

		private void UnbindGun()
		{
			if (gun != null) gun.ShootPojectileAction -= shotHandler;
			gun = null;
		}

		// Called when one of the holder's bullets hits a player (vel is the bullet's velocity). A marked
		// target takes a breaking shot instead of being frozen again.
		internal void OnBulletHit(Player target, float dealt, Vector2 vel)
		{
			if (!Alive || Nullified || !IsEnemy(target)) return;
			// A blocking target is neither frozen nor hit. Its breaking-shot mark survives because
			// this check comes first.
			if (target.data.block != null && target.data.block.IsBlocking()) return;
			// This must run before the immunity check. Release makes the freed target immune, so
			// checking immunity first would cancel every breaking shot.
			if (BreakingShot(target, dealt, vel)) return;
			if (FrozenState.IsFrozen(target) || FrozenState.IsImmune(target)) return;
			// The gaze needs a clear line to the target.
			if (Technique.Blocked(transform.position, target.transform.position, transform.root, target.transform.root)) return;
			// The holder computes the duration from its own copy count and sends it, so every
			// machine freezes for the same time.
			float max = MaxFreeze;
			RPCA_Freeze(target.playerID, player.playerID, max);
			if (Players.Networked) NetworkingManager.RPC_Others(typeof(GazeEffect), nameof(RPCA_Freeze), target.playerID, player.playerID, max);
		}

		private bool BreakingShot(Player target, float dealt, Vector2 vel)
		{
			if (!breakingShot.TryGetValue(target.playerID, out float until)) return false;
			// A mark is used up by the first hit that reaches here, even a late or zero-damage
			// one. Returning false then lets that hit try to freeze instead.
			breakingShot.Remove(target.playerID);
			if (Time.time > until || !Unblinking || dealt <= 0f) return false;
			// If the bullet is almost still (speed under 0.1), push from the holder toward the
			// target instead.
			Vector2 dir = vel.sqrMagnitude > 0.01f ? vel.normalized : ((Vector2)target.transform.position - (Vector2)transform.position).normalized;
			// For example, 20 dealt with a bonus of 0.5 adds 10.
			float extra = dealt * Mathf.Max(0f, Plugin.UnblinkingBonus.Value);
			HitPlayer(target, dir, extra, BreakingShotKnockback, 0.3f);
			if (Once.First("unblinking")) Plugin.Log?.LogInfo($"Unblinking: first breaking shot (+{extra:0.#} on player {target.playerID}).");
			RPCA_BreakingShot(target.playerID);
			if (Players.Networked) NetworkingManager.RPC_Others(typeof(GazeEffect), nameof(RPCA_BreakingShot), target.playerID);
			return true;
		}

		// Sound and visuals of a breaking shot on every machine; the damage itself goes through HitPlayer.
		[UnboundRPC]
		public static void RPCA_BreakingShot(int targetID)
		{
			Player target = Players.ById(targetID);
			// The sound plays even when the target is gone or hidden; the visuals do not.
			Sfx.Play("gaze", 0.9f, 0.75f);
			if (target == null || target.data == null || target.data.dead || !BodyVisibility.Visible(target)) return;
			Vector2 c = target.transform.position;
			float r = Players.Radius(target);
			Fx.Ring(c, r * 3.2f, r * 0.6f, new Color(0.75f, 0.55f, 1f, 0.95f), 0.25f);
			Fx.Flash(c, r * 4f, new Color(0.9f, 0.8f, 1f, 0.8f), 0.14f);
			for (int i = 0; i < 4; i++)
			{
				// Four slashes at 45°, 135°, 225° and 315° form an X.
				float a = i * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
				Fx.Slash(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r * 1.6f, a * Mathf.Rad2Deg, r * 1.6f, new Color(0.92f, 0.85f, 1f, 0.9f), 0.18f, 27);
			}
			GamefeelManager.GameFeel(Vector2.right * 1.2f);
		}

		// Starts (or restarts) the freeze on the target on every machine.
		[UnboundRPC]
		public static void RPCA_Freeze(int targetID, int aggressorID, float max)
		{
			Player target = Players.ById(targetID);
			Player aggressor = Players.ById(aggressorID);
			if (target == null || aggressor == null || target.data == null || target.data.dead) return;
			// A target has at most one FrozenState. A new freeze reuses it and restarts the clock.
			FrozenState s = target.GetComponent<FrozenState>() ?? target.gameObject.AddComponent<FrozenState>();
			s.Begin(aggressor, max);
		}

		[UnboundRPC]
		public static void RPCA_Unfreeze(int targetID)
		{
			Player target = Players.ById(targetID);
			FrozenState s = target != null ? target.GetComponent<FrozenState>() : null;
			// Passing false keeps a received release from sending another RPC.
			if (s != null) s.Release(false);
		}
	}

	// The freeze on a target: remembers who holds it, locks the target's input on the target's own
	// machine, draws the eyes and the line, and leaves a short immunity once released.
	public class FrozenState : MonoBehaviour
	{
		private const int Eyes = 4;
		private const int LineDots = 36;

		/// <summary>
		/// Keyed by playerID and static, so immunity outlives the component.
		/// </summary>
		private static readonly Dictionary<int, float> ImmuneUntil = new Dictionary<int, float>();
		/// <summary>
		/// Every freeze that is currently active, on any target. ReleaseAllBy scans this list.
		/// </summary>
		private static readonly List<FrozenState> Active = new List<FrozenState>();

		private Player target;
		private Player aggressor;
		private float started;
		private float max;
		private float blockedFor;
		private bool active;
		private readonly List<SpriteRenderer> eyes = new List<SpriteRenderer>();
		private readonly List<SpriteRenderer> line = new List<SpriteRenderer>();

		internal static bool IsFrozen(Player p)
		{
			FrozenState s = p != null ? p.GetComponent<FrozenState>() : null;
			return s != null && s.active;
		}

		internal static bool IsImmune(Player p) => p != null && ImmuneUntil.TryGetValue(p.playerID, out float until) && Time.time < until;

		// Releases every gaze held by this aggressor, optionally collecting the freed targets.
		internal static void ReleaseAllBy(Player aggressor, bool broadcast, List<Player> freed = null)
		{
			if (Active.Count == 0) return;
			// This iterates over a copy because Release removes entries from Active during the
			// loop.
			foreach (FrozenState s in Active.ToArray())
			{
				if (s == null || s.aggressor != aggressor) continue;
				if (freed != null && s.active && s.target != null) freed.Add(s.target);
				s.Release(broadcast);
			}
		}

		internal void Begin(Player by, float maxSeconds)
		{
			target = GetComponent<Player>();
			aggressor = by;
			started = Time.time;
			max = maxSeconds;
			// A restarted freeze starts its wall timer from zero.
			blockedFor = 0f;
			// Adding only when inactive keeps Active free of duplicates. A re-Begin hands the
			// freeze to the new aggressor and restarts the clock.
			if (!active) Active.Add(this);
			active = true;
			Sfx.Play("gaze", 0.8f, 1f);
			Fx.Ring(transform.position, 2.2f, 0.4f, new Color(0.75f, 0.55f, 1f, 0.9f), 0.35f);
		}

		// broadcast tells the other machines to release the target too.
		internal void Release(bool broadcast)
		{
			// Release runs at most once per freeze.
			if (!active) return;
			active = false;
			Active.Remove(this);
			if (target != null)
			{
				// Immunity counts from the release, not from the start of the freeze.
				ImmuneUntil[target.playerID] = Time.time + Plugin.GazeImmunity.Value;
				InputLock.Clear(target, "gaze");
				Sfx.Play("unfreeze", 0.5f, 1f);
				// A receiving machine calls Release(false), so a broadcast is never echoed back.
				if (broadcast && Players.Networked)
					NetworkingManager.RPC_Others(typeof(GazeEffect), nameof(GazeEffect.RPCA_Unfreeze), target.playerID);
			}
			// The sprites are hidden, not destroyed, and are reused if the target is frozen again.
			foreach (SpriteRenderer r in eyes) if (r != null) r.enabled = false;
			foreach (SpriteRenderer r in line) if (r != null) r.enabled = false;
		}

		private void Update()
		{
			if (!active) return;
			bool heldHere = target != null && Players.IsLocal(target.data);
			// The freeze ends on timeout, death, a target that is no longer playing, a missing
			// side, or a nullified aggressor.
			bool end = target == null || aggressor == null || target.data == null || target.data.dead
				|| !target.data.isPlaying || aggressor.data == null || aggressor.data.dead
				|| Nullify.IsNullified(aggressor) || Time.time - started >= max;
			// A wall between them for more than a moment breaks the gaze.
			if (!end)
			{
				bool walled = Technique.Blocked(aggressor.transform.position, target.transform.position, aggressor.transform.root, target.transform.root);
				// Only consecutive walled frames count; one clear frame resets the timer.
				blockedFor = walled ? blockedFor + Time.deltaTime : 0f;
				// 0.08 s is about five frames at 60 fps.
				if (blockedFor > 0.08f) end = true;
			}
			if (end)
			{
				// Every machine ends the freeze on its own, but only the target's machine
				// broadcasts the release.
				Release(heldHere);
				return;
			}
			// Only the target's own machine locks its input.
			if (heldHere) InputLock.Set(target, "gaze", 0.25f);
			Draw();
		}

		private void Draw()
		{
			if (eyes.Count == 0)
			{
				// The sprites are built on the first draw only. A plain glow stands in if no eye
				// sprite loads. Eyes sort at 27, above the dots at 26.
				for (int i = 0; i < Eyes; i++) eyes.Add(Fx.MakeSprite("JJK_GazeEye", Fx.Sprite("eye") ?? Visuals.GlowSprite, Color.white, 27));
				for (int i = 0; i < LineDots; i++) line.Add(Fx.MakeSprite("JJK_GazeDot", Visuals.DotSprite, Color.white, 26));
			}
			bool onScreen = BodyVisibility.Visible(target);
			// The line is drawn only when both ends are visible.
			bool lineOnScreen = onScreen && BodyVisibility.Visible(aggressor);
			Vector2 tp = target.transform.position;
			// The eyes circle the target just outside its body and blink now and then.
			float orbit = Players.Radius(target) + 0.55f;
			float e = Time.time - started;
			for (int i = 0; i < eyes.Count; i++)
			{
				SpriteRenderer r = eyes[i];
				r.enabled = onScreen;
				if (!onScreen) continue;
				// The eyes orbit at 0.9 rad/s, spaced 90° apart.
				float a = e * 0.9f + i * Mathf.PI * 2f / Eyes;
				// The orbit is squashed vertically to 80%.
				r.transform.position = new Vector3(tp.x + Mathf.Cos(a) * orbit, tp.y + Mathf.Sin(a) * orbit * 0.8f, 0f);
				// Each eye's cycle lasts 1/0.7 ≈ 1.43 s. For the last 6% of it (about 0.09 s) the
				// eye shrinks to 15% height. Offsets of 0.31 stagger the eyes.
				float blink = Mathf.Repeat(e * 0.7f + i * 0.31f, 1f) > 0.94f ? 0.15f : 1f;
				// The eyes grow in over the first 0.2 s, so at 0.1 s they are half size.
				float grow = Mathf.Clamp01(e / 0.2f);
				r.transform.localScale = new Vector3(0.55f * grow, 0.55f * grow * blink, 1f);
				r.color = new Color(0.92f, 0.85f, 1f, 0.95f);
			}
			// A string of dots from the aggressor to the target, drifting toward the target.
			Vector2 from = (Vector2)aggressor.transform.position + Vector2.up * 0.15f;
			Vector2 delta = tp - from;
			float len = delta.magnitude;
			// One dot per 0.55 units, capped at 36. For example, 11 units give 20 dots, and under
			// 0.55 units gives none.
			int n = Mathf.Min(LineDots, Mathf.FloorToInt(len / 0.55f));
			// At 2.5 cycles per second, each dot slides one spacing toward the target and then
			// wraps.
			float phase = Mathf.Repeat(Time.time * 2.5f, 1f);
			for (int i = 0; i < line.Count; i++)
			{
				SpriteRenderer r = line[i];
				bool on = lineOnScreen && i < n;
				r.enabled = on;
				if (!on) continue;
				// Positions run from phase/n up to (n-1+phase)/n, so no dot ever lands on the
				// target.
				float t = (i + phase) / Mathf.Max(1, n);
				Vector2 p = from + delta * t;
				r.transform.position = new Vector3(p.x, p.y, 0f);
				r.transform.localScale = new Vector3(0.09f, 0.09f, 1f);
				r.color = new Color(0.8f, 0.6f, 1f, 0.55f);
			}
		}

		/// <summary>
		/// This releases without a broadcast.
		/// </summary>
		private void OnDisable() => Release(false); // disabling the target also ends the freeze

		private void OnDestroy()
		{
			// The Remove is harmless if Release already took this freeze off the list.
			Active.Remove(this);
			if (active && target != null) InputLock.Clear(target, "gaze");
			// The sprites are separate objects and must be destroyed along with the freeze.
			foreach (SpriteRenderer r in eyes) if (r != null) Destroy(r.gameObject);
			foreach (SpriteRenderer r in line) if (r != null) Destroy(r.gameObject);
		}
	}

	// Marks a holder that has Unblinking.
	public class UnblinkingMarker : MonoBehaviour { }
}
