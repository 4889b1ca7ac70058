using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using UnityEngine;

namespace CinematicOverhaul
{
	public partial class OverhaulUnit : MonoBehaviour
	{
		// When a victory is won, every winning unit left standing gets a voice: an arm-pump, a cheer and a line.
		internal static void Victory(OverhaulUnit lastDead)
		{
			if (!Cfg.Personalities.Value || lastDead == null || lastDead.unit == null)
			{
				return;
			}
			for (int i = 0; i < All.Count; i++)
			{
				OverhaulUnit o = All[i];
				if (o == null || !o.IsAlive || o.unit == null || o.unit.Team == lastDead.unit.Team)
				{
					continue;
				}
				// Each winner is staggered by 0.1 to 1.4 seconds so the cheers roll in rather than
				// firing together. CelebrateCheck picks this up, and zero means nothing is
				// pending.
				o.pendingCelebrateAt = Time.time + UnityEngine.Random.Range(0.1f, 1.4f);
			}
		}

		private void PersonaTick(float enemyDist, OverhaulUnit enemy)
		{
			MaybeCallContact(enemyDist, enemy);
			// Hotheads and jokers taunt an enemy at middle distance.
			if ((Character == Persona.Hothead || Character == Persona.Joker) && enemy != null && enemyDist > 8f * Scale && enemyDist < 22f * Scale
				&& Time.time >= nextTaunt && OverhaulManager.BattleTime > 3f && UnityEngine.Random.value < 0.06f)
			{
				nextTaunt = Time.time + UnityEngine.Random.Range(12f, 25f);
				rageTarget = enemy;
				StartMood(Mood.Taunt, UnityEngine.Random.Range(1.4f, 2f));
			}
		}

		private void PersonaAllyDied(OverhaulUnit dead, float closeness)
		{
			NoteSad(4f + 4f * closeness);
			// Some units only get angrier when their people go down.
			if (Character == Persona.Hothead && closeness > 0.35f && mood == Mood.None && Act == HeroAct.None
				&& UnityEngine.Random.value < 0.55f)
			{
				OverhaulUnit enemy = HeroDirector.NearestEnemy(this, Position, 16f * Scale);
				if (enemy != null)
				{
					rageTarget = enemy;
					StartMood(Mood.Rage, UnityEngine.Random.Range(2.5f, 3.5f));
				}
			}
		}

		private void CelebrateCheck()
		{
			if (pendingCelebrateAt <= 0f || Time.time < pendingCelebrateAt)
			{
				return;
			}
			// The pending time is cleared before the busy check, so a unit that is occupied when
			// its moment comes loses the celebration instead of retrying it.
			pendingCelebrateAt = 0f;
			if (mood != Mood.None || Act != HeroAct.None || !IsAlive)
			{
				return;
			}
			// Some units shy away from the winning pile-on, the rest get their arms up.
			bool shy = (Character == Persona.Rookie || Character == Persona.Caretaker || Stress > 0.6f)
				&& UnityEngine.Random.value < 0.6f;
			StartMood(shy ? Mood.Relief : Mood.Cheer, UnityEngine.Random.Range(2.5f, 4f));
			Voice(Line.Victory, SayVictory, 0.8f);
		}

		// Wipes everything the breath stuff owns.
		private void ResetPsyche()
		{
			EndMood(true);
			Stress = 0f;
			LostWeapon = false;
			pendingShock = 0f;
			tossRig = null;
			HelpedBy = null;
			helpTarget = null;
			nerve = -1f;
		}

		private void AddStress(float amount)
		{
			if (amount > 0f)
			{
				// Only gains are scaled, so relief passed as a negative amount goes in unchanged.
				// Nerve 0 gives 1.35x and nerve 1 gives 0.55x. For example, 0.2 at nerve 0.5 with
				// a gain setting of 1 becomes 0.2 × 0.95 = 0.19.
				amount *= Mathf.Lerp(1.35f, 0.55f, Nerve)
					* Mathf.Max(0f, Cfg.StressGain.Value) * StressGainMul;
				if (IsArtillery)
				{
					amount *= Mathf.Max(0f, Cfg.ArtilleryNerve.Value);
				}
			}
			// Stress always stays within 0 to 1, whatever the sign or size of the amount.
			Stress = Mathf.Clamp01(Stress + amount);
		}

