/*
 * Draws the AI debug overlay with Unity's immediate-mode GUI. Update turns the view on or off from
 * the debug key, copies the config flag into the static Recording that units check, and picks a
 * watched unit with the focus key. OnGUI works only on repaint. It gathers the units within
 * DebugRange of the active camera, plus the watched one wherever it is, then draws the map-sense
 * marks from Nav's debug buffers, each nearby unit's lines and label, the watched unit's scored
 * spots, and the panel. The watched unit, the reused near list and the lazily built styles persist
 * between frames, and DrawPanel borrows the label font size that OnGUI sets just before it.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace CinematicOverhaul
{
    // The AI debug view: a label over every unit near the camera (what it's doing and
    // its latest thought), lines for targets, routes and fire positions, what the units
    // know of the ground, and an overview panel. Toggled with the DebugView key.
    public class AIDebug : MonoBehaviour
    {
        // Units only record thoughts while the view is on, so a hidden view costs nothing.
        public static bool Recording;
        /// <summary>
        /// Only read here, as the thought total in the panel header.
        /// </summary>
        public static int Thoughts;

        /// <summary>
        /// Set by the focus key. This unit is labelled yellow, kept even when out of range, has its
        /// spots drawn and its thoughts listed in the panel.
        /// </summary>
        OverhaulUnit watched;
        GUIStyle style, panelStyle;
        /// <summary>
        /// Rebuilt on every repaint, so it is cleared first.
        /// </summary>
        readonly List<OverhaulUnit> near = new List<OverhaulUnit>();

        void Awake()
        {
            // Starts from the saved setting, so units record from the first frame if the view was
            // left on.
            Recording = Cfg.AIDebugOverlay.Value;
        }

        void Update()
        {
            if (Input.GetKeyDown(Cfg.KeyDebug.Value))
            {
                // The key only flips the setting; the check below applies it in this same frame.
                Cfg.AIDebugOverlay.Value = !Cfg.AIDebugOverlay.Value;
                OverhaulManager.Toast("AI debug view " + (Cfg.AIDebugOverlay.Value ? "ON" : "OFF"));
            }
            // Compares against the setting itself, so any change to its value takes effect, not
            // only one made by the key.
            if (Recording != Cfg.AIDebugOverlay.Value)
            {
                Recording = Cfg.AIDebugOverlay.Value;
                // Turning off drops the watched unit and wipes every unit's thoughts, so no stale
                // ones reappear when the view comes back.
                if (!Recording) { watched = null; for (int i = 0; i < OverhaulUnit.All.Count; i++) if (OverhaulUnit.All[i] != null) OverhaulUnit.All[i].ClearThoughts(); }
            }
            if (Recording && Input.GetKeyDown(Cfg.KeyDebugFocus.Value)) Watch();
        }

        // The unit under the mouse, else under the screen centre; empty space stops watching.
        void Watch()
        {
            Camera cam = Cinematics.ActiveCamera;
            OverhaulUnit found = null;
            if (cam != null)
            {
                // The mouse ray is tried first; the screen centre is the fallback when it finds no
                // unit.
                found = UnitAt(cam.ScreenPointToRay(Input.mousePosition));
                if (found == null) found = UnitAt(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)));
            }
            watched = found;
            OverhaulManager.Toast(found != null ? "Watching " + found.DebugName : "Stopped watching");
        }

        static OverhaulUnit UnitAt(Ray ray)
        {
            // Triggers are ignored and the ray stops at 500. A hit without a rigidbody, such as
            // ground, counts as empty space.
            if (!Physics.Raycast(ray, out RaycastHit hit, 500f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return null;
            Rigidbody rb = hit.rigidbody;
            if (rb == null) return null;
            for (int i = 0; i < OverhaulUnit.All.Count; i++)
            {
                OverhaulUnit u = OverhaulUnit.All[i];
                // The first unit whose rig owns the hit body wins.
                if (u != null && u.OwnsRig(rb)) return u;
            }
            return null;
        }

        void OnGUI()
        {
            // OnGUI also runs for layout and input events; drawing only on Repaint keeps this work
            // to once per frame.
            if (!Recording || Event.current == null || Event.current.type != EventType.Repaint) return;
            Camera cam = Cinematics.ActiveCamera;
            if (cam == null) return;
            // Built here because GUI.skin is only usable inside OnGUI.
            if (style == null) style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = false, clipping = TextClipping.Overflow };
            // Scales with screen height. At 1080 px and a scale of 1 that is 1080/90 = 12 px, and
            // never less than 9.
            style.fontSize = Mathf.Max(9, Mathf.RoundToInt(Screen.height / 90f * Cfg.DebugTextScale.Value));
            float range = Cfg.DebugRange.Value;
            Vector3 camPos = cam.transform.position;

            near.Clear();
            for (int i = 0; i < OverhaulUnit.All.Count; i++)
            {
                OverhaulUnit u = OverhaulUnit.All[i];
                if (u == null || u.data == null) continue;
                // Squared distances avoid a square root per unit.
                if (u != watched && (u.Position - camPos).sqrMagnitude > range * range) continue;
                near.Add(u);
            }

            // Centred on the watched unit when there is one, otherwise on the camera.
            if (Cfg.DebugNavSense.Value) DrawMapSense(cam, watched != null ? watched.Position : camPos, range);
            for (int i = 0; i < near.Count; i++)
            {
                OverhaulUnit u = near[i];
                if (Cfg.DebugLines.Value && u.IsAlive) DrawLines(cam, u);
                // Anchored 1.2 units above the body, times its scale. A z of zero or less means
                // the point is behind the camera.
                Vector3 s = cam.WorldToScreenPoint(u.Position + Vector3.up * 1.2f * u.Scale);
                if (s.z <= 0f) continue;
                string text = u.DebugName + "\n" + u.DebugDoing();
                if (u.GetThought(0, out OverhaulUnit.ThoughtEntry e)) text += "\n" + e.s;
                // Team 0 gets a reddish tint and any other team a bluish one.
                GUI.color = u == watched ? Color.yellow : (u.DebugTeam == 0 ? new Color(1f, 0.6f, 0.55f) : new Color(0.6f, 0.75f, 1f));
                // GUI y runs down from the top, so the screen y is flipped. The 400 px box is
                // centred on x and its four lines end at the anchor.
                GUI.Label(new Rect(s.x - 200f, Screen.height - s.y - style.fontSize * 4f, 400f, style.fontSize * 4f), text, style);
            }
            if (watched != null && Cfg.DebugCandidates.Value) DrawSpots(cam, watched);
            GUI.color = Color.white;
            if (Cfg.DebugPanel.Value) DrawPanel();
        }

        void DrawLines(Camera cam, OverhaulUnit u)
        {
            Vector3 p = u.Position;
            if (u.DebugHasTarget) Line(cam, p, u.DebugTargetPos, Color.white);
            if (u.DebugHasSpot) Line(cam, p, u.DebugSpotPos, Color.yellow);
            List<Vector3> path = u.DebugPath;
            if (path != null)
                for (int i = Mathf.Max(1, u.DebugPathIndex); i < path.Count; i++) Line(cam, path[i - 1], path[i], Color.cyan);
            if (u.DebugHasActPoint) Line(cam, p, u.DebugActPoint, Color.magenta);
            if (u.DebugActAlly != null) Line(cam, p, u.DebugActAlly.Position, Color.green);
            if (u.DebugActEnemy != null) Line(cam, p, u.DebugActEnemy.Position, Color.red);
        }

        // Cells and links noted in the last 20 s around the camera or the watched unit.
        static void DrawMapSense(Camera cam, Vector3 centre, float range)
        {
            float since = Time.time - 20f, r2 = range * range;
            for (int i = 0; i < Nav.DebugCells.Length; i++)
            {
                Nav.DebugCell c = Nav.DebugCells[i];
                if (c.t < since || (c.p - centre).sqrMagnitude > r2) continue;
                // Open is green, Tight red and marked "x", Water blue, and any other kind pink.
                Color col = c.kind == Nav.CellKind.Open ? Color.green : c.kind == Nav.CellKind.Tight ? Color.red
                    : c.kind == Nav.CellKind.Water ? Color.blue : new Color(1f, 0.5f, 0.8f);
                Mark(cam, c.p, col, c.kind == Nav.CellKind.Tight ? "x" : ".");
            }
            for (int i = 0; i < Nav.DebugLinks.Length; i++)
            {
                Nav.DebugLink l = Nav.DebugLinks[i];
                // Links are filtered by their start point only, so a long link can reach outside
                // the range.
                if (l.t < since || (l.a - centre).sqrMagnitude > r2) continue;
                switch (l.kind)
                {
                    case Nav.LinkKind.Walk: Line(cam, l.a, l.b, Color.green); break;
                    case Nav.LinkKind.Step: Line(cam, l.a, l.b, Color.yellow); break;
                    case Nav.LinkKind.Drop: Line(cam, l.a, l.b, new Color(0.6f, 0.2f, 0.9f)); break;
                    // Walls and low cover are drawn as a box mark at the far end rather than as a
                    // line.
                    case Nav.LinkKind.Wall: Mark(cam, l.b, Color.red, "[]"); break;
                    case Nav.LinkKind.LowCover: Mark(cam, l.b, new Color(1f, 0.55f, 0f), "[]"); break;
                    case Nav.LinkKind.Cliff: Line(cam, l.a, l.b, new Color(1f, 0.5f, 0.8f)); break;
                    default: Line(cam, l.a, l.b, Color.blue); break;
                }
            }
        }

        void DrawSpots(Camera cam, OverhaulUnit u)
        {
            for (int i = 0; i < u.DebugSpots.Count; i++)
            {
                OverhaulUnit.DebugSpot s = u.DebugSpots[i];
                Mark(cam, s.p, Color.yellow, s.score.ToString("0.0") + (s.cover ? "c" : ""));
            }
        }

        void DrawPanel()
        {
            var doing = new Dictionary<string, int>();
            int alive = 0;
            for (int i = 0; i < OverhaulUnit.All.Count; i++)
            {
                OverhaulUnit u = OverhaulUnit.All[i];
                if (u == null || !u.IsAlive) continue;
                alive++;
                string d = u.DebugDoing();
                // Groups by the text before the first ':', '(' or '|', so "Attack: Blue 3" counts
                // as "Attack". The cut > 0 test keeps a text starting with one of those characters
                // whole.
                int cut = d.IndexOfAny(new[] { ':', '(', '|' });
                string k = (cut > 0 ? d.Substring(0, cut) : d).Trim();
                doing.TryGetValue(k, out int n);
                doing[k] = n + 1;
            }
            var sb = new StringBuilder();
            sb.Append("AI debug  (").Append(alive).Append(" units alive, ").Append(Thoughts).Append(" thoughts, ")
              .Append(Nav.CachedCells).Append(" nav cells)\n").Append(OverhaulUnit.DebugMorale()).Append('\n');
            foreach (var kv in doing) sb.Append("  ").Append(kv.Value).Append(" x ").Append(kv.Key).Append('\n');
            if (BloodFX.Instance != null) sb.Append("Blood: ").Append(BloodFX.Instance.DebugStats()).Append('\n');
            if (watched != null)
            {
                sb.Append("\nWatching ").Append(watched.DebugName).Append('\n').Append(watched.DebugVitals()).Append('\n')
                  .Append(watched.DebugDoing()).Append('\n');
                // Lists thoughts from index 0 until GetThought returns false.
                for (int i = 0; watched.GetThought(i, out OverhaulUnit.ThoughtEntry e); i++)
                    sb.Append("  ").Append(e.t.ToString("0.0")).Append("s  ").Append(e.s).Append('\n');
            }
            if (panelStyle == null) panelStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, wordWrap = false };
            GUIStyle ps = panelStyle;
            // Uses the label font size, which OnGUI has already set before calling here.
            ps.fontSize = style.fontSize;
            string text = sb.ToString();
            Vector2 size = ps.CalcSize(new GUIContent(text));
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            // A translucent black backing sized from CalcSize, with 8 px of padding left and right
            // and 6 px top and bottom.
            GUI.DrawTexture(new Rect(8f, 8f, size.x + 16f, size.y + 12f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(16f, 14f, size.x + 4f, size.y), text, ps);
        }

        // A dotted line between two world points, drawn in screen space.
        static void Line(Camera cam, Vector3 a, Vector3 b, Color c)
        {
            Vector3 sa = cam.WorldToScreenPoint(a), sb = cam.WorldToScreenPoint(b);
            // Skipped when either end is behind the camera, where the projection is not
            // meaningful.
            if (sa.z <= 0f || sb.z <= 0f) return;
            GUI.color = c;
            // One dot about every 6 px, from 1 up to 80. Points 300 px apart get 50 dots; 1000 px
            // apart is capped at 80.
            int n = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(sa, sb) / 6f), 1, 80);
            for (int i = 0; i <= n; i++)
            {
                Vector3 p = Vector3.Lerp(sa, sb, i / (float)n);
                GUI.DrawTexture(new Rect(p.x - 1f, Screen.height - p.y - 1f, 2f, 2f), Texture2D.whiteTexture);
            }
        }

        static void Mark(Camera cam, Vector3 p, Color c, string text)
        {
            Vector3 s = cam.WorldToScreenPoint(p);
            if (s.z <= 0f) return;
            GUI.color = c;
            // A 40 by 20 box centred on the point, with y flipped for GUI space.
            GUI.Label(new Rect(s.x - 20f, Screen.height - s.y - 10f, 40f, 20f), text);
        }
    }
}
