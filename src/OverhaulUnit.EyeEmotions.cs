/*
 * Drives per-frame expressive eye overlays, keeps a short debug log of the unit's decisions with
 * status strings for the inspector, and chooses what to do when the current target cannot be
 * reached. EyesLate picks an emotion with PickEmotion and clears the old pose with ApplyNeutral
 * whenever the emotion changes. It then has ShowEmotion pose pupils, brows, arcs, spirals and
 * tears on every rig, and drops the rig list after an error so a later frame searches again. Why
 * posts a hint that the next Thought call may append; Thought writes into a 16-slot ring that
 * GetThought reads newest first. HuntThink is a small state machine over the Other, Search and
 * Hold modes: it enters them through StartHunt, leaves them through EndHunt, and is fed by an
 * unreachability clock and the target's last seen position.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        // Builds one simple eye shape, hidden until used. Layer matches the overlay.
        static GameObject Shape(string name, EyeRig r, UnityEngine.Mesh mesh, Material mat, float size, int layer)
        {
            GameObject go = new GameObject("CO_Eye_" + name);
            // Passing false keeps the local position, rotation and scale below relative to the
            // overlay, so the shape sits in overlay space at the rig's centre and front depth.
            go.transform.SetParent(r.overlay, false);
            go.transform.localPosition = new Vector3(r.centre.x, r.centre.y, r.frontZ);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = new Vector3(size, size, size);
            go.layer = layer;
            // The mesh and material are assigned as shared assets, and shadows are off both ways
            // so the overlay neither casts nor receives any.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Created hidden; ShowEmotion switches a shape on only for the emotions that use it,
            // and ApplyNeutral switches it off again.
            go.SetActive(false);
            return go;
        }


        // What face this figure is showing right now.
        Emotion PickEmotion(float now)
        {
            // The checks run in priority order and the first match wins, so no data or a dead unit
            // outranks every other state.
            if (data == null || data.Dead) return Emotion.Neutral;
            if (Mortal || CorpseLocked) return Emotion.Dying;
            if (nmU == NmUpper.Spasm) return Emotion.Zapped;
            // The headshotAt > 0 guard stops an unset zero time from counting. A headshot at 10 s
            // gives Dazed until just before 15 s, after which the lower checks decide.
            if (mood == Mood.Shock || nmL == NmLower.Woozy || (now - headshotAt < 5f && headshotAt > 0f)) return Emotion.Dazed;
            // V5: a visible reaction.
            if (nmU == NmUpper.HeadGrab || nmU == NmUpper.NeckGrab || nmU == NmUpper.Tension
                || nmU == NmUpper.Shock || nmU == NmUpper.SpineArch || now - lastBigHit < 1.4f
                || staggerTimer > 0.3f) return Emotion.Pain;
            // Squint and intimidate are skipped while v5Burning is set, so a burning unit falls
            // through to the Scared check below.
            if (Cfg5.On && now < v51SquintUntil && !v5Burning) return Emotion.Squint;
            // Any positive v5TauntUntil counts as taunting and gives Angry, even after the
            // intimidate window has run out; otherwise the window gives Intimidate.
            if (Cfg5.On && (now < v5IntimidateUntil || v5TauntUntil > 0f) && !v5Burning)
                return v5TauntUntil > 0f ? Emotion.Angry : Emotion.Intimidate;
            if (mood == Mood.Cower || mood == Mood.Panic || nmU == NmUpper.Burning || nmU == NmUpper.DuckCover
                || Act == HeroAct.Retreat || nmL == NmLower.Airborne || nmL == NmLower.LedgeHang
                || Suppression > 0.7f || Stress > 0.8f) return Emotion.Scared;
            if (mood == Mood.Rage || mood == Mood.Taunt || Act == HeroAct.Avenge || Act == HeroAct.LastStand
                || Act == HeroAct.Sacrifice) return Emotion.Angry;
            // A scheduled celebration (pendingCelebrateAt > 0) already reads as Happy before it
            // plays.
            if (mood == Mood.Cheer || mood == Mood.Relief || pendingCelebrateAt > 0f) return Emotion.Happy;
            if (Act == HeroAct.Comfort || now < sadUntil) return Emotion.Sad;
            if (Act == HeroAct.Heal || Act == HeroAct.Rescue || (tacHas && tacArrived)) return Emotion.Focused;
            // V5: closing in on someone is intent; low health reads as strain even
            // when nothing has happened to them just now.
            if (Cfg5.On)
            {
                if (InDuel || Act == HeroAct.Execute || v5KickPhase > 0) return Emotion.Angry;
                // An aim recorded within the last two frames still counts, which keeps the face
                // from flickering when aiming is not refreshed every frame.
                if (aimCached && aimFrame >= UnityEngine.Time.frameCount - 2) return Emotion.Focused;
                if (HealthFrac < 0.3f) return Emotion.Pain;
            }
            return Emotion.Neutral;
        }

        // Runs after the frame's updates, so the shapes set here are the ones that get drawn.
        void EyesLate()
        {
            if (!initialized || data == null) return;
            // Time.time is read once so every rig in this pass uses the same clock.
            float now = UnityEngine.Time.time;

            // Off, dead or too far to read: back to the stock eyes.
            if (!EyesOn || data.Dead || !NearCameraForEyes())
            {
                // ApplyNeutral runs only if something non-neutral was on show, so idle far-away
                // units do no per-rig work each frame.
                if (shownEmotion != Emotion.Neutral && eyeRigs != null) ApplyNeutral();
                shownEmotion = Emotion.Neutral;
                return;
            }

            // No rig yet: look for one, but not every frame.
            if (eyeRigs == null)
            {
                if (eyesSearched && now < nextEyeSearch) return;
                // The next time is set before FindEyes runs, so a failed search also waits 3 s
                // before the next try.
                nextEyeSearch = now + 3f;
                if (!FindEyes()) return;
            }

            Emotion want = PickEmotion(now);
            // emotionSince restarts only on a real change of emotion, not on every frame that
            // picks the same one.
            if (want != emotion) { emotion = want; emotionSince = now; }
            // ShowEmotion only turns on the shapes the new emotion uses, so the previous emotion's
            // shapes and scales must be cleared first.
            if (shownEmotion != emotion) { ApplyNeutral(); shownEmotion = emotion; }
            try
            {
                ShowEmotion(now);
            }
            catch (Exception ex)
            {
                // The post-increment allows warnings for the first three errors only (counts 0, 1,
                // 2); later errors are silent.
                if (eyeErrors++ < 3) Plugin.Log.LogWarning("Expressive eyes: " + ex.Message);
                // Dropping the rig list makes the next frame search again, limited only by
                // whatever nextEyeSearch already holds, since no cooldown is set here.
                eyeRigs = null;
            }
        }

        // Only figures near the active camera get expressive eyes; far ones cannot be read anyway.
        bool NearCameraForEyes()
        {
            UnityEngine.Camera c = Cinematics.ActiveCamera;
            if (c == null || torso == null) return false;
            // The radius is 30 units times Scale, never below 30: Scale 2 gives 60. The comparison
            // uses squared lengths (3600) to avoid a square root.
            float radius = 30f * UnityEngine.Mathf.Max(1f, Scale);
            return (c.transform.position - torso.position).sqrMagnitude < radius * radius;
        }

        // Back to the game's own reading.
        void ApplyNeutral()
        {
            if (eyeRigs == null) return;
            for (int i = 0; i < eyeRigs.Count; i++)
            {
                var r = eyeRigs[i];
                if (r.eye == null) continue;
                SetActive(r.spiral, false);
                SetActive(r.arc, false);
                SetActive(r.brow, false);
                SetActive(r.tear, false);
                SetActive(r.lid, false);
                SetActive(r.strain, false);
                // Restores the pupil and open-object scales the rig saved, undoing every
                // per-emotion scale change.
                if (r.openT != null) r.openT.localScale = r.openScale;
                if (r.pupil != null) r.pupil.localScale = r.pupilScale;
                if (r.pupilGo != null && !r.pupilGo.activeSelf) r.pupilGo.SetActive(true);
                // The game's open object is re-shown only when the eye is in the Open state,
                // because Happy hides it while it shows the arc.
                if (r.eye.open != null && !r.eye.open.activeSelf && r.eye.currentEyeState == GooglyEye.EyeState.Open)
                    r.eye.open.SetActive(true);
                r.eye.eyeTarget = r.baseTarget;
                // Only eyes our own squint closed are reopened, which the squinting flag tells;
                // the flag is cleared after the loop.
                if (squinting && r.eye.currentEyeState == GooglyEye.EyeState.Closed)
                    r.eye.SetState(GooglyEye.EyeState.Open);
            }
            squinting = false;
        }

        /// <summary>
        /// Skips null objects and calls SetActive only when the state actually changes.
        /// </summary>
        static void SetActive(GameObject go, bool on) { if (go != null && go.activeSelf != on) go.SetActive(on); }

        void ShowEmotion(float now)
        {
            // Eye movement on its own beat: a new target pick. Deliberately snappy for
            // scared/zapped and slower otherwise.
            bool newPick = false;
            // newPick is true only on the frame the timer fires, so Scared and Zapped retarget the
            // gaze in jumps rather than every frame. Scared waits 0.12 to 0.35 s, Zapped 0.05 s,
            // and every other emotion 0.6 to 1.4 s.
            if (now >= nextDart)
            {
                newPick = true;
                nextDart = now + (emotion == Emotion.Scared ? UnityEngine.Random.Range(0.12f, 0.35f)
                                  : emotion == Emotion.Zapped ? 0.05f : UnityEngine.Random.Range(0.6f, 1.4f));
                dartTarget = UnityEngine.Random.insideUnitCircle;
            }
            // In pain or dying the eyes squeeze shut and open again on their own rhythm.
            bool squintNow = false;
            // The squint flag toggles on its own timer. In Pain the eyes stay shut 0.5 to 1.1 s
            // and open 0.25 to 0.5 s; when Dying they stay shut only 0.15 to 0.4 s and open 0.6 to
            // 1.6 s.
            if (emotion == Emotion.Pain || emotion == Emotion.Dying)
            {
                if (now >= nextSquint)
                {
                    squinting = !squinting;
                    nextSquint = now + (emotion == Emotion.Pain ? (squinting ? UnityEngine.Random.Range(0.5f, 1.1f)
                                                                            : UnityEngine.Random.Range(0.25f, 0.5f))
                                        : (squinting ? UnityEngine.Random.Range(0.15f, 0.4f) : UnityEngine.Random.Range(0.6f, 1.6f)));
                }
                squintNow = squinting;
            }
            // The brow setting is read once per frame, and each case that shows a brow ANDs it in.
            bool brows = Cfg.EyeBrows.Value;

            for (int i = 0; i < eyeRigs.Count; i++)
            {
                EyeRig r = eyeRigs[i];
                GooglyEye eye = r.eye;
                if (eye == null || r.overlay == null) continue;
                // Nothing of our own over a dead or hidden eye.
                if (eye.currentEyeState == GooglyEye.EyeState.Dead || !eye.gameObject.activeInHierarchy)
                {
                    SetActive(r.spiral, false); SetActive(r.arc, false);
                    SetActive(r.brow, false); SetActive(r.tear, false); SetActive(r.lid, false); SetActive(r.strain, false);
                    continue;
                }
                // Only open eyes are closed, so an eye the game already closed or killed is left
                // as it is.
                if (squintNow) { if (eye.currentEyeState == GooglyEye.EyeState.Open) eye.SetState(GooglyEye.EyeState.Closed); }
                // Hand the eyes back open only when our squint shut them and it has let go.
                else if (!squinting && eye.currentEyeState == GooglyEye.EyeState.Closed
                         && (emotion == Emotion.Pain || emotion == Emotion.Dying))
                    eye.SetState(GooglyEye.EyeState.Open);
                bool eyeOpen = eye.currentEyeState == GooglyEye.EyeState.Open;

                // s is +1 for the left eye and -1 for the right. It mirrors every brow tilt and
                // sideways offset so the two sides match.
                float s = r.left ? 1f : -1f;

                Emotion e = emotion;
                // Neutral has no case, so nothing is posed and the rig stays as ApplyNeutral left
                // it.
                switch (e)
                {
                case Emotion.Scared:
                    // Pupils shrink to 42% and dart within 0.8 of the eye's radius; the brow rises
                    // to 1.35 radii above the centre with a 14 degree tilt.
                    r.pupil.localScale = r.pupilScale * 0.42f;
                    if (newPick) eye.eyeTarget = r.baseTarget + Look(r, (Vector2)dartTarget * 0.8f);
                    SetActive(r.brow, eyeOpen && brows);
                    if (eyeOpen)
                    {
                        r.brow.transform.localPosition = new Vector3(r.centre.x, r.centre.y + r.radius * 1.35f, r.frontZ);
                        r.brow.transform.localRotation = Quaternion.Euler(0f, 0f, 14f * s);
                    }
                    break;

                case Emotion.Dazed:
                    SetActive(r.spiral, eyeOpen);
                    // The pupil is hidden while the spiral shows, and shown again when the eye
                    // closes. The activeSelf test flips it only when it is out of step.
                    if (r.pupilGo != null && r.pupilGo.activeSelf == eyeOpen) r.pupilGo.SetActive(!eyeOpen);
                    // Counter-rotating swirl with a slow wobble.
                    {
                        // The left eye spins at +300 degrees per second and the right at -300, so
                        // the pair counter-rotates. Adding i to the wobble phase keeps the eyes
                        // from swaying in step.
                        float ang = (r.left ? 1f : -1f) * 300f;
                        r.spiral.transform.localRotation = Quaternion.Euler(0f, 0f, now * ang);
                        float wob = UnityEngine.Mathf.Sin(now * 3f + i) * r.radius * 0.06f;
                        r.spiral.transform.localPosition = new Vector3(r.centre.x + wob, r.centre.y, r.frontZ);
                    }
                    break;

                case Emotion.Pain:
                    // The brow here is not gated on the eye being open, so it stays over eyes the
                    // pain squint has shut. It sits at 1.15 radii with a 22 degree tilt.
                    r.pupil.localScale = r.pupilScale * 0.75f;
                    SetActive(r.brow, brows);
                    r.brow.transform.localPosition = new Vector3(r.centre.x, r.centre.y + r.radius * 1.15f, r.frontZ);
                    r.brow.transform.localRotation = Quaternion.Euler(0f, 0f, 22f * s);
                    break;

                case Emotion.Angry:
                    r.pupil.localScale = r.pupilScale * 0.8f;
                    SetActive(r.brow, brows);
                    // Inner corner toward the nose, hence the per-side sign.
                    r.brow.transform.localPosition = new Vector3(r.centre.x - s * r.radius * 0.1f, r.centre.y + r.radius * 0.95f, r.frontZ);
                    // The tilt is opposite in sign to Scared and Pain, and the gaze is reset to
                    // rest so the eyes stare straight.
                    r.brow.transform.localRotation = Quaternion.Euler(0f, 0f, -28f * s);
                    r.eye.eyeTarget = r.baseTarget;
                    break;

                case Emotion.Happy:
                    bool isOpen = eye.currentEyeState == GooglyEye.EyeState.Open;
                    // The game's open-eye object is hidden and replaced by the arc while the eye
                    // is open; ApplyNeutral brings it back.
                    if (isOpen && eye.open.activeSelf) eye.open.SetActive(false);
                    SetActive(r.arc, isOpen);
                    // A short hop now and then, not a wobble.
                    {
                        // |sin(9t)| repeats about every 0.35 s and peaks at 6% of the radius, so
                        // the arc bounces up without dipping below centre.
                        float hop = UnityEngine.Mathf.Abs(UnityEngine.Mathf.Sin(now * 9f)) * r.radius * 0.06f;
                        r.arc.transform.localPosition = new Vector3(r.centre.x, r.centre.y + hop, r.frontZ);
                    }
                    break;

                case Emotion.Sad:
                    // Pupils widen to 110% and the gaze drops to 0.9 of the eye's radius below
                    // rest.
                    r.pupil.localScale = r.pupilScale * 1.1f;
                    r.eye.eyeTarget = r.baseTarget + Look(r, new Vector2(0f, -0.9f));
                    SetActive(r.brow, eyeOpen && brows);
                    if (eyeOpen)
                    {
                        r.brow.transform.localPosition = new Vector3(r.centre.x + s * r.radius * 0.05f, r.centre.y + r.radius * 1.3f, r.frontZ);
                        r.brow.transform.localRotation = Quaternion.Euler(0f, 0f, 24f * s);
                    }

                    // Tear: starts under the outer corner and runs straight down,
                    // fattening as it falls.
                    if (now - r.tearStart > 2.2f && UnityEngine.Random.value < 0.01f) r.tearStart = now;
                    // A new tear can start only after more than 2.2 s, with a 1% chance per frame,
                    // and each tear is shown for 1.6 s.
                    float age = now - r.tearStart;
                    bool fall = age < 1.6f;
                    SetActive(r.tear, fall);
                    if (fall)
                    {
                        // The tear starts 0.7 radii below the centre, falls 0.9 radii per second,
                        // and sits 0.12 radii in front of the overlay along frontSign.
                        r.tear.transform.localPosition = new Vector3(
                            r.centre.x - s * r.radius * 0.35f,
                            r.centre.y - r.radius * (0.7f + age * 0.9f),
                            r.frontZ + r.frontSign * r.radius * 0.12f);
                        // Small at birth, fattest a third of the way down, then pinching off.
                        float w = r.radius * 0.38f * UnityEngine.Mathf.Clamp01(age * 4f)
                                  * UnityEngine.Mathf.Clamp01((1.6f - age) * 3f);
                        // Width traced through the clamps: at age 0.1 it is 0.4 of full (0.38
                        // radii), full from 0.25 s to about 1.27 s, and 0.6 of full at 1.4 s.
                        r.tear.transform.localScale = new Vector3(w, w, w);
                    }
                    break;

                case Emotion.Dying:
                    r.pupil.localScale = r.pupilScale * 1.15f;
                    // Pupils widen to 115% and the gaze rolls upward with a slow sideways sway of
                    // plus or minus 0.3, phased per eye.
                    r.eye.eyeTarget = r.baseTarget + Look(r, new Vector2(UnityEngine.Mathf.Sin(now * 0.7f + i) * 0.3f, 1f));
                    break;

                case Emotion.Zapped:
                    // The pupil size is re-rolled every frame between 30% and 130%, a flicker on
                    // top of the 0.05 s gaze jumps.
                    r.pupil.localScale = r.pupilScale * UnityEngine.Random.Range(0.3f, 1.3f);
                    if (newPick) r.eye.eyeTarget = r.baseTarget + Look(r, (Vector2)dartTarget);
                    break;

                case Emotion.Focused:
                    r.pupil.localScale = r.pupilScale * 0.85f;
                    SetActive(r.brow, eyeOpen && brows);
                    if (eyeOpen)
                    {
                        r.brow.transform.localPosition = new Vector3(r.centre.x, r.centre.y + r.radius * 0.98f, r.frontZ);
                        // The brow sits level with the top of the eye, 0.98 radii up, with a
                        // slight -8 degree tilt.
                        r.brow.transform.localRotation = Quaternion.Euler(0f, 0f, -8f * s);
                    }
                    break;

                // V5: intimidation = level eyes, small pupils, locked on; the brow comes down
                // low and slanted over an open eye.
                case Emotion.Intimidate:
                    r.pupil.localScale = r.pupilScale * 0.6f;
                    SetActive(r.brow, eyeOpen && brows);
                    if (eyeOpen)
                    {
                        // The brow is lower than in any other case here, at 0.55 radii, nudged
                        // toward the nose. The gaze is reset to rest to hold it level.
                        r.brow.transform.localPosition = new Vector3(r.centre.x - s * r.radius * 0.08f,
                                                                      r.centre.y + r.radius * 0.55f, r.frontZ);
                        r.brow.transform.localRotation = Quaternion.Euler(0f, 0f, -18f * s);
                    }
                    r.eye.eyeTarget = r.baseTarget;
                    break;

                // Briefly screwed shut.
                case Emotion.Squint:
                    // Posing is handed to ShowSquint with this eye's side sign, open state, brow
                    // setting and time.
                    ShowSquint(r, eye, s, eyeOpen, brows, now);
                    break;
                }
            }
        }

        // Turns a deflection in overlay space, scaled by the eye's own radius, into the eye's local space.
        static Vector3 Look(EyeRig r, Vector2 v)
        {
            // The eye's own size is used when positive; otherwise half the overlay radius. With
            // size 0.2, v = (0, -0.9) becomes a shift of 0.18 downward in overlay units.
            float eyeR = r.eye.size > 0f ? r.eye.size : r.radius * 0.5f;
            Vector3 d = r.overlay.TransformVector(new Vector3(v.x, v.y, 0f) * eyeR);
            // The vector goes from overlay space to world space and then into the eye's local
            // space. Zeroing z keeps the shift in the eye's plane.
            Vector3 local = r.eye.transform.InverseTransformVector(d);
            local.z = 0f;
            return local;
        }

        // After a fault, drop the rig and search again after a 30 second cooldown.
        void EyeFault(Exception ex)
        {
            // Shares the warning limit of three with EyesLate through the same eyeErrors counter.
            if (eyeErrors++ < 3) Plugin.Log.LogWarning("Expressive eyes: " + ex.Message);
            eyeRigs = null;
            // Marking the search as done and pushing nextEyeSearch 30 s ahead makes EyesLate's
            // search guard return early until then.
            eyesSearched = true;
            nextEyeSearch = UnityEngine.Time.time + 30f;
        }

        void ResetEyes()
        {
            // Shapes are cleared only if a rig exists; the emotion fields are reset either way.
            if (eyeRigs != null) ApplyNeutral();
            shownEmotion = Emotion.Neutral;
            emotion = Emotion.Neutral;
            sadUntil = 0f;
            // -10 puts the last big hit far enough back that the 1.4 s Pain window in PickEmotion
            // cannot fire at a time near zero.
            lastBigHit = -10f;
        }

        // For the debug overlay: does this figure own this rigidbody?
        internal bool OwnsRig(Rigidbody r) => Owns(r);


        // ---- Inspector: why this figure is doing what it is doing ----
        // "Why" hints are posted at decision time and picked up by the next Thought() call
        // only if it lands within a moment (so a stale hint never explains the wrong line).
        internal void Why(string reason)
        {
            // Hints are kept only while recording, so nothing is retained otherwise.
            if (!AIDebug.Recording) return;
            dbgWhy = reason;
            dbgWhyAt = UnityEngine.Time.time;
        }

        internal void Thought(string what)
        {
            if (!AIDebug.Recording || what == null) return;
            if (dbgWhy != null)
            {
                // A hint is appended only if it is under 0.25 s old. It is cleared either way, so
                // it can never reach a later line.
                if (UnityEngine.Time.time - dbgWhyAt < 0.25f) what += "  <- " + dbgWhy;
                dbgWhy = null;
            }
            // The ring of 16 slots is created on first use.
            if (thoughts == null) thoughts = new ThoughtEntry[16];
            // A line that just repeated itself (the AI re-deciding many times a second
            // can call this from several decision points) does not need a second row.
            if (thoughtCount > 0)
            {
                // The newest entry sits just before thoughtHead; adding Length before the modulo
                // keeps the index from going negative when thoughtHead is 0.
                ThoughtEntry last = thoughts[(thoughtHead + thoughts.Length - 1) % thoughts.Length];
                // The text compared already carries any appended hint, so the same line with a
                // different hint still gets its own row.
                if (last.s == what && UnityEngine.Time.time - last.t < 3f) return;
            }
            // When the ring is full this overwrites the oldest entry; thoughtCount stops growing
            // at 16.
            thoughts[thoughtHead] = new ThoughtEntry { t = UnityEngine.Time.time, s = what };
            thoughtHead = (thoughtHead + 1) % thoughts.Length;
            if (thoughtCount < thoughts.Length) thoughtCount++;
            AIDebug.Thoughts++;
        }

        internal bool GetThought(int i, out ThoughtEntry e)
        {
            e = default;
            if (thoughts == null || i < 0 || i >= thoughtCount) return false;
            // i = 0 is the newest entry. With thoughtHead 3 and a full ring, i = 0 reads slot 2
            // and i = 5 reads slot 13.
            e = thoughts[(thoughtHead + thoughts.Length - 1 - i) % thoughts.Length];
            return true;
        }

        /// <summary>
        /// Only the counters are reset; the old entries stay in the array but GetThought cannot
        /// reach them because i must be below thoughtCount.
        /// </summary>
        internal void ClearThoughts() { thoughtCount = 0; thoughtHead = 0; DebugSpots.Clear(); }

        internal static string Short(OverhaulUnit u)
        {
            if (u == null) return "?";
            return u.DebugName;
        }

        // Everything the debug panel used to fit into one line, now grouped.
        internal string DebugDoing()
        {
            // The chain below is ordered by priority and returns the first state that applies;
            // anything else falls through to the StringBuilder summary.
            float now = UnityEngine.Time.time;
            if (data == null) return "-";
            if (data.Dead) return "Dead";
            if (brain.IsPossessed) return "Player controlled";
            if (Mortal) return "Dying on its feet (" + style + ")" + (lastStand ? ", last stand" : "");
            if (downed)
                return "Downed: " + down + (DraggedBy != null ? ", dragged by " + Short(DraggedBy) : "")
                    + (ComfortedBy != null ? ", being comforted" : "") + (TreatedBy != null ? ", being treated" : "");

            if (Act != HeroAct.None)
            {
                string a = "Act: " + Act;
                if (actAlly != null) a += " -> " + Short(actAlly);
                if (actEnemy != null) a += " vs " + Short(actEnemy);
                // The remaining time is clamped at zero and shown to one decimal, so an act past
                // its end reads 0.0s.
                return a + " (" + UnityEngine.Mathf.Max(0f, actUntil - now).ToString("0.0") + "s)";
            }
            if (mood != Mood.None)
                return "Mood: " + mood + " (" + UnityEngine.Mathf.Max(0f, moodUntil - now).ToString("0.0") + "s)"
                    + (mood == Mood.HelpUp && helpTarget != null ? " -> " + Short(helpTarget) : "");
            if (wPhase != WallPhase.None) return "Bracing on a wall (" + wPhase + ")";
            if (climbUntil > now) return "Climbing";
            if (staggerTimer > 0f) return "Staggering";

            string hunting = DebugHunt();
            // Route points left are Count minus navIndex, floored at zero.
            if (hunting != null) return hunting + (navPath != null ? " | route " + UnityEngine.Mathf.Max(0, navPath.Count - navIndex) + " pts" : "");

            StringBuilder sb = new StringBuilder(64);
            if (guard != GuardKind.None)
            {
                sb.Append("Defending: ").Append(guard);
                if (guardAttacker != null) sb.Append(" vs ").Append(Short(guardAttacker));
            }
            else if (tech != Tech.None) sb.Append("Swinging: ").Append(tech);
            else if (tacHas)
            {
                // The unit only holds its fire position once it has actually arrived there.
                float td = Flat(tacSpot - Position).magnitude;
                sb.Append("Fire position: ").Append(tacPlan).Append(tacArrived ? " (holding)" : " (moving, "
                    + td.ToString("0.0") + "m)");
            }
            else if (ambushState == 1) sb.Append("Waiting in ambush");
            else if (flankSide != 0f) sb.Append("Flanking ").Append(flankSide > 0f ? "right" : "left");
            else if (Approaching) sb.Append("Approach: ").Append(ApproachLabel);
            else if (ScatterUntil > now) sb.Append("Spreading out");
            else if (FormationUntil > now) sb.Append("In formation");
            else if (HasTarget)
            {
                // Ranged units read as shooting and others as fighting. A missing line of sight is
                // noted inside the brackets.
                sb.Append(brain.IsRanged ? "Shooting at " : "Fighting ").Append(Short(For(data.targetData)))
                  .Append(" (").Append(data.distanceToTarget.ToString("0")).Append("m")
                  .Append(data.CanSeeTarget ? "" : ", no line of sight").Append(")");
            }
            else sb.Append("Looking for a target");

            // The suffixes below are appended to whichever primary activity was chosen above.
            if (posture != Posture.Stand) sb.Append(" | ").Append(posture);
            if (navPath != null) sb.Append(" | route ").Append(UnityEngine.Mathf.Max(0, navPath.Count - navIndex)).Append(" pts");
            if (NavUnreachable) sb.Append(" | goal unreachable");
            // Steering provenance: which call last moved this unit. Empty when nothing has
            // been recorded yet.
            string ds = brain.DebugSteer;
            if (!string.IsNullOrEmpty(ds)) sb.Append(" | ").Append(ds);
            // Aim provenance: which call last aimed this figure.
            string aimLine = AimDebug();
            if (aimLine != null) sb.Append(" | ").Append(aimLine);
            return sb.ToString();
        }

        internal string DebugVitals()
        {
            if (data == null) return "";
            StringBuilder sb = new StringBuilder(96);
            // Health is shown as a whole percentage and the other meters to two decimals.
            sb.Append(Character).Append("  hp ").Append((HealthFrac * 100f).ToString("0")).Append("%")
              .Append("  stress ").Append(Stress.ToString("0.00"))
              .Append("  supp ").Append(Suppression.ToString("0.00"))
              .Append("  conf ").Append(Confidence.ToString("0.00"))
              .Append("  nerve ").Append(Nerve.ToString("0.00"));
            if (emotion != Emotion.Neutral) sb.Append("  ").Append(emotion.ToString().ToLowerInvariant());
            // Blood below 0.05 is left out to keep the line short.
            if (BloodLevel > 0.05f) sb.Append("  blood ").Append(BloodLevel.ToString("0.00"));
            if (BrokenLegL || BrokenLegR || BrokenArmL || BrokenArmR)
                sb.Append("  broken:").Append(BrokenLegL ? " legL" : "").Append(BrokenLegR ? " legR" : "")
                  .Append(BrokenArmL ? " armL" : "").Append(BrokenArmR ? " armR" : "");
            if (LostArmL || LostArmR || LostLegL || LostLegR)
                sb.Append("  lost:").Append(LostArmL ? " armL" : "").Append(LostArmR ? " armR" : "")
                  .Append(LostLegL ? " legL" : "").Append(LostLegR ? " legR" : "");
            if (LostWeapon) sb.Append("  disarmed");
            if (Victorious) sb.Append("  winning");
            return sb.ToString();
        }

        internal static string DebugMorale()
        {
            RefreshMorale();
            float tot = redStr + blueStr;
            // The share is shown only when the total exceeds 0.01, avoiding a near-zero division.
            // Red 30 and Blue 10 give 75%.
            string share = tot > 0.01f ? "  (Red has " + (redStr / tot * 100f).ToString("0") + "% of the fighting strength)" : "";
            return "Strength  Red " + redStr.ToString("0") + "  Blue " + blueStr.ToString("0") + share;
        }

        // Scored approach spots from a probe, mirrored to the overlay's data while recording.
        // Capped at 40.
        void DebugSpotsFrom(List<Candidate> list)
        {
            if (!AIDebug.Recording) return;
            DebugSpots.Clear();
            // Only the first 40 candidates are copied, in list order, and the timestamp records
            // when the probe was mirrored.
            for (int i = 0; i < list.Count && i < 40; i++)
                DebugSpots.Add(new DebugSpot { p = list[i].p, score = list[i].score, cover = list[i].cover });
            DebugSpotsAt = UnityEngine.Time.time;
        }

        // ------------------------------------------------------------------
        // What do we do when we cannot reach the enemy?
        // ------------------------------------------------------------------
        void EndHunt(string why)
        {
            // The thought is written only if a hunt was actually running, so ending an idle hunt
            // logs nothing.
            if (hunt != HuntMode.None && Dbg && why != null)
                Thought("Stop " + hunt.ToString().ToLowerInvariant() + ": " + why);
            hunt = HuntMode.None;
            huntOther = null;
            huntStep = 0;
        }

        void StartHunt(HuntMode m, Vector3 p, float seconds, string thought)
        {
            hunt = m;
            huntPoint = p;
            huntUntil = UnityEngine.Time.time + seconds;
            if (Dbg && thought != null) Thought(thought);
            // Anything but holding needs a fresh path.
            if (m != HuntMode.Hold) { ClearPath(); ForceReplan(); }
        }

        // A walkable spot in a ring around `around`, or false.
        bool FindSpot(Vector3 around, float radius, out Vector3 spot)
        {
            spot = around;
            // Up to six random tries. Each picks a direction and a distance between half the
            // radius and the full radius, so radius 10 samples the 5 to 10 ring.
            for (int t = 0; t < 6; t++)
            {
                Vector2 o = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(radius * 0.5f, radius);
                Vector3 q = around + new Vector3(o.x, 0f, o.y);
                // A candidate needs ground within 8 units below a probe 3 units up, a normal whose
                // y is above 0.65, a height within 3 of around, and room for the body.
                if (Nav.Ground(q + Vector3.up * 3f, 8f, out Vector3 g, out Vector3 n) && n.y > 0.65f && Mathf.Abs(g.y - around.y) < 3f && Nav.BodyFits(g))
                { spot = g; return true; }
            }
            // On failure spot is left at around.
            return false;
        }

        // The unit's current target can be one it physically cannot reach, while another
        // enemy is right there. Three situations: go after a reachable enemy, search where
        // the lost one was, or hold position.
        void HuntThink(float now)
        {
            OverhaulUnit tOwn = For(data.targetData);
            Vector3 currTarget = data.targetMainRig.position;

            // A new current target resets the reachability clock and the shopping list.
            if (huntFor != data.targetData)
            {
                // A new target restarts the unreachability clock and clears huntTried. An Other
                // hunt ends because it was chasing a substitute for the old target.
                huntFor = data.targetData;
                unreachSince = -1f;
                huntTried.Clear();
                if (hunt == HuntMode.Other) EndHunt("got a new target");
            }

            bool canSee = data.CanSeeTarget;
            // lastSeenAt is set only while the target is visible; the lost-sight branch below
            // relies on it.
            if (canSee) { lastSeenPos = currTarget; lastSeenAt = now; }
            float distC = Flat(currTarget - Position).magnitude;

            // Stuck means navigation reports the goal unreachable and that goal is within 3 times
            // Scale of this target, so the unreachable goal really is this enemy.
            bool stuck = NavUnreachable && Flat(navGoal - currTarget).magnitude < 3f * Scale;
            // The clock starts on the first stuck frame. It is cleared only when navigation stops
            // reporting unreachable, so a stuck state toward some other goal leaves it as it was.
            if (stuck) { if (unreachSince < 0f) unreachSince = now; }
            else if (!NavUnreachable) unreachSince = -1f;

            switch (hunt)
            {
                case HuntMode.Other:
                {
                    // The chase ends if the other enemy is gone or dead, or once its time (12 s
                    // from StartHunt) runs out.
                    if (huntOther == null || !huntOther.IsAlive || now > huntUntil) { EndHunt("gave up on the other enemy"); break; }
                    // If we cannot reach THEM either, stop.
                    if (NavUnreachable && Flat(navGoal - huntOther.Position).magnitude < 3f * Scale)
                    { huntTried.Add(huntOther); EndHunt("can't reach " + Short(huntOther) + " either"); break; }
                    huntPoint = huntOther.Position; // keep the goal on them as they move
                    break;
                }
                case HuntMode.Search:
                {
                    if (canSee) { EndHunt("found " + Short(tOwn)); break; }
                    // Arrival means coming within 1.2 times Scale of the point, or navigation
                    // reporting that point unreachable with its goal within 2 units.
                    bool arrived = Flat(huntPoint - Position).magnitude < 1.2f * Scale
                                   || (NavUnreachable && Flat(navGoal - huntPoint).magnitude < 2f);
                    if (now > huntUntil || arrived)
                    {
                        huntStep++;
                        // After the fourth step the search gives up and holds for 5 to 8 s.
                        if (huntStep >= 4) { StartHunt(HuntMode.Hold, Position, UnityEngine.Random.Range(5f, 8f), "Searched everywhere, holding here and watching"); break; }
                        // Nothing here either: the next spot, one ring further out.
                        if (FindSpot(lastSeenPos, Mathf.Lerp(5f, 10f, huntStep / 3f) * Scale, out Vector3 next))
                            StartHunt(HuntMode.Search, next, 7f, "Nothing here, checking another spot (" + (huntStep + 1) + "/4)");
                    }
                    break;
                }
                case HuntMode.Hold:
                {
                    // A melee unit with the enemy in sight and reachable closes the distance normally.
                    if (canSee && !brain.IsRanged && distC < 12f * Scale && !stuck) { EndHunt("enemy in sight and reachable"); break; }
                    // An expired hold keeps the reachability clock running, so the very next
                    // think escalates instead of sitting still.
                    if (now > huntUntil) { EndHunt("waited long enough"); unreachSince = stuck ? now - 1f : -1f; lastSeenAt = Mathf.Max(lastSeenAt, now - 3f); }
                    break;
                }
                default:
                {
                    // ---- A current target it cannot reach ----
                    if (stuck && now - unreachSince > 2.5f)
                    {
                        if (brain.IsRanged)
                        {
                            // A visible target is shot from where the unit stands. Restarting the
                            // clock means this is checked again 2.5 s later.
                            if (canSee) { unreachSince = now; break; } // in view: just stand off and shoot at it
                            StartHunt(HuntMode.Hold, Position, UnityEngine.Random.Range(4f, 7f), "Can't reach " + Short(tOwn) + " and can't see it: holding, waiting for it to show");
                        }
                        else
                        {
                            // A melee unit first looks for a different enemy it can reach, and
                            // marks the current target as tried.
                            OverhaulUnit other = OtherReachableEnemy(tOwn);
                            if (other != null)
                            {
                                huntOther = other;
                                huntTried.Add(tOwn);
                                StartHunt(HuntMode.Other, other.Position, 12f, "No way to " + Short(tOwn) + ", going after " + Short(other) + " instead");
                            }
                            else
                                StartHunt(HuntMode.Hold, Position, UnityEngine.Random.Range(5f, 9f), "No way to reach any enemy: holding, waiting for them to come");
                        }
                        break;
                    }

                    // ---- A ranged unit that has lost sight of a distant target for a while ----
                    // Holds if it prefers waiting, otherwise goes to where the target was last seen.
                    if (!canSee && now - lastSeenAt > 4f && distC > 9f * Scale && brain.IsRanged)
                    {
                        if (PrefersWaiting)
                            StartHunt(HuntMode.Hold, Position, UnityEngine.Random.Range(5f, 9f), "Lost sight of " + Short(tOwn) + ": holding position and waiting (" + Character + ")");
                        else
                        {
                            huntStep = 0;
                            // If the target was never seen (lastSeenAt not positive), the search
                            // heads for its current position instead.
                            Vector3 back = lastSeenAt > 0f ? lastSeenPos : currTarget;
                            StartHunt(HuntMode.Search, back, 9f, "Lost sight of " + Short(tOwn) + ": going to where it was last seen");
                        }
                    }
                    break;
                }
            }
        }
    }
}