		private bool HasWeapon()
		{
			HoldingHandler h = Holding;
			if (h == null || (h.rightObject == null && h.leftObject == null))
			{
				return false;
			}
			// This checks the right hand for any non-zero activity but the left hand only for a
			// positive one.
			return (int)h.rightHandActivity != 0 || (int)h.leftHandActivity > 0;
		}

		// One fist refuses at a time: only fighters still holding theirs may be disarmed, and the number allowed is
		// kept down across the team so nobody is left empty-handed for the rest of the battle.
		private bool CanDisarm()
		{
			if (IsArtillery)
			{
				return false;
			}
			if (LostWeapon || !HasWeapon() || unit == null)
			{
				return false;
			}
			int team = 0;
			int disarmed = 0;
			for (int i = 0; i < All.Count; i++)
			{
				OverhaulUnit o = All[i];
				if (o == null || !o.IsAlive || o.unit == null || o.unit.Team != unit.Team)
				{
					continue;
				}
				team++;
				if (o.LostWeapon)
				{
					disarmed++;
				}
			}
			// The team limit is rounded by comparison, and Max keeps it at least 1. With 10 alive
			// and a fraction of 0.2 the limit is 2, so a second disarm is allowed but a third is
			// not.
			return disarmed + 1 <= Mathf.Max(1f, team * Cfg.MaxDisarmedFraction.Value);
		}

		private void LoseWeapon(Vector3 toss)
		{
			HoldingHandler h = Holding;
			if (h == null)
			{
				return;
			}
			Holdable heldBack = h.rightObject != null ? h.rightObject : h.leftObject;
			// A right-hand item with the left hand also in activity 1 counts as held in both
			// hands, and NoteDropped is told so.
			bool heldBothHands = h.rightObject != null && (int)h.leftHandActivity == 1;
			try
			{
				h.LetGoOfAll();
			}
			catch
			{
				// If letting go throws, nothing is marked as lost, so the unit still counts as
				// armed.
				return;
			}
			LostWeapon = true;
			NoteDropped(heldBack, heldBothHands);
			Diag.Disarms++;
			// If the item is still held fast right after letting go, the toss waits for the next physics pass.
			tossRig = heldBack != null ? heldBack.GetComponent<Rigidbody>() : null;
			tossVel = toss;
			if (tossRig != null && !tossRig.isKinematic)
			{
				tossRig.AddForce(toss, ForceMode.VelocityChange);
				tossRig.AddTorque(UnityEngine.Random.onUnitSphere * 8f, ForceMode.VelocityChange);
				// Clearing tossRig here stops PsycheGuard from throwing the same item a second
				// time. A kinematic body stays in tossRig and gets its throw on the next guard
				// pass.
				tossRig = null;
			}
		}

		private int TeamMoodCount(Mood a, Mood b)
		{
			if (unit == null)
			{
				return 0;
			}
			int n = 0;
			for (int i = 0; i < All.Count; i++)
			{
				OverhaulUnit o = All[i];
				if (o == null || o.unit == null || o.unit.Team != unit.Team)
				{
					continue;
				}
				if (o.mood == a || o.mood == b)
				{
					n++;
				}
			}
			return n;
		}

		private int TeamSize()
		{
			if (unit == null)
			{
				return 1;
			}
			int n = 0;
			for (int i = 0; i < All.Count; i++)
			{
				OverhaulUnit o = All[i];
				if (o == null || !o.IsAlive || o.unit == null || o.unit.Team != unit.Team)
				{
					continue;
				}
				n++;
			}
			// This never returns 0, so callers can divide by it or take fractions of it.
			return Mathf.Max(1, n);
		}

