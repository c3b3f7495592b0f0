using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using JJKCards.Util;
using JJKCards.Core;

namespace JJKCards.Kits
{
	// Infinity: enemy bullets that enter the radius around the holder are slowed, once each.
	// Bullets from a holder of Domain Amplification pass through untouched.
	public class InfinityEffect : Technique
	{
		/// <summary>
		/// Ids of bullets already slowed. Without this, a bullet that stays inside the radius would
		/// be multiplied by the factor every frame and stall almost at once.
		/// </summary>
		private readonly HashSet<int> slowed = new HashSet<int>();
		private float lastSound;

		private void Update()
		{
			if (data == null || data.dead || !data.isPlaying || Nullified) return;
			// Each extra Infinity copy widens the radius.
			int copies = Copies.Extra(player, "Infinity");
			// Body radius is added, less 0.5, and a negative per-copy value counts as 0. For
			// example, radius 3, 0.5 per copy, 2 copies and body radius 0.66 give 3 + 1 + 0.66 -
			// 0.5 = 4.16.
			float reach = Plugin.InfinityRadius.Value + Mathf.Max(0f, Plugin.InfinityRadiusPerCopy.Value) * copies + Players.Radius(player) - 0.5f;
			float reachSq = reach * reach;
			// And each one slows further: the slow gets another factor per copy.
			float factor = Mathf.Clamp01(Plugin.InfinitySlow.Value) * Mathf.Pow(Mathf.Clamp01(Plugin.InfinitySlowPerCopy.Value), copies);
			Vector2 c = transform.position;
			// Rings only show where the holder is visible.
			bool seen = BodyVisibility.Visible(player);
			List<Bullets.Entry> live = Bullets.All();
			foreach (Bullets.Entry b in live)
			{
				if (b.Move == null || !Bullets.IsEnemyOf(b, player) || slowed.Contains(b.Id)) continue;
				if (b.Owner != null && b.Owner.GetComponent<DomainAmplificationEffect>() != null) continue;
				Vector2 p = b.Go.transform.position;
				// Squared distances are compared, so no square root is taken per bullet.
				if ((p - c).sqrMagnitude > reachSq) continue;
				slowed.Add(b.Id);
				b.Move.velocity *= factor;
				if (seen) Fx.Ring(p, 0.2f, 1.1f, new Color(0.6f, 0.9f, 1f, 0.8f), 0.25f);
				// The sound plays at most once per 0.12 s, so a burst of bullets does not stack
				// the same sound.
				if (Time.time - lastSound > 0.12f) { lastSound = Time.time; Sfx.Play("infinity", 0.5f, UnityEngine.Random.Range(0.9f, 1.15f)); }
			}
			// Forget only the bullets that are gone, so those still inside stay slowed once.
			if (slowed.Count > 1024) slowed.IntersectWith(live.ConvertAll(e => e.Id));
		}
	}

	// Shared helpers for moving players and loose rigidbodies.
	internal static class Limitless
	{
		// The private velocity of PlayerVelocity, so a nudge is added to what the player already has.
		internal static readonly System.Reflection.FieldInfo VelocityField = AccessTools.Field(typeof(PlayerVelocity), "velocity");

		internal static void AddPlayerVelocity(Player p, Vector2 dv)
		{
			// Does nothing if the private field was not found, so a player is never nudged through
			// a null field.
			if (p == null || p.data == null || p.data.playerVel == null || VelocityField == null) return;
			Vector2 v = (Vector2)VelocityField.GetValue(p.data.playerVel);
			VelocityField.SetValue(p.data.playerVel, v + dv);
		}

		internal static Map CurrentMap
			=> MapManager.instance != null && MapManager.instance.currentMap != null ? MapManager.instance.currentMap.Map : null;

		// Pushes every active rigidbody of the map within radius away from the centre, or toward it when
		// inward; with no dt the push is a single impulse.
		internal static void PushRigidbodies(Vector2 c, float radius, float strength, bool inward, float dt)
		{
			Map map = CurrentMap;
			if (map == null || map.allRigs == null) return;
			foreach (Rigidbody2D rb in map.allRigs)
			{
				if (rb == null || !rb.gameObject.activeInHierarchy) continue;
				Vector2 delta = rb.position - c;
				float dist = delta.magnitude;
				// A body closer than 0.01 to the centre is skipped, because the direction divides
				// by the distance.
				if (dist > radius || dist < 0.01f) continue;
				Vector2 dir = (inward ? -delta : delta) / dist;
				// Falloff is linear: 1 at the centre, 0.5 at half the radius and 0 at the edge.
				float falloff = 1f - dist / radius;
				// With dt the velocity changes per frame regardless of mass. The impulse is scaled
				// by mass, so the change in velocity is strength * falloff for any body.
				if (dt > 0f) rb.velocity += dir * strength * falloff * dt;
				else rb.AddForce(dir * strength * falloff * rb.mass, ForceMode2D.Impulse);
			}
		}
	}
}
