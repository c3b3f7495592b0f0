using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
	// Blue: blocking launches an orb along the aim. It travels up to its range (stopping short of terrain),
	// lingers there pulling enemies, enemy bullets and loose rigidbodies toward it, then implodes.
	public class BlueEffect : Technique
	{
		private Block block;

		protected override void Awake()
		{
			base.Awake();
			block = data != null ? data.block : null;
		}

		private void Start()
		{
			if (block != null) block.BlockAction += OnBlock;
		}

		private void OnDestroy()
		{
			if (block != null) block.BlockAction -= OnBlock;
		}

		private void OnBlock(BlockTrigger.BlockTriggerType trigger)
		{
			if (!IsLocal || !Alive || Nullified) return;
			Vector2 aim = AimOwner();
			Vector2 from = transform.position;
			// The orb starts just outside the holder's body, or halfway to terrain that is closer than that.
			float selfR = Players.Radius(player) + 0.2f;
			// Each extra Blue copy adds BlueRangePerCopy to the range; negative per-copy values
			// count as zero.
			float range = Mathf.Max(0f, Plugin.BlueRange.Value + Mathf.Max(0f, Plugin.BlueRangePerCopy.Value) * Copies.Extra(player, "Blue"));
			Vector2 hit;
			// The cast length includes selfR, so terrain beyond full travel is still found.
			float hitDist = Technique.CastTerrain(from, aim, range + selfR, out hit);
			float lift = Mathf.Min(selfR, hitDist * 0.5f);
			Vector2 origin = from + aim * lift;
			// The orb stops 0.5 short of terrain. Travel is never negative and never beyond range.
			float travel = Mathf.Clamp(hitDist - lift - 0.5f, 0f, range);
			RPCA_Blue(player.playerID, origin.x, origin.y, aim.x, aim.y, travel);
			if (Players.Networked) NetworkingManager.RPC_Others(typeof(BlueEffect), nameof(RPCA_Blue), player.playerID, origin.x, origin.y, aim.x, aim.y, travel);
		}

		[UnboundRPC]
		public static void RPCA_Blue(int playerID, float ox, float oy, float dx, float dy, float travel)
		{
			Player p = Players.ById(playerID);
			if (p == null) return;
			BlueOrb orb = new GameObject("JJK_Blue").AddComponent<BlueOrb>();
			orb.transform.position = new Vector3(ox, oy, 0f);
			orb.Owner = p;
			orb.Launch(new Vector2(ox, oy), new Vector2(dx, dy), travel);
		}
	}

	public class BlueOrb : TechniqueObject
	{
		private static readonly Color BlueColor = new Color(0.35f, 0.6f, 1f, 1f);

		private Vector2 origin;
		private Vector2 dir;
		private float travel;
		private float travelled;
		private float age;
		private float lingerAge;
		private float trailTimer;
		private bool lingering;
		private bool done;
		// Cached at Launch: copies don't change mid-flight.
		private float pullMult = 1f;

		private SpriteRenderer core;
		private SpriteRenderer swirl;

		internal override float Radius => 1f;

		internal void Launch(Vector2 from, Vector2 direction, float distance)
		{
			origin = from;
			// A zero aim falls back to flying right.
			dir = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.right;
			travel = Mathf.Max(0f, distance);
			pullMult = 1f + Mathf.Max(0f, Plugin.BluePullPerCopy.Value) * Copies.Extra(Owner, "Blue");
			core = Fx.MakeSprite("JJK_BlueCore", Visuals.GlowSprite, BlueColor, 18, transform);
			swirl = Fx.MakeSprite("JJK_BlueSwirl", Fx.Sprite("spiral") ?? Visuals.GlowSprite, new Color(0.6f, 0.8f, 1f, 0.9f), 17, transform);
			// Sprites start at zero scale and grow to full over 0.12 s.
			core.transform.localScale = Vector3.zero;
			swirl.transform.localScale = Vector3.zero;
			Sfx.Play("blue", 0.9f, 1f);
			Fx.Ring(from, 0.2f, 1.6f, new Color(0.6f, 0.8f, 1f, 0.8f), 0.2f);
		}

		// Ends the orb early with a flash, without imploding.
		internal override void Cancel()
		{
			// This guard stops a second Cancel, or an implode, from running after the orb has
			// ended.
			if (done) return;
			done = true;
			Fx.Flash(transform.position, 2f, new Color(0.7f, 0.85f, 1f, 0.8f), 0.2f);
			Destroy(gameObject);
		}

		private void Update()
		{
			// A null core means Launch has not run yet, so nothing is moved.
			if (done || core == null) return;
			float dt = TimeHandler.deltaTime;
			age += dt;
			float lifetime = Mathf.Max(0.05f, Plugin.BlueDuration.Value);
			float r = Plugin.BlueRadius.Value;

			if (!lingering)
			{
				travelled = Mathf.Min(travel, travelled + Plugin.BlueSpeed.Value * dt);
				Vector2 p = origin + dir * travelled;
				transform.position = new Vector3(p.x, p.y, 0f);
				trailTimer -= dt;
				if (trailTimer <= 0f)
				{
					trailTimer = 0.04f;
					Fx.Flash(p, 0.9f, new Color(0.45f, 0.65f, 1f, 0.45f), 0.18f);
				}
				if (travelled >= travel)
				{
					lingering = true;
					Fx.Ring(p, 2.4f, 0.4f, new Color(0.6f, 0.8f, 1f, 0.9f), 0.25f);
					Sfx.Play("blue", 0.5f, 1.3f);
				}
			}
			else lingerAge += dt;

			Vector2 c = transform.position;
			// The core pulses; while lingering the orb is bigger and the swirl shrinks as it runs out.
			float pulse = 1f + 0.12f * Mathf.Sin(age * 30f);
			float grow = Mathf.Clamp01(age / 0.12f);
			float bigger = lingering ? 1.25f : 1f;
			core.transform.localScale = Vector3.one * 1.4f * grow * pulse * bigger;
			// The swirl shrinks to 70% of its size by the end of the linger.
			swirl.transform.localScale = Vector3.one * 3.2f * grow * bigger * (lingering ? 1f - 0.3f * lingerAge / lifetime : 1f);
			swirl.transform.rotation = Quaternion.Euler(0f, 0f, age * (lingering ? 720f : 540f));

			// The pull only works while the owner is not nullified.
			if (Owner != null && !Nullify.IsNullified(Owner)) Pull(c, r, lingering ? Plugin.BlueLingerPull.Value : 1f, dt);
			// Implosion runs on every client. Only its damage below is limited to the owner's
			// machine.
			if (lingering && lingerAge >= lifetime) Implode(c);
		}

		private void Pull(Vector2 c, float R, float mult, float dt)
		{
			if (PlayerManager.instance != null)
				foreach (Player p in PlayerManager.instance.players)
				{
					if (p == null || p == Owner || p.data == null || p.data.dead || p.teamID == Owner.teamID) continue;
					Vector2 to = c - (Vector2)p.transform.position;
					float dist = to.magnitude;
					// Outside the radius, or right at the core: no pull.
					if (dist > R || dist < 0.3f) continue;
					// Stronger toward the core.
					float pull = (Plugin.BluePull.Value * pullMult) * mult * (0.35f + 0.65f * (1f - dist / R));
					Limitless.AddPlayerVelocity(p, (to / dist) * pull * dt);
					p.data.sinceGrounded = Mathf.Min(p.data.sinceGrounded, 0.2f);
				}

			foreach (Bullets.Entry b in Bullets.All())
			{
				if (b.Move == null || !Bullets.IsEnemyOf(b, Owner)) continue;
				Vector2 to = c - (Vector2)b.Go.transform.position;
				if (to.magnitude > R) continue;
				// Bullets turn toward the core without changing speed.
				Vector2 vel = b.Move.velocity;
				// Bullets turn at up to 6 rad/s, scaled by mult.
				Vector3 turned = Vector3.RotateTowards(vel, to.normalized * vel.magnitude, 6f * mult * dt, 0f);
				b.Move.velocity = new Vector3(turned.x, turned.y, b.Move.velocity.z);
			}

			// Loose rigidbodies are pulled in too.
			Limitless.PushRigidbodies(c, R, 45f * mult, true, dt);
		}

		private void Implode(Vector2 c)
		{
			done = true;
			Bullets.EraseInCircle(c, 1.4f, Owner);
			Fx.Ring(c, 3f, 0.2f, new Color(0.6f, 0.8f, 1f, 1f), 0.25f);
			Fx.Flash(c, 2.2f, new Color(0.75f, 0.9f, 1f, 0.9f), 0.18f);

			// Damage is dealt once, on the owner's machine, to every enemy close enough.
			if (Owner != null && Players.IsLocal(Owner.data) && PlayerManager.instance != null)
			{
				BlueEffect caster = Owner.GetComponent<BlueEffect>();
				foreach (Player p in PlayerManager.instance.players)
				{
					if (caster == null || !caster.IsEnemy(p)) continue;
					// The hit radius is 1.6 plus the target's own radius. The hit deals a fixed 15
					// with zero force.
					if (((Vector2)p.transform.position - c).magnitude > 1.6f + Players.Radius(p)) continue;
					caster.HitPlayer(p, Vector2.up, 15f, 0f, 0.25f);
				}
			}
			Destroy(gameObject);
		}
	}
}