		private void CountAround(float range, out int allies, out int enemies, out OverhaulUnit nearestEnemy, out float enemyDist)
		{
			allies = 0;
			enemies = 0;
			nearestEnemy = null;
			// With no enemy in range, the distance stays at float.MaxValue. Callers' "far from
			// enemies" tests then pass.
			enemyDist = float.MaxValue;
			psyNear.Clear();
			Vector3 at = Position;
			OverhaulManager.Query(at, range, psyNear);
			for (int i = 0; i < psyNear.Count; i++)
			{
				OverhaulUnit o = psyNear[i];
				if (o == null || o == this || !o.IsAlive || o.unit == null || unit == null)
				{
					continue;
				}
				if (o.unit.Team == unit.Team)
				{
					allies++;
					continue;
				}
				enemies++;
				float d = Vector3.Distance(at, o.Position);
				if (d < enemyDist)
				{
					enemyDist = d;
					nearestEnemy = o;
				}
			}
		}

		private void PsycheHit(float frac)
		{
			if (!PsycheOn || data == null || data.Dead || Mortal)
			{
				return;
			}
			AddStress(0.06f + frac * 0.5f);
			// Being hit is as good a jolt as anything to snap someone out of a small mood.
			if (mood == Mood.Cower || mood == Mood.Cheer || mood == Mood.Fumble || mood == Mood.HelpUp
				|| mood == Mood.Taunt || mood == Mood.Relief)
			{
				EndMood(true, true);
			}
		}

		// An explosion lands stress on everyone in range, falling off to zero at the edge and halved when the blast
		// came from oneself or an ally, and may queue a shell shock for the next few seconds.
		internal static void PsycheExplosion(Vector3 pos, float radius, float damage)
		{
			if (!PsycheOn)
			{
				return;
			}
			// Reach is three radii plus 3, and never less than 4. A radius of 2 gives 9.
			float range = Mathf.Max(4f, radius * 3f + 3f);
			psyNear.Clear();
			OverhaulManager.Query(pos, range, psyNear);
			for (int i = 0; i < psyNear.Count; i++)
			{
				OverhaulUnit o = psyNear[i];
				if (o == null || o.data == null || o.data.Dead || o.Mortal || o.torso == null)
				{
					continue;
				}
				float d = Vector3.Distance(o.torso.position, pos);
				// Force falls off linearly with distance and is scaled by damage over 150, clamped
				// to 0.5 to 1.5. At 3 m inside a 9 m range with 150 damage, force is about 0.67
				// and the raw stress is about 0.3.
				float force = Mathf.Clamp01(1f - d / range) * Mathf.Clamp(damage / 150f, 0.5f, 1.5f);
				HitSource src = o.SourceOfBlast();
				float blunted = o.DazeMul(src);
				o.AddStress(0.45f * force * (src == HitSource.Self || src == HitSource.Ally ? 0.5f : 1f));
				if (Cfg.ShellShock.Value && force > 0.25f
					&& UnityEngine.Random.value < Mathf.Clamp01(force * 1.2f * Cfg.ShellShockChance.Value * blunted * o.BlastDazeDistance(pos, radius)))
				{
					// A weaker blast never lowers a shock already queued, but each qualifying
					// blast does restart the 6-second window.
					o.pendingShock = Mathf.Max(o.pendingShock, Mathf.Clamp01(force));
					o.pendingShockUntil = Time.time + 6f;
				}
			}
		}

