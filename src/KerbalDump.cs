/*
 * Walks every loaded kerbal model, IVA crew first and then EVA kerbals, and writes a text report
 * of each rig: its expression system, animators with their parameters and layers, legacy
 * animations, skinned meshes with blend shapes, and the full transform tree. Run builds the
 * report, a one-line summary per model and a list of face-related transform paths. It writes the
 * file, then hands every lower jaw it found to JawProbe. JawProbe spends its next three
 * LateUpdates testing whether anything rewrites each jaw every frame, appends its verdict to the
 * same file and destroys itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Veldalix
{
    // Diagnostic: read the game's own kerbal rig (animators, animations, skinned meshes, the
    // kerbalExpressionSystem and the transform tree) so the jaw path and the controls the game
    // already offers are known instead of guessed. Writes GameData/Veldalix/PluginData/kerbal_dump.txt.
    public static class KerbalDump
    {
        public static string FilePath
        {
            get { return Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Veldalix/PluginData"), "kerbal_dump.txt"); }
        }

        /// <summary>
        /// Builds the whole report in one StringBuilder and writes it in a single call, so an
        /// exception partway leaves any earlier file as it was; failures come back in the returned
        /// message instead of being thrown.
        /// </summary>
        public static string Run()
        {
            StringBuilder sb = new StringBuilder();
            int models = 0;
            List<string> faceHits = new List<string>();
            List<string> summary = new List<string>();
            List<JawProbe.Target> probes = new List<JawProbe.Target>();
            try
            {
                sb.AppendLine("Veldalix kerbal dump, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("Unity " + Application.unityVersion);
                Vessel av = FlightGlobals.ActiveVessel;
                sb.AppendLine("Active vessel: " + (av != null ? (av.vesselName + " (" + av.vesselType + ", EVA " + av.isEVA + ")") : "none"));
                sb.AppendLine();

                // IVA crew first (active vessel ahead of the others), then EVA kerbals.
                HashSet<int> seen = new HashSet<int>();
                // The active vessel goes first only when it is not an EVA kerbal; the
                // ReferenceEquals check in the loop keeps it from being added a second time.
                List<Vessel> crewVessels = new List<Vessel>();
                if (av != null && !av.isEVA) crewVessels.Add(av);
                foreach (Vessel v in FlightGlobals.VesselsLoaded)
                {
                    if (v == null || v.isEVA || object.ReferenceEquals(v, av)) continue;
                    crewVessels.Add(v);
                }
                foreach (Vessel v in crewVessels)
                {
                    foreach (ProtoCrewMember pcm in v.GetVesselCrew())
                    {
                        if (pcm == null) continue;
                        Kerbal k = pcm.KerbalRef;
                        string gen = "IVA " + pcm.gender.ToString().ToUpperInvariant();
                        sb.AppendLine("=== " + gen + " " + pcm.name + " (" + pcm.gender + ", " + pcm.trait + ", seat " + pcm.seatIdx +
                            ", vessel " + v.vesselName + (object.ReferenceEquals(v, av) ? ", active" : string.Empty) + ")");
                        // A crew member without a KerbalRef still gets a header line and a summary
                        // entry, but is not counted in models and adds no probe target.
                        if (k == null) { sb.AppendLine("  KerbalRef is null (IVA not spawned)"); sb.AppendLine(); summary.Add(gen + " " + pcm.name + ": no KerbalRef"); continue; }
                        // seen holds GameObject instance IDs, so a model reached twice, through
                        // two crew entries or again later as an EVA root, is dumped and summarised
                        // once.
                        if (!seen.Add(k.gameObject.GetInstanceID())) continue;
                        DumpModel(sb, k.gameObject, pcm.name, faceHits);
                        AddSummary(summary, probes, gen, pcm.name, k.transform);
                        models++;
                    }
                }
                foreach (Vessel v in FlightGlobals.VesselsLoaded)
                {
                    if (v == null || !v.isEVA || v.rootPart == null) continue;
                    KerbalEVA eva = v.rootPart.GetComponent<KerbalEVA>();
                    // Without a KerbalEVA component, the root part's own GameObject is dumped
                    // instead, and the header says so.
                    GameObject root = eva != null ? eva.gameObject : v.rootPart.gameObject;
                    if (!seen.Add(root.GetInstanceID())) continue;
                    // The first crew member names an EVA vessel; with no crew, the vessel name is
                    // used and the gender shows as UNKNOWN.
                    ProtoCrewMember pcm = v.GetVesselCrew().Count > 0 ? v.GetVesselCrew()[0] : null;
                    string who = pcm != null ? pcm.name : v.vesselName;
                    string gen = "EVA " + (pcm != null ? pcm.gender.ToString().ToUpperInvariant() : "UNKNOWN");
                    sb.AppendLine("=== " + gen + " " + who + (pcm != null ? " (" + pcm.gender + ", " + pcm.trait + ")" : string.Empty)
                        + (object.ReferenceEquals(v, av) ? ", active" : string.Empty) + (eva == null ? ", no KerbalEVA on the root part" : string.Empty));
                    DumpModel(sb, root, who, faceHits);
                    AddSummary(summary, probes, gen, who, root.transform);
                    models++;
                }
                if (models == 0) sb.AppendLine("No kerbal models found. Use it in flight with crew aboard, or on EVA.");

                sb.AppendLine("=== Summary (kind, name, jaw bone, animator)");
                foreach (string line in summary) sb.AppendLine("  " + line);
                sb.AppendLine();
                sb.AppendLine("=== Face related names (all models)");
                foreach (string h in faceHits) sb.AppendLine("  " + h);
                string path = FilePath;
                // CreateDirectory does nothing when the folder already exists, so a missing
                // PluginData folder does not stop the write.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
                string msg = "Kerbal dump: " + models + " model(s), " + faceHits.Count + " face related names, written to " + path;
                Log.Info(msg);
                foreach (string h in faceHits) Log.Info("Kerbal dump face: " + h);
                foreach (string line in summary) Log.Info("Kerbal dump: " + line);
                // The probe starts only when at least one jaw was found. Its results are appended
                // to the file written just above, a few frames after this message is returned.
                if (probes.Count > 0) { JawProbe.Launch(probes, path); msg += ", jaw probe running (result appended in a moment)"; }
                return msg;
            }
            catch (Exception e)
            {
                Log.Exception("KerbalDump", e);
                return "Kerbal dump failed: " + e.Message;
            }
        }

        // One line per model for the summary read: where the jaw is, and what drives the rig.
        private static void AddSummary(List<string> summary, List<JawProbe.Target> probes, string kind, string who, Transform root)
        {
            Transform jaw = FindLowerJaw(root);
            // The true argument includes inactive children; only the first Animator in search
            // order is reported, which need not be the one above the jaw.
            Animator a = root.GetComponentInChildren<Animator>(true);
            string animator = a == null ? "no Animator" : ("Animator " + (a.runtimeAnimatorController != null ? a.runtimeAnimatorController.name : "no controller") + " (" + a.cullingMode + ")");
            summary.Add(kind + " " + who + ": jaw " + (jaw != null ? Path_(jaw, root) : "NOT FOUND") + ", " + animator);
            // Only models with a jaw become probe targets, labelled with the same kind and name as
            // their summary line.
            if (jaw != null) probes.Add(new JawProbe.Target { label = kind + " " + who, jaw = jaw });
        }

        // Prefer bn_lowerJaw01; otherwise skip "end" and "be_" helpers and pick the lowerJaw
        // nearest the model root.
        private static Transform FindLowerJaw(Transform root)
        {
            Transform jaw = null;
            int best = int.MaxValue;
            // Inactive transforms are searched too.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                // An exact name match returns at once, whatever its depth.
                if (t.name == "bn_lowerJaw01") return t;
                string n = t.name.ToLowerInvariant();
                // The check is case-insensitive: a name qualifies if it contains lowerjaw, unless
                // it also contains end or starts with be_.
                if (!n.Contains("lowerjaw") || n.Contains("end") || n.StartsWith("be_")) continue;
                int depth = 0;
                // Depth counts parent steps up to root, so a lowerJaw two levels below the root
                // (root/head/lowerJaw) scores 2.
                for (Transform c = t; c != null && c != root; c = c.parent) depth++;
                // The strict comparison keeps the first candidate found at a given depth.
                if (depth < best) { jaw = t; best = depth; }
            }
            return jaw;
        }

        /// <summary>
        /// Lists every expression system, Animator, Animation and SkinnedMeshRenderer under root,
        /// inactive ones included, each with its path relative to root, then writes the transform
        /// tree; Tree adds face-related names to faceHits along the way.
        /// </summary>
        private static void DumpModel(StringBuilder sb, GameObject root, string who, List<string> faceHits)
        {
            foreach (kerbalExpressionSystem kes in root.GetComponentsInChildren<kerbalExpressionSystem>(true))
            {
                sb.AppendLine("  kerbalExpressionSystem on " + Path_(kes.transform, root.transform) +
                    ": isIVA " + kes.isIVAController + ", expression '" + kes.expressionParameterName + "', variance '" + kes.varianceParameterName +
                    "', secondary '" + kes.secondaryVarianceParameterName + "', helmet '" + kes.hasHelmetName + "', idleBool '" + kes.idleBoolName +
                    "', idleFloat '" + kes.idleFloatName + "', panic " + kes.panicLevel.ToString("0.00") + ", whee " + kes.wheeLevel.ToString("0.00") +
                    ", fear " + kes.fearFactor.ToString("0.00"));
            }
            foreach (Animator a in root.GetComponentsInChildren<Animator>(true))
            {
                sb.AppendLine("  Animator on " + Path_(a.transform, root.transform) + ": controller " +
                    (a.runtimeAnimatorController != null ? a.runtimeAnimatorController.name : "none") + ", layers " + a.layerCount +
                    ", enabled " + a.enabled + ", cullingMode " + a.cullingMode);
                // Reading parameters or layers can throw; the error is written in place, so the
                // rest of the model is still dumped.
                try
                {
                    foreach (AnimatorControllerParameter p in a.parameters)
                        sb.AppendLine("    param " + p.name + " (" + p.type + ")");
                    for (int i = 0; i < a.layerCount; i++)
                        sb.AppendLine("    layer " + i + " " + a.GetLayerName(i) + " weight " + a.GetLayerWeight(i).ToString("0.00"));
                }
                catch (Exception e) { sb.AppendLine("    parameters not readable: " + e.Message); }
            }
            foreach (Animation anim in root.GetComponentsInChildren<Animation>(true))
            {
                sb.Append("  Animation on " + Path_(anim.transform, root.transform) + ":");
                // Enumerating an Animation yields its AnimationState entries, so this writes the
                // clip names on one line.
                foreach (AnimationState st in anim) sb.Append(" " + st.name);
                sb.AppendLine();
            }
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // A null sharedMesh reports zero blend shapes and lists none.
                Mesh m = smr.sharedMesh;
                sb.AppendLine("  SkinnedMeshRenderer " + Path_(smr.transform, root.transform) + ": bones " +
                    (smr.bones != null ? smr.bones.Length : 0) + ", root bone " + (smr.rootBone != null ? smr.rootBone.name : "none") +
                    ", blendshapes " + (m != null ? m.blendShapeCount : 0) + ", enabled " + smr.enabled);
                if (m != null)
                    for (int i = 0; i < m.blendShapeCount; i++)
                        sb.AppendLine("    blendshape " + m.GetBlendShapeName(i));
            }
            sb.AppendLine("  Transform tree:");
            Tree(sb, root.transform, root.transform, 0, who, faceHits);
            sb.AppendLine();
        }

        /// <summary>
        /// Matched as substrings against the lowercased transform name, so matching ignores case.
        /// </summary>
        private static readonly string[] FaceWords = { "jaw", "mouth", "lip", "teeth", "tooth", "tongue", "chin", "face", "head", "eye", "brow" };

        /// <summary>
        /// Recursive depth-first walk. Each transform is indented two spaces per level below a
        /// four-space base and shown with its inactive state, its local euler angles rounded to
        /// whole degrees and its other components.
        /// </summary>
        private static void Tree(StringBuilder sb, Transform t, Transform root, int depth, string who, List<string> faceHits)
        {
            // Depths 0 to 40 are written; anything deeper is cut off along with its children.
            if (depth > 40) return;
            StringBuilder comps = new StringBuilder();
            foreach (Component c in t.GetComponents<Component>())
            {
                // Null entries, as Unity returns for missing scripts, are skipped, as is the
                // Transform itself.
                if (c == null || c is Transform) continue;
                comps.Append(comps.Length == 0 ? "  [" : ", ").Append(c.GetType().Name);
            }
            if (comps.Length > 0) comps.Append("]");
            Vector3 e = t.localEulerAngles;
            sb.Append(' ', 4 + depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? string.Empty : " (inactive)")
              .Append("  rot ").Append(e.x.ToString("0")).Append('/').Append(e.y.ToString("0")).Append('/').Append(e.z.ToString("0"))
              .Append(comps.ToString()).AppendLine();
            string n = t.name.ToLowerInvariant();
            for (int i = 0; i < FaceWords.Length; i++)
                if (n.Contains(FaceWords[i])) { faceHits.Add(who + ": " + Path_(t, root)); break; }
            for (int i = 0; i < t.childCount; i++) Tree(sb, t.GetChild(i), root, depth + 1, who, faceHits);
        }

        /// <summary>
        /// Builds a slash path from root down to t, root's name included; for example, lowerJaw
        /// under root/head gives root/head/lowerJaw, and t equal to root gives just root's name. If
        /// root is not an ancestor, the walk stops at the scene top.
        /// </summary>
        private static string Path_(Transform t, Transform root)
        {
            string p = t.name;
            while (t != root && t.parent != null) { t = t.parent; p = t.name + "/" + p; }
            return p;
        }
    }

    // Marker test run late in LateUpdate: frame 1 remembers the jaw rotation and sets a marker
    // 25 degrees about local Z; frame 2 reads it back (marker still there: nothing wrote the jaw,
    // so the original rotation is restored); frame 3 reads again, then the verdict is appended
    // to the dump file.
    [DefaultExecutionOrder(10001)]
    public class JawProbe : MonoBehaviour
    {
        /// <summary>
        /// Per-jaw state across the probe: r0 is the rotation before the marker, marker is the
        /// value the transform holds after setting it, and r1 and r2 are read in frames 2 and 3.
        /// </summary>
        public class Target
        {
            public string label;
            public Transform jaw;
            public Quaternion r0, marker, r1, r2;
        }

        private const float MarkerDeg = 25f;
        private List<Target> targets;
        private string path;
        /// <summary>
        /// Counts LateUpdate calls since creation: the first two return early and the third
        /// finishes.
        /// </summary>
        private int frame;

        /// <summary>
        /// Puts the probe on a GameObject of its own, so it keeps running after Run returns;
        /// targets and path are set before its first LateUpdate can run.
        /// </summary>
        public static void Launch(List<Target> targets, string path)
        {
            GameObject go = new GameObject("Veldalix_JawProbe");
            JawProbe probe = go.AddComponent<JawProbe>();
            probe.targets = targets;
            probe.path = path;
        }

        void LateUpdate()
        {
            try
            {
                frame++;
                if (frame == 1)
                {
                    foreach (Target t in targets)
                    {
                        if (t.jaw == null) continue;
                        t.r0 = t.jaw.localRotation;
                        // Multiplying on the right turns the jaw about its own local Z; for
                        // example, a jaw at identity ends up at 0/0/25 euler.
                        t.marker = t.r0 * Quaternion.AngleAxis(MarkerDeg, Vector3.forward);
                        t.jaw.localRotation = t.marker;
                        // Reading the value back makes the frame 2 comparison use what the
                        // transform actually stores, not the computed product.
                        t.marker = t.jaw.localRotation;
                    }
                    return;
                }
                if (frame == 2)
                {
                    foreach (Target t in targets)
                    {
                        if (t.jaw == null) continue;
                        t.r1 = t.jaw.localRotation;
                        // Only a jaw whose marker survived is put back to r0; an overwritten jaw
                        // is left to whatever wrote it.
                        if (Quaternion.Angle(t.r1, t.marker) < 0.01f) t.jaw.localRotation = t.r0;
                    }
                    return;
                }
                foreach (Target t in targets) if (t.jaw != null) t.r2 = t.jaw.localRotation;
                Finish();
            }
            catch (Exception e)
            {
                // On any error the probe removes itself, so it runs no further frames and appends
                // nothing.
                Log.Exception("JawProbe", e);
                Destroy(gameObject);
            }
        }

        private void Finish()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("=== Jaw probe (marker " + MarkerDeg + " deg about local Z set in frame 1 after all scripts)");
            foreach (Target t in targets)
            {
                // Unity's null check is true for a destroyed transform, which is how a jaw lost
                // during the probe shows up here.
                if (t.jaw == null) { sb.AppendLine("  " + t.label + ": jaw destroyed during the probe"); continue; }
                // The verdict rests on frame 2 alone; frame 3 only measures how far the jaw moved
                // on its own afterwards. The 0.01 degree tolerance absorbs float round-off.
                bool survived = Quaternion.Angle(t.r1, t.marker) < 0.01f;
                string verdict = survived
                    ? "marker survived: nothing writes the jaw each frame (Animator culled or no jaw curve)"
                    : "marker overwritten: the Animator (or another script) writes the jaw each frame";
                sb.AppendLine("  " + t.label + ": frame1 " + Eul(t.r0) + ", frame2 " + Eul(t.r1) + ", frame3 " + Eul(t.r2) +
                    ", moved by itself frame2 to 3 " + Quaternion.Angle(t.r1, t.r2).ToString("0.000") + " deg. " + verdict);
                Log.Info("Jaw probe: " + t.label + ": " + verdict + " (frame1 " + Eul(t.r0) + ", frame2 " + Eul(t.r1) + ", frame3 " + Eul(t.r2) + ")");
            }
            // A failed append is logged, not thrown, so Destroy below still runs.
            try { File.AppendAllText(path, sb.ToString(), Encoding.UTF8); } catch (Exception e) { Log.Exception("JawProbe.write", e); }
            Destroy(gameObject);
        }

        private static string Eul(Quaternion q) { Vector3 e = q.eulerAngles; return e.x.ToString("0.00") + "/" + e.y.ToString("0.00") + "/" + e.z.ToString("0.00"); }
    }
}