		// A death tells everyone close, whichever side they are on. Own side goes steeper (and a maimed death a
		// little worse again); the other side relaxes a touch. The closest friend may voice their grief.
		internal static void PsycheDeath(OverhaulUnit dead)
		{
			if (!PsycheOn || dead == null || dead.unit == null)
			{
				return;
			}
			Vector3 at = dead.Position;
			float range = 8f * dead.Scale;
			float maimed = (dead.LostHead || dead.Maimed) ? 0.12f : 0f;
			psyNear.Clear();
			OverhaulManager.Query(at, range, psyNear);
			// psyNear is a shared buffer. The loop walks a copy so that anything it calls cannot
			// refill or clear the list mid-walk.
			List<OverhaulUnit> near = new List<OverhaulUnit>(psyNear);
			OverhaulUnit closest = null;
			float closestClose = 0f;
			for (int i = 0; i < near.Count; i++)
			{
				OverhaulUnit o = near[i];
				if (o == null || o == dead || !o.IsAlive || o.unit == null)
				{
					continue;
				}
				// Closeness goes from 1 at the body to 0 at the edge. At 2 m of an 8 m range it is
				// 0.75, so an ally gains (0.16 + maimed) × 1.15 before personal scaling.
				float close = Mathf.Clamp01(1f - Vector3.Distance(o.Position, at) / range);
				if (o.unit.Team == dead.unit.Team)
				{
					o.AddStress((0.16f + maimed) * (0.4f + close));
					o.PersonaAllyDied(dead, close);
					// Units already raging are passed over, so the grief line goes to someone who
					// is not mid-rage.
					if (close > closestClose && o.mood != Mood.Rage)
					{
						closestClose = close;
						closest = o;
					}
				}
				else
				{
					o.AddStress(-0.04f);
				}
			}
			// The griever must have stood within roughly the inner 70% of the range.
			if (closest != null && closestClose > 0.3f)
			{
				closest.Voice(Line.AllyDown, HeroDirector.SayGrief, 0.5f);
			}
			// The killer: nearby winners lift a little, and some of them set up a cheer.
			if (dead.LastDamager == null || dead.LastDamager.data == null || !Cfg.Cheering.Value)
			{
				return;
			}
			OverhaulUnit killer = For(dead.LastDamager.data);
			if (killer == null || !killer.IsAlive || killer.unit == null || killer.unit.Team == dead.unit.Team)
			{
				return;
			}
			killer.AddStress(-0.15f);
			Cinematics.PlayerKill(killer, dead);
			if (killer.mood == Mood.None && killer.Act == HeroAct.None
				&& UnityEngine.Random.value < (0.3f + killer.Nerve * 0.25f) * killer.CheerMul)
			{
				// The cheer happens only if no enemy is within 3 scaled metres. With none in the 4
				// m query, ed is MaxValue and the check passes.
				killer.CountAround(4f * killer.Scale, out int a, out int e, out OverhaulUnit _, out float ed);
				if (ed > 3f * killer.Scale)
				{
					killer.StartMood(Mood.Cheer, UnityEngine.Random.Range(1f, 1.5f));
					killer.Voice(Line.Kill, SayCheer, 0.6f);
				}
			}
		}

		// Drops postures and moods of units that died or are dying, and throws a weapon that was still held fast
		// on the last step.
		private void PsycheGuard()
		{
			if (posture != Posture.Stand && (data.Dead || Mortal))
			{
				EndPosture(true);
			}
			if (mood != Mood.None && (data.Dead || Mortal || !OverhaulManager.InBattle))
			{
				// A mood that ends because of death or dying is ended quietly as well as forcibly.
				EndMood(true, data.Dead || Mortal);
			}
			if (tossRig != null)
			{
				if (!tossRig.isKinematic)
				{
					tossRig.AddForce(tossVel, ForceMode.VelocityChange);
					tossRig.AddTorque(UnityEngine.Random.onUnitSphere * 8f, ForceMode.VelocityChange);
				}
				tossRig = null;
			}
		}

		// Stress ticks on its own cadence of about half a second; moods step every physics frame.
		private void PsycheFixed(float dt)
		{
			if (!PsycheOn || data.Dead || Mortal || torso == null || brain.IsPossessed || IsSpecialUnit)
			{
				if (mood != Mood.None)
				{
					EndMood(true, data.Dead || Mortal);
				}
				pendingShock = 0f;
				pendingCelebrateAt = 0f;
				return;
			}
			float now = Time.time;
			if (now >= nextPsyche)
			{
				// The jittered interval keeps units from ticking in lockstep. The tick is still
				// handed a nominal 0.5 seconds.
				nextPsyche = now + UnityEngine.Random.Range(0.45f, 0.6f);
				PsycheTick(0.5f);
			}
			// Guns do not mean much to a gun crew, so a spent shell only jolts them when it landed close.
			if (pendingShock > 0f && pendingShock < 0.7f && IsArtillery)
			{
				pendingShock = 0f;
			}
			// Shell shock waits for the unit to be on its feet and free of a stagger.
			if (pendingShock > 0f && mood != Mood.Shock && data.ragdollControl > 0.5f && staggerTimer <= 0f
				&& wPhase == WallPhase.None)
			{
				// A shock that waited past its 6-second window is thrown away instead of landing
				// late.
				if (now > pendingShockUntil)
				{
					pendingShock = 0f;
				}
				else if (Act == HeroAct.None || Act == HeroAct.Cover || Act == HeroAct.Assist)
				{
					if (Act != HeroAct.None)
					{
						EndAct();
					}
					float level = pendingShock;
					pendingShock = 0f;
					// moodLevel is written after the old mood ends because the Shock case reads it
					// to set its drop and fall chances.
					EndMood(true);
					moodLevel = level;
					// Duration grows with level: 3 s at level 0, 8 s at level 1, then ±15%.
					StartMood(Mood.Shock, Mathf.Lerp(3f, 8f, level) * UnityEngine.Random.Range(0.85f, 1.15f));
				}
			}
			CelebrateCheck();
			if (mood != Mood.None)
			{
				if (now >= moodUntil)
				{
					EndMood(false);
				}
				else
				{
					MoodStep(dt);
				}
			}
		}

		// Stress creep and decay (faster nerves bleed off faster), morale and drama checks around the unit, and the
		// chance of an occasional neighbourhood mishap. A strained man occasionally breaks under the pile-up of bad
		// news around him; a steady man occasionally nips over to someone who has already gone down.
		private void PsycheTick(float dt)
		{
			MoraleTick();
			CountAround(9f * Scale, out int allies, out int enemies, out OverhaulUnit enemy, out float enemyDist);
			// Relief is faster with no enemy within 12 m. For example, at nerve 0.4 and CalmMul 1
			// it is 0.09 per second, or 0.045 per tick.
			float relax = (enemyDist > 12f * Scale ? 0.09f : 0.035f) * (0.6f + Nerve) * CalmMul;
			if (allies >= 3)
			{
				relax *= 1.3f;
			}
			Stress = Mathf.Clamp01(Stress - relax * dt);
			// Outnumbered: stress climbs.
			if (enemies >= 3 && enemies >= allies * 2 + 2)
			{
				AddStress(0.05f * dt * 2f);
			}
			if (mood != Mood.None || Act != HeroAct.None || staggerTimer > 0f || wPhase != WallPhase.None
				|| (kneeling && !postureKneel) || DraggedBy != null || (unit != null && unit.IsRider) || LegsGone)
			{
				return;
			}
			PersonaTick(enemyDist, enemy);
			if (mood != Mood.None)
			{
				return;
			}
			float now = Time.time;
			// Mishaps wait for MishapDelay seconds of battle and for 2 seconds after the last one,
			// kept in nextGlobalMishap.
			bool calm = OverhaulManager.BattleTime >= Cfg.MishapDelay.Value && now >= nextGlobalMishap;
			Vector3 ground = Flat(torso.velocity);
			float pace = ground.magnitude / Mathf.Max(0.3f, Scale);
			if (calm && Cfg.TripChance.Value > 0f && pace > 2.4f && data.isGrounded
				&& UnityEngine.Random.value < 0.003f * Cfg.TripChance.Value * MishapMul * (0.5f + Stress) * dt * 2f)
			{
				nextGlobalMishap = now + 2f;
				moodDir = ground.normalized;
				if (Dbg) Why("running at " + pace.ToString("0.0") + " m/s with stress " + Stress.ToString("0.00"));
				StartMood(Mood.Trip, UnityEngine.Random.Range(2.6f, 4.2f));
			}
			else if (calm && Cfg.FumbleChance.Value > 0f && enemyDist < 7f * Scale
				&& UnityEngine.Random.value < 0.002f * Cfg.FumbleChance.Value * MishapMul * (0.3f + Stress * 1.6f) * dt * 2f
				&& CanDisarm())
			{
				nextGlobalMishap = now + 2f;
				if (Dbg) Why("enemy " + enemyDist.ToString("0") + "m away, stress " + Stress.ToString("0.00"));
				StartMood(Mood.Fumble, UnityEngine.Random.Range(1.5f, 2.1f));
			}
			else
			{
				// The cap of 0.97 means even the steadiest unit can still break at stress just
				// below 1.
				float threshold = Mathf.Min(0.97f, 0.68f + 0.27f * Nerve + 0.25f * Confidence);
				if (Stress > threshold && !Victorious
					&& UnityEngine.Random.value < 0.35f * Mathf.Min(1f, FearChanceMul + 0.15f))
				{
					int team = TeamSize();
					if (Cfg.Panic.Value && Nerve < 0.4f && Stress > 0.86f && Confidence < 0.45f
						&& TeamMoodCount(Mood.Panic, Mood.Panic) < Mathf.Max(1, team / 8) && UnityEngine.Random.value < 0.5f)
					{
						moodDir = PanicScatterDir(Flat(HeroDirector.SafePoint(this, 8f * Scale) - Position).normalized);
						if (Dbg) Why("stress " + Stress.ToString("0.00") + " over limit " + threshold.ToString("0.00") + ", nerve " + Nerve.ToString("0.00") + ", confidence " + Confidence.ToString("0.00"));
						StartMood(Mood.Panic, UnityEngine.Random.Range(2.5f, 4f));
						Rally();
					}
					else if (Cfg.Cowering.Value && UnityEngine.Random.value < Cfg.CowerChance.Value * FearChanceMul
						&& TeamMoodCount(Mood.Cower, Mood.Panic) < Mathf.Max(1, team / 5))
					{
						Voice(Line.Scared, null, 0.5f);
						moodDir = enemy != null ? Flat(Position - enemy.Position).normalized : -FacingNow();
						if (Dbg) Why("stress " + Stress.ToString("0.00") + " over limit " + threshold.ToString("0.00") + ", " + enemies + " enemies vs " + allies + " allies nearby");
						StartMood(Mood.Cower, UnityEngine.Random.Range(3f, 6f));
						Rally();
					}
				}
				else if (Cfg.HelpUp.Value && Stress < 0.55f && enemyDist > 6f * Scale
					&& (!Cfg.HelpUpOnlyWithDirector.Value || Cinematics.Directing))
				{
					OverhaulUnit needy = FindNeedy(3.5f * Scale * HelpRangeMul);
					if (needy != null)
					{
						helpTarget = needy;
						needy.HelpedBy = this;
						if (Dbg) Why("calm (stress " + Stress.ToString("0.00") + ") and " + Short(needy) + " needs a hand");
						StartMood(Mood.HelpUp, 4.5f);
					}
				}
			}
		}

		// Closest friend who needs a hand and has been in that state for a moment.
		private OverhaulUnit FindNeedy(float range)
		{
			psyNear.Clear();
			OverhaulManager.Query(Position, range, psyNear);
			OverhaulUnit best = null;
			// Starting at range means only units strictly closer than the query radius are chosen.
			float bestDist = range;
			for (int i = 0; i < psyNear.Count; i++)
			{
				OverhaulUnit o = psyNear[i];
				if (o == null || o == this || o.unit == null || unit == null || o.unit.Team != unit.Team
					|| !o.NeedsHelp || Time.time - o.moodStart <= 0.8f)
				{
					continue;
				}
				float d = Vector3.Distance(o.Position, Position);
				if (d < bestDist)
				{
					bestDist = d;
					best = o;
				}
			}
			return best;
		}

		// The closest leader or veteran visibly gathers his men: throws an arm up, and everyone of his side nearby
		// gets a little composure back.
		private void Rally()
		{
			if (unit == null)
			{
				return;
			}
			psyNear.Clear();
			OverhaulManager.Query(Position, 14f * Scale, psyNear);
			OverhaulUnit best = null;
			float bestFit = 0f;
			for (int i = 0; i < psyNear.Count; i++)
			{
				OverhaulUnit o = psyNear[i];
				if (o == null || o == this || !o.IsAlive || o.unit == null || o.unit.Team != unit.Team
					|| o.mood != Mood.None || o.Nerve <= 0.6f || o.Stress >= 0.5f)
				{
					continue;
				}
				float fit = (o.Character == Persona.Leader ? 3f : o.Character == Persona.Veteran ? 2f : 1f)
					- Vector3.Distance(o.Position, Position) / (14f * Scale);
				if (fit > bestFit)
				{
					bestFit = fit;
					best = o;
				}
			}
			if (best == null)
			{
				return;
			}
			best.Voice(Line.Rally, SayRally, 0.8f);
			best.Gesture(Position - best.Position);
			for (int i = 0; i < psyNear.Count; i++)
			{
				OverhaulUnit o = psyNear[i];
				if (o != null && o != this && o.IsAlive && o.unit != null && o.unit.Team == unit.Team)
				{
					// The calming reaches every living ally in the query, including the rallier,
					// but not the unit that broke.
					o.Stress = Mathf.Max(0f, o.Stress - 0.2f);
				}
			}
		}

		private void StartMood(Mood m, float seconds)
		{
			// ArtilleryMoodOk may shorten the duration through the ref argument as well as veto
			// the mood.
			if (IsArtillery && !ArtilleryMoodOk(m, ref seconds))
			{
				// Skipped: release the friend this unit was going to help.
				if (m == Mood.HelpUp && helpTarget != null)
				{
					if (helpTarget.HelpedBy == this)
					{
						helpTarget.HelpedBy = null;
					}
					helpTarget = null;
				}
				if (Dbg) Thought("Mood " + m + " skipped: gun crews stay on the gun");
				return;
			}
			if (Dbg) Thought("Mood: " + m + " for " + seconds.ToString("0.0") + "s");
			float now = Time.time;
			EndPosture();
			mood = m;
			moodStart = now;
			moodUntil = now + seconds;
			moodPhase = 0;
			moodPhaseStart = now;
			moodKneel = false;
			Diag.Moods++;
			Vector3 fwd = FacingNow();
			// Movement-based moods use moodDir when one was set, otherwise the current facing.
			Vector3 dirOffensive = moodDir.sqrMagnitude > 0.01f ? moodDir : fwd;
			switch (m)
			{
				case Mood.Trip:
					// Fooled feet: lead leg shoots out for a split second, the weight commits down and forward, then gravity.
					HeroDirector.Chatter(this, SayTrip, 0.7f);
					Sfx.Play(Sfx.Kind.Thud, kneeL != null ? kneeL.position : Position, 0.35f, 0f);
					Rigidbody leadLeg = UnityEngine.Random.value < 0.5f ? kneeL : kneeR;
					if (leadLeg != null)
					{
						leadLeg.AddForce(-dirOffensive * 2.4f * Scale + Vector3.up * 0.9f * Scale, ForceMode.VelocityChange);
					}
					torso.AddForce(dirOffensive * 1.8f * Scale + Vector3.down * 0.4f * Scale, ForceMode.VelocityChange);
					if (head != null)
					{
						head.AddForce(dirOffensive * 2.2f * Scale, ForceMode.VelocityChange);
					}
					torso.AddTorque(Vector3.Cross(Vector3.up, dirOffensive) * 4f, ForceMode.VelocityChange);
					if (data.canFall)
					{
						KnockDown(UnityEngine.Random.Range(1.3f, 2f));
					}
					HoldMuscles(0f, 0.9f, 1.2f);
					if (UnityEngine.Random.value < Cfg.TripDropsWeapon.Value && CanDisarm())
					{
						LoseWeapon(dirOffensive * UnityEngine.Random.Range(3f, 5.5f) + Vector3.up * UnityEngine.Random.Range(1.5f, 3f));
					}
					// Roughly 45% of trips get level 1, which is kept in moodLevel for later
					// stepping.
					moodLevel = UnityEngine.Random.value < 0.45f ? 1f : 0f;
					break;
				case Mood.Fumble:
					// Loses the grip and the weapon goes up.
					HeroDirector.Chatter(this, SayFumble, 0.9f);
					Vector3 toss = fwd * UnityEngine.Random.Range(0.6f, 1.6f) + Vector3.up * UnityEngine.Random.Range(2.5f, 3.5f) + UnityEngine.Random.insideUnitSphere * 0.6f;
					LoseWeapon(toss);
					WeaponHandler fumbleWeapon = data.weaponHandler;
					if (fumbleWeapon != null)
					{
						fumbleWeapon.StopAttacksFor(seconds);
					}
					break;
				case Mood.Shock:
					// Ears ringing: the weapon dips, sometimes they drop it, sometimes the legs go for a second.
					HeroDirector.Chatter(this, SayShock, 0.85f);
					WeaponHandler shockWeapon = data.weaponHandler;
					if (shockWeapon != null) shockWeapon.StopAttacksFor(seconds);
					moodDir = Flat(UnityEngine.Random.onUnitSphere).normalized;
					if (UnityEngine.Random.value < 0.3f * moodLevel && CanDisarm())
					{
						LoseWeapon(fwd * 1.5f + Vector3.up * 1.5f);
					}
					if (UnityEngine.Random.value < 0.35f * moodLevel && data.canFall)
					{
						KnockDown(UnityEngine.Random.Range(0.8f, 1.5f));
					}
					Diag.ShellShocks++;
					OverhaulManager.ReportDrama(Position, 3f);
					break;
				case Mood.Cower:
					// Curls up, weapon dips, trying to make themselves small.
					HeroDirector.Chatter(this, SayCower, 0.9f);
					WeaponHandler cowerWeapon = data.weaponHandler;
					if (cowerWeapon != null)
					{
						cowerWeapon.StopAttacksFor(seconds);
					}
					BeginKneel();
					moodKneel = true;
					OverhaulManager.ReportDrama(Position, 2.5f);
					break;
				case Mood.Panic:
					// Past cowering: runs away from the threat, weapon dipped, sometimes dropped.
					HeroDirector.Chatter(this, SayPanic, 0.95f);
					WeaponHandler panicWeapon = data.weaponHandler;
					if (panicWeapon != null)
					{
						panicWeapon.StopAttacksFor(seconds);
					}
					if (UnityEngine.Random.value < 0.35f && CanDisarm())
					{
						LoseWeapon(-moodDir * 1.5f + Vector3.up * 2f);
					}
					OverhaulManager.ReportDrama(Position, 2.5f);
					break;
				case Mood.Cheer:
					HeroDirector.Chatter(this, SayCheer, 0.6f);
					break;
				case Mood.Rage:
					HeroDirector.Chatter(this, SayRage, 0.9f);
					Stress = Mathf.Max(0f, Stress - 0.3f); // anger steadies the hand for a moment
					OverhaulManager.ReportDrama(Position, 3f);
					break;
				case Mood.Taunt:
					Voice(Line.Taunt, SayTaunt, 0.9f);
					if (rageTarget != null)
					{
						Gesture(rageTarget.Position - Position);
					}
					break;
				case Mood.Relief:
					BeginKneel();
					moodKneel = true;
					break;
				case Mood.HelpUp:
					if (helpTarget == null)
					{
						// Without a target the mood is cancelled after the posture has already
						// ended. No HelpUp runs, and the mood counter has still been bumped.
						mood = Mood.None;
						return;
					}
					nextHelpLine = now;
					break;
			}
		}

		private void EndMood(bool quiet)
		{
			EndMood(quiet, false);
		}
	}
}
