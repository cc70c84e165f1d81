/*
 * Builds and animates procedural visual effects for one blade-wielding character: an arrival
 * sequence, sword trails, slashes, shockwaves, a shield, a ghost material swap and afterimages,
 * plus pooled spark particles. Each public effect method first makes sure the shared material
 * library exists, then appends a MeshEffect subclass to a static list. The static Update walks
 * that list and the ghost echo list every frame, disposing whatever reports it has finished, and
 * gathers timing figures while anything is alive. Materials, particle systems and effect lists are
 * static and shared, while each instance keeps the trail, shield, aura, ribbon and ghost material
 * cache of its own BladeVisual. Arrival is not in the static list: its holder advances it through
 * Draw and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace BladeAlpha;

internal sealed class BladeFx
{
    /// <summary>
    /// Self-contained arrival sequence that owns a root GameObject, two immediate-mode surfaces
    /// (alpha-blended "ink" and glowing "light") and up to two baked echo silhouettes. Timing comes
    /// from Age (seconds since construction); the holder calls Draw each frame, may call
    /// SignalHandoff once, and must call Dispose, which is also run if construction throws.
    /// </summary>
    internal sealed class Arrival : IDisposable
    {
        /// <summary>
        /// Choreography phases, not seconds: ChoreographyTime climbs to HoldPhase, waits there
        /// until release, then moves on to EndPhase. CutTime is the phase at which Draw starts the
        /// slash, bloom and shock ring.
        /// </summary>
        private const float EndPhase = 0.96f;
        private const float CutTime = 0.49f;
        private const float HoldPhase = 0.46f;
        /// <summary>
        /// Durations in seconds measured on Age: the climb to HoldPhase takes MaterializeSeconds,
        /// release happens no sooner than EarliestReleaseSeconds after a handoff, at
        /// FallbackReleaseSeconds without one, and the run from HoldPhase to EndPhase lasts
        /// FinishSeconds.
        /// </summary>
        private const float MaterializeSeconds = 1.22f;
        private const float EarliestReleaseSeconds = 1.65f;
        private const float FallbackReleaseSeconds = 2.25f;
        private const float FinishSeconds = 1.05f;

        /// <summary>
        /// Ink is only drawn on the alpha-blended ink surface; Crimson and White go on the light
        /// surface.
        /// </summary>
        private static readonly Color Ink = new(0.055f, 0.004f, 0.018f, 0.91f);
        private static readonly Color Crimson = new(1f, 0.024f, 0.112f, 1f);
        private static readonly Color White = new(1f, 0.90f, 0.92f, 1f);

        private readonly GameObject root;
        private readonly ArrivalSurface ink;
        private readonly ArrivalSurface light;
        /// <summary>
        /// Two echo slots, left (index 0) and right (index 1); both stay null when the baked echo
        /// mesh is empty.
        /// </summary>
        private readonly MeshRenderer[] echoes = new MeshRenderer[2];
        private readonly Mesh echoMesh;
        private readonly MaterialPropertyBlock block = new();
        /// <summary>
        /// Captured by the field initializer before the constructor body runs, so InScene compares
        /// against the scene that was active at creation.
        /// </summary>
        private readonly int scene = SceneManager.GetActiveScene().handle;
        private readonly float start = Time.time;
        /// <summary>
        /// Negative means no handoff has been signalled yet; otherwise it holds the Age at which
        /// SignalHandoff was first called.
        /// </summary>
        private float handoffAge = -1f;

        internal float Age => Time.time - start;
        /// <summary>
        /// A handoff only counts when it arrived within FallbackReleaseSeconds; one signalled later
        /// is ignored and the fallback timing applies.
        /// </summary>
        internal bool UsedNativeHandoff => handoffAge >= 0f && handoffAge <= FallbackReleaseSeconds;
        /// <summary>
        /// Example: a handoff at Age 0.8 gives ReleaseAge 1.65 and finishes at 2.70; with no
        /// handoff, release is at 2.25 and the sequence finishes at 3.30.
        /// </summary>
        internal bool Finished => Age >= ReleaseAge + FinishSeconds;

        /// <summary>
        /// A counted handoff releases at its own Age but never before 1.65 s; otherwise release is
        /// at 2.25 s, which is also the value used while no handoff has arrived.
        /// </summary>
        private float ReleaseAge => !UsedNativeHandoff
            ? FallbackReleaseSeconds
            : Mathf.Max(handoffAge, EarliestReleaseSeconds);

        /// <summary>
        /// Before release this ramps linearly from 0 to 0.46 over 1.22 s and then holds; after
        /// release it lerps from 0.46 toward 0.96 over 1.05 s, with Mathf.Lerp clamping the far
        /// end. Example: release at 1.65 and Age 2.175 gives 0.46 + 0.5 × 0.50 = 0.71.
        /// </summary>
        internal float ChoreographyTime => Age < ReleaseAge
            ? HoldPhase * Mathf.Clamp01(Age / MaterializeSeconds)
            : Mathf.Lerp(HoldPhase, EndPhase, (Age - ReleaseAge) / FinishSeconds);

        /// <summary>
        /// Returns true only on the first call; later calls leave the recorded handoff Age
        /// unchanged and return false.
        /// </summary>
        internal bool SignalHandoff()
        {
            if (handoffAge >= 0f) return false;
            handoffAge = Age;
            return true;
        }

        /// <summary>
        /// False once the root has been destroyed or the active scene handle differs from the one
        /// captured at construction.
        /// </summary>
        internal bool InScene => root && scene == SceneManager.GetActiveScene().handle;

        /// <summary>
        /// Builds the surfaces, bakes the echo mesh in the arrival stance, creates the echo
        /// renderers hidden, and draws phase 0. Any exception disposes whatever was already created
        /// before rethrowing.
        /// </summary>
        internal Arrival(BladeRig.BladeVisual visual, Vector3 position, Quaternion facing)
        {
            root = new GameObject("Blade Arrival");
            // The effect takes the character's layer so layer-based camera culling treats both
            // alike.
            root.layer = visual.Root.gameObject.layer;
            root.transform.SetPositionAndRotation(position, facing);
            try
            {
                ink = new ArrivalSurface(root, "Ink vortex and rift", energySurface);
                light = new ArrivalSurface(root, "Scarlet edge and sparks", energyGlow);
                // The stance blend is applied only for the bake; the finally block below pairs it
                // with RestoreClipPose so the visual is returned even if baking throws.
                visual.BlendArrivalStance(1f);
                try
                {
                    echoMesh = BakeEchoMesh(visual);
                }
                finally
                {
                    visual.RestoreClipPose();
                }
                if (echoMesh)
                {
                    for (int side = 0; side < echoes.Length; side++)
                    {
                        var echo = new GameObject("Blade Arrival Echo");
                        echo.transform.SetParent(root.transform, false);
                        // The root keeps unit scale, so each echo copies the character's world
                        // scale to match the baked silhouette's size.
                        echo.transform.localScale = visual.Root.lossyScale;
                        echo.layer = root.layer;
                        echoes[side] = AddSurface(echo, echoMesh, fxMaterial);
                        // Echoes start disabled; Draw enables each one only inside its own short
                        // time window.
                        echoes[side].enabled = false;
                    }
                }
                // Draws phase 0 immediately so the surfaces hold geometry before the first
                // external Draw call.
                Draw(0f);
            }
            catch
            {
                // ink and light may still be null here, which Dispose tolerates through its
                // null-conditional calls.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Rebuilds both surfaces from scratch for phase age: every element's strength is an
        /// Ease-in times an Ease-out envelope, so each fades on and off over its own window.
        /// Elements whose strength is at most 0.001 add no vertices at all.
        /// </summary>
        internal void Draw(float age)
        {
            // Envelopes, in phase units: outer reaches 1 at 0.41; coil rises over 0–0.13 and falls
            // over 0.36–0.54; spark rises over 0.09–0.23 and falls over 0.47–0.64. Example at
            // HoldPhase 0.46: coil ≈ 1 − Ease(0.556) ≈ 0.42, spark = 1.
            float outer = Ease(age / .41f);
            float coil = Ease(age / .13f) * (1f - Ease((age - .36f) / .18f));
            float spark = Ease((age - .09f) / .14f) * (1f - Ease((age - .47f) / .17f));
            // boom is phase relative to the cut; bloom peaks 0.05 after it and is gone by 0.28,
            // shock peaks at 0.07 and fades over 0.09–0.36 after it.
            float boom = age - CutTime;
            float bloom = Ease(boom / .05f) * (1f - Ease((boom - .05f) / .23f));
            float shock = Ease(boom / .07f) * (1f - Ease((boom - .09f) / .27f));

            ink.Clear();
            light.Clear();
            // Two coils half a turn apart; their spin uses the Age property rather than age, so
            // they keep rotating at 5 rad/s even while the phase is held.
            for (int turn = 0; turn < 2; turn++)
            {
                float phase = Age * 5f + turn * Mathf.PI;
                Coil(ink, phase, outer, .23f, Ink, coil);
                Coil(light, phase + .1f, outer, .075f, Crimson, .9f * coil);
            }
            // Three stacked widths of the same rift path: a wide dark band, a narrower crimson
            // core and a thin white line further scaled by outer.
            Rift(ink, .34f, Ink, spark);
            Rift(light, .07f, Crimson, spark);
            Rift(light, .023f, White, spark * outer * .75f);

            // Slash and shock rings exist only from CutTime on; before that boom is negative and
            // nothing is added for them.
            if (boom >= 0f)
            {
                float sweep = Ease(boom / .15f);
                Slash(ink, sweep, .40f, Ink, bloom);
                Slash(light, sweep, .23f, Crimson, bloom);
                Slash(light, sweep, .061f, White, bloom);
                Ring(ink, shock, 2.7f, .27f, Ink, boom);
                Ring(light, shock, 2.75f, .075f, Crimson, boom);
                Ring(light, shock * .55f, 2.86f, .035f, White, boom);
            }
            DrawParticles(age);
            // Uploads happen after every Trail and Shard call, since each upload copies only the
            // vertices gathered since the Clear calls above.
            ink.Upload();
            light.Upload();

            for (int side = 0; side < echoes.Length; side++)
            {
                MeshRenderer echo = echoes[side];
                if (!echo) continue;
                // Each echo has its own delay, 0.12 s for the left and 0.172 s for the right, and
                // stays visible for 0.27 s after it.
                float delayed = age - (.12f + side * .052f);
                echo.enabled = delayed > 0f && delayed < .27f;
                if (!echo.enabled) continue;
                float travel = Ease(delayed / .26f);
                float direction = side == 0 ? -1f : 1f;
                // Starts offset to its side (x ±1.05, slightly behind or in front) and eases into
                // the centre as travel reaches 1 at 0.26 s.
                echo.transform.localPosition = new Vector3(direction * 1.05f, .09f, side == 0 ? -.24f : .30f) * (1f - travel);
                echo.transform.localRotation =
                    Quaternion.Euler(0f, direction * -18f * (1f - travel), 0f);
                // Brightness rises over 0.055 s and fades from 0.13 s to 0.27 s; the result scales
                // the tint alpha up to 0.82.
                float emission =
                    Ease(delayed / .055f) * (1f - Ease((delayed - .13f) / .14f));
                // The shared property block is overwritten for each echo, so it must be applied to
                // that renderer before the next iteration changes it.
                block.SetColor(Tint, new Color(1f, .73f, .80f, emission * .82f));
                echo.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// A spiral of 18 segments over 4.65 rad that rises quadratically to about 0.63. Its start
        /// radius shrinks from 2.25 toward 0.63 as inward grows, and it narrows to 38 % along its
        /// length.
        /// </summary>
        private static void Coil(
            ArrivalSurface surface,
            float phase,
            float inward,
            float width,
            Color color,
            float alpha) => surface.Trail(18, u =>
            {
                float angle = phase + u * 4.65f;
                float outerRadius = Mathf.Lerp(2.25f, .63f, inward) * Mathf.Lerp(1f, .38f, u);
                return new Vector3(Mathf.Cos(angle) * outerRadius, .045f + u * u * .58f,
                    Mathf.Sin(angle) * outerRadius);
            }, Vector3.up, width, color, alpha);

        /// <summary>
        /// A near-vertical jagged line of 13 segments from height 0.18 to 3.35, wavering by sine
        /// terms in x and z; widths spread perpendicular to the forward axis.
        /// </summary>
        private static void Rift(
            ArrivalSurface surface,
            float width,
            Color color,
            float alpha) => surface.Trail(13, u => new Vector3(
                (u - .52f) * 1.46f + .15f * Mathf.Sin(u * 9f), .18f + u * 3.17f,
                -.23f + .11f * Mathf.Sin(u * 5f)), Vector3.forward, width, color, alpha);

        /// <summary>
        /// An arc of 20 segments whose start angle advances 4.65 rad as sweep goes 0 to 1 while its
        /// radius grows from about 1.58 to 2.28, bowing outward mid-length.
        /// </summary>
        private static void Slash(
            ArrivalSurface surface,
            float sweep,
            float width,
            Color color,
            float alpha) => surface.Trail(20, u =>
            {
                float angle = -.68f + sweep * 4.65f - u * 2.95f;
                float radius = 1.58f + .70f * sweep + .45f * Mathf.Sin(u * Mathf.PI);
                return new Vector3(Mathf.Cos(angle) * radius,
                    .45f + .86f * u + .22f * Mathf.Sin(angle),
                    Mathf.Sin(angle) * radius);
            }, Vector3.up, width, color, alpha);

        /// <summary>
        /// A closed ground ring: taper is off so the band keeps full width and opacity all round,
        /// and the first and last points coincide at angles 0 and 2π. Its radius eases from 0.75 to
        /// maxRadius over 0.31 phase units after the cut.
        /// </summary>
        private static void Ring(
            ArrivalSurface surface,
            float alpha,
            float maxRadius,
            float width,
            Color color,
            float age)
        {
            float radius = Mathf.Lerp(.75f, maxRadius, Ease(age / .31f));
            surface.Trail(32, u =>
            {
                float angle = u * 2f * Mathf.PI;
                return new Vector3(Mathf.Cos(angle) * radius, .055f,
                    Mathf.Sin(angle) * radius);
            }, Vector3.up, width, color, alpha, false);
        }

        /// <summary>
        /// Twenty-four shards, each with a fixed direction and a pseudo-random speed; every shard
        /// can appear twice, first converging inward before the cut and then bursting outward after
        /// it.
        /// </summary>
        private void DrawParticles(float age)
        {
            for (int index = 0; index < 24; index++)
            {
                // Multiplying the index by a fixed angle spreads the 24 directions around the
                // circle without regular clustering.
                float phase = index * 2.3999632f;
                var outward = new Vector3(Mathf.Cos(phase), 0f, Mathf.Sin(phase));
                // Integer arithmetic shuffles the values 0/23 to 22/23 across indices: index 1
                // gives 13/23 ≈ 0.57, index 2 gives 3/23 ≈ 0.13.
                float speed = index * 13 % 23 / 23f;

                // Inward pass: each shard starts up to 0.135 later depending on speed and, over
                // 0.30, swirls 42° while closing from radius 2.4 to 0.22, its opacity following a
                // sine arch.
                float emerge = age - speed * .135f;
                if (emerge > 0f && emerge < .30f)
                {
                    float r = emerge / .30f;
                    var motion = Quaternion.Euler(0f, 42f * r, 0f) * outward;
                    var head = motion * Mathf.Lerp(2.4f, .22f, r)
                        + Vector3.up * (.16f + speed * .70f);
                    light.Shard(head, motion * .22f + Vector3.up * .11f, .041f,
                        index % 4 == 0 ? White : Crimson, Mathf.Sin(r * Mathf.PI) * .85f);
                }

                // Outward pass begins at CutTime plus a small speed-based stagger and lasts 0.38;
                // shards fly out from radius 1 and bob with a sine lift.
                float t = (age - .49f - speed * .045f) / .38f;
                if (t <= 0f || t >= 1f) continue;
                Vector3 position = outward * (1f + (1.5f + speed * 1.62f) * t)
                    + Vector3.up * (.68f + Mathf.Sin(t * 3f) * (.19f + speed * .94f));
                // Every third shard is drawn dark on the ink surface; the rest are crimson, except
                // every fourth index, which is white.
                ArrivalSurface surface = index % 3 == 0 ? ink : light;
                Color color = index % 3 == 0 ? Ink : index % 4 == 0 ? White : Crimson;
                surface.Shard(position, outward * (.15f + speed * .28f), .047f,
                    color, (1f - t) * .91f);
            }
        }

        /// <summary>
        /// Destroying the root takes its child GameObjects with it, but meshes are separate
        /// objects, so the echo mesh and each surface mesh are destroyed explicitly.
        /// </summary>
        public void Dispose()
        {
            if (root) UnityEngine.Object.Destroy(root);
            if (echoMesh) UnityEngine.Object.Destroy(echoMesh);
            ink?.Dispose();
            light?.Dispose();
        }

        /// <summary>
        /// Mathf.SmoothStep clamps, so negative inputs give 0 and inputs above 1 give 1; envelopes
        /// built from it are flat outside their windows.
        /// </summary>
        private static float Ease(float time) => Mathf.SmoothStep(0f, 1f, time);
    }

    /// <summary>
    /// An immediate-mode triangle buffer: Clear resets the counters, Trail and Shard append quads,
    /// and Upload copies the used range into a dynamic mesh drawn by a child renderer.
    /// </summary>
    private sealed class ArrivalSurface : IDisposable
    {
        private readonly Mesh mesh;
        /// <summary>
        /// Allocated once; each Draw must fit within 512 vertices and 1536 indices because the
        /// arrays are never grown.
        /// </summary>
        private readonly Il2CppStructArray<Vector3> points = new(512);
        private readonly Il2CppStructArray<Color> colors = new(512);
        private readonly Il2CppStructArray<Vector2> uvs = new(512);
        private readonly Il2CppStructArray<int> indices = new(1536);
        /// <summary>
        /// Vertices and indices written since the last Clear; Upload sends only this prefix.
        /// </summary>
        private int pointCount;
        private int indexCount;

        /// <summary>
        /// The child GameObject lives under the arrival root and is destroyed with it; the mesh is
        /// owned here and destroyed by Dispose, or at once if renderer setup throws.
        /// </summary>
        internal ArrivalSurface(GameObject parent, string name, Material material)
        {
            var gameObject = new GameObject("Blade Arrival " + name);
            gameObject.transform.SetParent(parent.transform, false);
            gameObject.layer = parent.layer;
            mesh = new Mesh { name = gameObject.name };
            try
            {
                // MarkDynamic hints that the mesh is rewritten every frame.
                mesh.MarkDynamic();
                AddSurface(gameObject, mesh, material);
            }
            catch
            {
                UnityEngine.Object.Destroy(mesh);
                throw;
            }
        }

        internal void Clear() => pointCount = indexCount = 0;

        /// <summary>
        /// Samples path at segments + 1 evenly spaced u values and emits a two-vertex cross-section
        /// at each, joined by quads. Example: 18 segments adds 38 vertices and 108 indices.
        /// </summary>
        internal void Trail(
            int segments,
            Func<float, Vector3> path,
            Vector3 plane,
            float width,
            Color color,
            float opacity,
            bool taper = true)
        {
            // Nearly invisible strokes are skipped entirely, which saves buffer space while an
            // envelope is closed.
            if (opacity <= .001f) return;
            int start = pointCount;
            for (int i = 0; i <= segments; i++)
            {
                float u = i / (float)segments;
                // The tangent is a central difference around u, so path is also evaluated just
                // outside 0 and 1.
                var direction = (path(u + .001f) - path(u - .001f)).normalized;
                // The band spreads perpendicular to both plane and the tangent; where the tangent
                // is parallel to plane the cross product is zero and that cross-section collapses
                // to a point.
                var side = Vector3.Cross(plane, direction).normalized;
                // With taper on, both ends shrink to 4 % of width and fade to zero opacity,
                // following sin(πu); rings pass false to keep a uniform band.
                float taperAmount = taper ? Mathf.Sin(Mathf.PI * u) : 1f;
                var point = path(u);
                var offset = side * (width * (.04f + .96f * taperAmount));
                Add(point - offset, new Vector2(u, 0f), color, opacity * taperAmount);
                Add(point + offset, new Vector2(u, 1f), color, opacity * taperAmount);
                // Each pair after the first closes a quad with the previous pair, whose first
                // vertex sits two slots back.
                if (i > 0) Quad(start + i * 2 - 2);
            }
        }

        /// <summary>
        /// A single tapered quad streak: the tail end is 20 % as wide and fully transparent, the
        /// head end full width at the given opacity.
        /// </summary>
        internal void Shard(
            Vector3 head,
            Vector3 tail,
            float width,
            Color color,
            float opacity)
        {
            // The width is horizontal and perpendicular to tail; a vertical tail gives zero width.
            var side = Vector3.Cross(tail, Vector3.up).normalized * width;
            var tailPoint = head - tail;
            int start = pointCount;
            Add(tailPoint - side * .2f, new Vector2(.05f, .12f), color, 0f);
            Add(tailPoint + side * .2f, new Vector2(.05f, .88f), color, 0f);
            Add(head - side, new Vector2(.72f, .12f), color, opacity);
            Add(head + side, new Vector2(.72f, .88f), color, opacity);
            Quad(start);
        }

        /// <summary>
        /// Opacity is clamped to 0–1 and multiplies the colour's own alpha rather than replacing
        /// it.
        /// </summary>
        private void Add(Vector3 point, Vector2 uv, Color color, float opacity)
        {
            color.a *= Mathf.Clamp01(opacity);
            points[pointCount] = point;
            colors[pointCount] = color;
            uvs[pointCount++] = uv;
        }

        /// <summary>
        /// Vertices i and i + 1 form one cross-section and i + 2 and i + 3 the next; the two
        /// triangles span the quad between them.
        /// </summary>
        private void Quad(int i)
        {
            indices[indexCount++] = i;
            indices[indexCount++] = i + 2;
            indices[indexCount++] = i + 1;
            indices[indexCount++] = i + 1;
            indices[indexCount++] = i + 2;
            indices[indexCount++] = i + 3;
        }

        /// <summary>
        /// Clearing first means an empty frame leaves the mesh with no geometry, so nothing stale
        /// is drawn when every element has faded out.
        /// </summary>
        internal void Upload()
        {
            mesh.Clear();
            if (pointCount == 0) return;
            mesh.SetVertices(points, 0, pointCount);
            mesh.SetColors(colors, 0, pointCount);
            mesh.SetUVs(0, uvs, 0, pointCount);
            mesh.SetIndices(indices, 0, indexCount, MeshTopology.Triangles, 0, true, 0);
        }

        public void Dispose()
        {
            if (mesh) UnityEngine.Object.Destroy(mesh);
        }
    }

    /// <summary>
    /// Base translucent vertex-colour material created by the first BladeFx constructor;
    /// MaskedSurface clones it, so it must exist before PrepareVisualLibrary builds the library.
    /// </summary>
    private static Material fxMaterial;
    /// <summary>
    /// Two triangles over a four-vertex quad laid out as (−,−), (−,+), (+,−), (+,+), matching
    /// SquareUv and the quad corners used by NativeRing and RadiantFlash.
    /// </summary>
    private static readonly int[] Quad = { 0, 1, 2, 2, 1, 3 };
    private static readonly Vector2[] SquareUv =
    {
        new(0, 0), new(0, 1), new(1, 0), new(1, 1)
    };
    private static readonly Color ClearWine = new(.14f, .006f, .039f, 0f);
    private static readonly Color Ink = new(.18f, .006f, .026f, .85f);
    private static readonly Color Fire = new(1f, .035f, .13f, .88f);
    private static readonly Color HotEdge = new(1f, .69f, .68f, .97f);
    /// <summary>
    /// The _Color property, overridden through property blocks to fade whole renderers without
    /// rewriting vertex colours.
    /// </summary>
    private static readonly int Tint = Shader.PropertyToID("_Color");
    /// <summary>
    /// Unscaled frame durations in milliseconds, recorded only for the first 256 frames that have
    /// live effects, for the summary written when everything has ended.
    /// </summary>
    private static readonly float[] activeFrameTimes = new float[256];
    private readonly BladeRig.BladeVisual visual;
    /// <summary>
    /// Each renderer's original shared materials, captured at construction and restored when the
    /// ghost look is turned off.
    /// </summary>
    private readonly Material[][] regular;
    private static int activeFrames;
    private static int peakSurfaces;
    private static int peakSparks;
    private static double cpuTotal;
    private static double cpuPeak;
    /// <summary>
    /// Per-instance handles to effects that are also in MeshEffects; the static list owns their
    /// disposal, and these references only let the instance reuse or release them.
    /// </summary>
    private SweptSteel steel;
    private HolographicGuard hologram;
    /// <summary>
    /// Ghost material copies keyed by the source material's instance ID, kept across on/off cycles
    /// until ReleaseGhostMaterials.
    /// </summary>
    private readonly Dictionary<int, GhostCoating> ghostCoatings = new();
    private bool ghostMaterialActive;
    private float previousGhostOpacity;
    private UltimateAura ultimateAura;
    private UltimateRibbon ultimateRibbon;
    private static readonly Color Wine = new(.12f, .003f, .034f, .87f);
    private static readonly Color Scarlet = new(1f, .028f, .095f, .94f);
    private static readonly Color EdgeLight = new(1f, .82f, .78f, 1f);
    private static readonly int GhostBaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int GhostEmission = Shader.PropertyToID("_EmissionColor");
    private static readonly Color GhostBody = new(.17f, .013f, .047f, .4f);
    private static readonly Color GhostGlow = new(.62f, .019f, .091f, 1f);
    /// <summary>
    /// Only renderers whose GameObject names appear here are baked into echo silhouettes.
    /// </summary>
    private static readonly HashSet<string> EchoParts = new()
    {
        "Kasa | panels, lining and tassels", "Head shell", "Tailored kimono torso",
        "Wide kimono sleeve L", "Wide kimono sleeve R", "Pleated hakama L",
        "Pleated hakama R", "Gaiter L", "Gaiter R"
    };
    /// <summary>
    /// Static, so echoes and effects from every BladeFx instance are advanced and cleaned up by the
    /// single static Update.
    /// </summary>
    private static readonly List<GhostEcho> GhostEchoes = new();
    private static readonly List<MeshEffect> MeshEffects = new();
    /// <summary>
    /// Blade endpoints in the sword's local space; trails and ribbons transform them by the sampled
    /// sword pose.
    /// </summary>
    private static readonly Vector3 BladeTip = new(-.073f, 1.46f, .101f);
    private static readonly Vector3 BladeHeel = new(-.015f, .40f, 0f);
    private static Material energySurface, energyGlow, shieldSurface;
    private static Material sparkMaterial, cinderMaterial;
    /// <summary>
    /// An existing ring material found among loaded assets, or null; effects that need it are
    /// skipped when it is absent.
    /// </summary>
    private static Material nativeWave;
    /// <summary>
    /// One pooled system each for bright sparks and dark cinders, created on first use.
    /// </summary>
    private static ParticleSystem sparks, cinders;
    /// <summary>
    /// Fixed seed, so the jitter sequence repeats from the start of each run.
    /// </summary>
    private static readonly System.Random sparkleRandom = new(91583);
    private static readonly int BaseTint = Shader.PropertyToID("_BaseColor");

    /// <summary>
    /// The returned Arrival is not tracked here; the caller drives and disposes it.
    /// </summary>
    internal Arrival BeginArrival(Vector3 position, Quaternion facing) =>
        new(visual, position, facing);

    /// <summary>
    /// Style 3 crest, the tallest with the longest life, over the wind's sector, plus eight sparks
    /// two units ahead and one up.
    /// </summary>
    internal void SeveringWind(Vector3 origin, Vector3 direction)
    {
        PrepareVisualLibrary();
        MeshEffects.Add(new RangeCrest(origin, direction, BladeBalance.WindRadius, BladeBalance.WindHalfAngle, false, 3));
        EmitSparks(origin + direction * 2f + Vector3.up, direction, 8, 8f, 4f);
    }

    /// <summary>
    /// Fragments fly opposite to direction, and four spark bursts go out at 90° intervals around
    /// it.
    /// </summary>
    internal void ShatterWave(Vector3 origin, Vector3 direction)
    {
        PrepareVisualLibrary();
        Vector3 pressure = origin + Vector3.up * .70f;
        MeshEffects.Add(new GuardFragments(origin + Vector3.up * .25f, -direction));
        for (int i = 0; i < 4; i++)
            EmitSparks(pressure, Quaternion.Euler(0f, i * 90f, 0f) * direction, 4, 10f, 5f);
    }

    /// <summary>
    /// A short dark pulse across the phantom radius, with dark cinders thrown forward and bright
    /// sparks backward.
    /// </summary>
    internal void PhantomBurst(Vector3 origin)
    {
        PrepareVisualLibrary();
        MeshEffects.Add(new EvolutionPulse(origin, BladeBalance.PhantomRadius, true));
        EmitSparks(origin + Vector3.up * .45f, Vector3.forward, 7, 4f, 7f, true);
        EmitSparks(origin + Vector3.up * .45f, Vector3.back, 6, 5f, 5f);
    }

    /// <summary>
    /// Combines a pulse, a flash one unit up, the ground ring when available, and four spark bursts
    /// at 90° steps around facing.
    /// </summary>
    internal void FinalBreath(Vector3 origin, Vector3 facing)
    {
        PrepareVisualLibrary();
        MeshEffects.Add(new EvolutionPulse(origin, BladeBalance.LastRadius, false));
        MeshEffects.Add(new RadiantFlash(origin + Vector3.up, 2f, .20f));
        if (nativeWave) MeshEffects.Add(new NativeRing(origin, BladeBalance.LastRadius));
        for (int i = 0; i < 4; i++)
            EmitSparks(origin + Vector3.up * .55f, Quaternion.Euler(0f, i * 90f, 0f) * facing, 5, 9f, 6f);
    }

    /// <summary>
    /// Captures the original materials for the ghost swap, creates the shared base material if none
    /// exists, and then builds the library, which needs that base material.
    /// </summary>
    public BladeFx(BladeRig.BladeVisual visual)
    {
        this.visual = visual;
        regular = new Material[visual.Renderers.Length][];
        for (int i = 0; i < regular.Length; i++)
            regular[i] = (Material[])visual.Renderers[i].sharedMaterials;
        if (!fxMaterial) fxMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Blade translucent vertex colors" };
        PrepareVisualLibrary();
    }

    public void SwordTrail(bool active, float width)
    {
        if (!active) return;
        PrepareVisualLibrary();
        // A new trail starts when the clip changes, the frame goes backwards, or the old trail has
        // gone unsampled for its 0.155 s memory, or was destroyed. The old trail fades out on its own.
        if (steel == null || !steel.GameObject || steel.Clip != visual.Clip ||
            visual.Frame < steel.LastFrame || steel.Idle)
        {
            // A fresh trail starts with zero samples, so Sample below records only the current
            // frame before anything is drawn.
            steel = new SweptSteel(visual.Clip, width);
            MeshEffects.Add(steel);
        }
        // Sampling is what keeps the trail alive; once calls stop, Idle turns true after 0.155 s
        // and Tick ends it.
        steel.Sample(visual);
    }

    public void FanSlash(Vector3 origin, Vector3 direction, float radius,
        float halfAngle)
    {
        PrepareVisualLibrary();
        // Style 0 crest; the clip name decides whether the wave sweeps from the far side.
        var crest = new RangeCrest(origin, direction, radius, halfAngle,
            visual.Clip == "BasicRight", 0);
        MeshEffects.Add(crest);
        Plugin.Trace(
            $"Blade fan {visual.Clip} t={Time.time:F3} radius={radius:F2} " +
            $"sector={2f * halfAngle:F0}");
    }

    public void BasicImpact(Vector3 position, Vector3 direction)
    {
        PrepareVisualLibrary();
        MeshEffects.Add(new RadiantFlash(position + Vector3.up * .62f, .64f, .16f));
        EmitSparks(position + Vector3.up * .62f, direction, 4, 3.1f, 3.8f);
    }

    public void GhostCut(Vector3 position, Vector3 direction, float radius,
        float sector)
    {
        PrepareVisualLibrary();
        // sector is a full angle, halved here because RangeCrest expects a half angle in degrees.
        MeshEffects.Add(new RangeCrest(position, direction, radius,
            sector * .5f, false, 1));
    }

    public void Guard(Vector3 position, Vector3 direction, float elapsed)
    {
        PrepareVisualLibrary();
        // One shield is kept and moved on each call until ClearGuard releases it or it is destroyed.
        if (hologram == null || !hologram.GameObject)
        {
            hologram = new HolographicGuard();
            MeshEffects.Add(hologram);
        }
        // Called every frame while guarding, so the shell follows position and faces direction;
        // elapsed plays no part in the placement.
        hologram.Place(position, direction);
    }

    /// <summary>
    /// Releasing starts the shell's 0.26 s fade; the reference is dropped at once so the next Guard
    /// call builds a new shell.
    /// </summary>
    public void ClearGuard()
    {
        hologram?.Release();
        hologram = null;
    }

    /// <summary>
    /// Layers a flash 1.7 units along incoming and 1.14 up, a 360° pressure front, the optional
    /// ground ring, fragments along direction and sixteen sparks.
    /// </summary>
    public void Impact(Vector3 position, Vector3 direction, float radius,
        Vector3 incoming)
    {
        PrepareVisualLibrary();
        Vector3 pressure = position + incoming * 1.7f + Vector3.up * 1.14f;
        MeshEffects.Add(new RadiantFlash(pressure, 2.4f, .24f));
        MeshEffects.Add(new CounterFront(position, radius));
        if (nativeWave) MeshEffects.Add(new NativeRing(position, radius));
        MeshEffects.Add(new GuardFragments(position, direction));
        EmitSparks(pressure, incoming, 16, 6.1f, 8.5f);
        Plugin.Trace(
            $"Blade counter wave t={Time.time:F3} radius={radius:F2} " +
            $"nativeRing={(bool)nativeWave}");
    }

    public void UltimateWake(Vector3 from, Vector3 to)
    {
        PrepareVisualLibrary();
        MeshEffects.Add(new DashSilk(from, to, false));
    }

    /// <summary>
    /// Advances every mesh effect and ghost echo once per frame. While anything is alive it times
    /// that work and tracks peaks; when everything has ended it writes one summary of the run and
    /// resets the counters.
    /// </summary>
    internal static void Update(float dt)
    {
        int effects = MeshEffects.Count + GhostEchoes.Count;
        int particles = (sparks ? sparks.particleCount : 0) +
                        (cinders ? cinders.particleCount : 0);
        // Both lists empty and both particle systems empty means the effects run is over; the
        // summary is written only if frames were recorded since the last one.
        if (effects == 0 && particles == 0)
        {
            if (activeFrames > 0)
            {
                Array.Sort(activeFrameTimes, 0, activeFrames);
                // 95th percentile by nearest rank: with 40 samples, ceil(38) − 1 = 37, the 38th
                // smallest duration after sorting.
                int index = Mathf.Clamp(Mathf.CeilToInt(activeFrames * .95f) - 1,
                    0, activeFrames - 1);
                Plugin.Trace(
                    $"Blade cleanup t={Time.time:F3} effects=0 particles=0 " +
                    $"samples={activeFrames} frameP95ms={activeFrameTimes[index]:F2} " +
                    $"vfxCPUmeanMs={cpuTotal / activeFrames:F3} " +
                    $"vfxCPUpeakMs={cpuPeak:F3} peakSurfaces={peakSurfaces} " +
                    $"peakParticles={peakSparks}");
                peakSparks = peakSurfaces = activeFrames = 0;
                cpuTotal = cpuPeak = 0d;
            }
            return;
        }
        // The stopwatch covers only the two update loops, while the stored frame time is the whole
        // unscaled frame.
        long tick = Stopwatch.GetTimestamp();
        UpdateMeshEffects();
        UpdateGhostEchoes();
        // Beyond 256 frames, timing samples stop, but the surface and particle peaks below keep
        // updating.
        if (activeFrames < activeFrameTimes.Length)
        {
            double ms = (Stopwatch.GetTimestamp() - tick) * (1000.0 / Stopwatch.Frequency);
            activeFrameTimes[activeFrames++] = Time.unscaledDeltaTime * 1000f;
            cpuTotal += ms;
            cpuPeak = Math.Max(cpuPeak, ms);
        }
        peakSurfaces = Math.Max(peakSurfaces, effects);
        peakSparks = Math.Max(peakSparks, particles);
    }

    /// <summary>
    /// Adds the filter and renderer for a mesh-based effect and turns shadows off both ways.
    /// </summary>
    private static MeshRenderer AddSurface(GameObject effect, Mesh mesh, Material material)
    {
        effect.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = effect.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    /// <summary>
    /// Strength ≤ 0 restores the original materials; any positive strength swaps in transparent
    /// copies once, then lerps their base and emission colours toward the ghost tints by strength.
    /// </summary>
    public void SetGhostOpacity(float strength)
    {
        if (strength <= 0f)
        {
            if (ghostMaterialActive)
                for (int part = 0; part < regular.Length; part++)
                    if (visual.Renderers[part])
                        visual.Renderers[part].sharedMaterials = regular[part];
            ghostMaterialActive = false;
            previousGhostOpacity = 0f;
            return;
        }
        // The swap runs only on the transition from off to on; later calls just update colours.
        if (!ghostMaterialActive)
        {
            for (int part = 0; part < regular.Length; part++)
                if (visual.Renderers[part])
                {
                    var materials = new Material[regular[part].Length];
                    for (int i = 0; i < materials.Length; i++)
                    {
                        Material source = regular[part][i];
                        // Keying by instance ID gives a material shared by several renderers or
                        // slots a single ghost copy.
                        int identity = source.GetInstanceID();
                        if (!ghostCoatings.TryGetValue(identity, out GhostCoating coating))
                        {
                            var ghost = new Material(source)
                            {
                                name = "Blade Ghost " + source.name
                            };
                            // Turns the copy into an alpha-blended transparent material:
                            // transparent surface, no alpha clip, depth writes off, a transparent
                            // tag and queue, and the matching keywords.
                            ghost.SetFloat("_Surface", 1f);
                            ghost.SetFloat("_AlphaClip", 0f);
                            ghost.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                            ghost.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                            ghost.SetInt("_ZWrite", 0);
                            ghost.SetOverrideTag("RenderType", "Transparent");
                            ghost.renderQueue = (int)RenderQueue.Transparent;
                            ghost.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                            ghost.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                            ghost.DisableKeyword("_ALPHATEST_ON");
                            // The source colours are stored so every strength lerps from the
                            // original look rather than from the previous tint.
                            coating = new GhostCoating(ghost,
                                source.GetColor(GhostBaseColor),
                                source.GetColor(GhostEmission));
                            ghostCoatings.Add(identity, coating);
                        }
                        materials[i] = coating.Material;
                    }
                    visual.Renderers[part].sharedMaterials = materials;
                }
            ghostMaterialActive = true;
        }
        // Changes under 0.006 are skipped; after switching on, the previous value is 0, so for
        // example 0.004 leaves the copies at their source colours.
        if (Mathf.Abs(previousGhostOpacity - strength) < .006f) return;
        previousGhostOpacity = strength;
        foreach (GhostCoating coating in ghostCoatings.Values)
        {
            coating.Material.SetColor(GhostBaseColor,
                Color.Lerp(coating.BaseColor, GhostBody, strength));
            coating.Material.SetColor(GhostEmission,
                Color.Lerp(coating.Emission, GhostGlow, strength));
        }
    }

    /// <summary>
    /// Restores the original materials first so no renderer is left pointing at a destroyed copy.
    /// </summary>
    public void ReleaseGhostMaterials()
    {
        SetGhostOpacity(0f);
        foreach (GhostCoating coating in ghostCoatings.Values)
            if (coating.Material)
                UnityEngine.Object.Destroy(coating.Material);
        ghostCoatings.Clear();
    }

    private record GhostCoating(Material Material, Color BaseColor, Color Emission);

    /// <summary>
    /// Bakes the current pose into a fading translucent afterimage at the character's position. The
    /// first echo of a burst, when none are alive, also adds a flash and sparks thrown backward.
    /// </summary>
    public void CaptureGhostEcho()
    {
        PrepareVisualLibrary();
        if (GhostEchoes.Count == 0)
        {
            Vector3 pressure = visual.Root.position + Vector3.up * .72f;
            MeshEffects.Add(new RadiantFlash(pressure, 1.52f, .23f));
            EmitSparks(pressure, -visual.Root.forward, 8, 4.6f, 5f);
        }

        Mesh mesh = BakeEchoMesh(visual);
        // Nothing is created when no listed part produced triangles.
        if (!mesh) return;

        var echo = new GameObject("Blade Ghost Step posed afterimage")
        {
            layer = visual.Root.gameObject.layer
        };
        echo.transform.SetPositionAndRotation(visual.Root.position, visual.Root.rotation);
        echo.transform.localScale = visual.Root.lossyScale;
        echo.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = echo.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = fxMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        // UpdateGhostEchoes fades this through the block and destroys both the object and the mesh
        // afterwards.
        GhostEchoes.Add(new GhostEcho(renderer, mesh,
            new MaterialPropertyBlock(), Time.time));
    }

    /// <summary>
    /// Merges the listed skinned parts' current poses into one vertex-coloured mesh. A temporary
    /// mesh receives each bake, its vertices are appended and its triangle indices offset by the
    /// vertices already gathered. Returns null when nothing qualified.
    /// </summary>
    private static Mesh BakeEchoMesh(BladeRig.BladeVisual visual)
    {
        var points = new List<Vector3>();
        var colors = new List<Color>();
        var indices = new List<int>();
        var mesh = new Mesh();
        try
        {
            foreach (Renderer source in visual.Renderers)
            {
                // Missing renderers, unlisted names and non-skinned or mesh-less renderers are
                // skipped.
                if (!source ||
                    !EchoParts.Contains(source.gameObject.name)) continue;
                SkinnedMeshRenderer skinned = source.TryCast<SkinnedMeshRenderer>();
                if (!skinned || !skinned.sharedMesh) continue;
                skinned.BakeMesh(mesh);
                Il2CppStructArray<Vector3> vertices = mesh.vertices;
                Il2CppStructArray<Vector3> normals = mesh.normals;
                int start = points.Count;
                for (int i = 0; i < vertices.Length; i++)
                {
                    points.Add(vertices[i]);
                    // Colour follows the normal: pointing up gives 0.95 and reads mostly red,
                    // pointing down clamps to 0 and stays dark wine; a slight x term brightens one
                    // side.
                    float vertical = Mathf.Clamp01(.40f + .55f * normals[i].y
                                                 + .18f * normals[i].x);
                    colors.Add(Color.Lerp(new Color(.055f, .007f, .020f, .75f),
                        new Color(.82f, .023f, .105f, .7f), vertical));
                }
                // Offsetting by start makes each part's triangles refer to its own block in the
                // merged list.
                foreach (int index in mesh.triangles) indices.Add(start + index);
            }
        }
        finally { UnityEngine.Object.Destroy(mesh); }
        if (indices.Count == 0) return null;

        Mesh echo = new() { name = "Blade frozen ghost silhouette" };
        // 16-bit indices reach only 65,535, so larger merges switch to 32-bit indices.
        echo.indexFormat = points.Count > ushort.MaxValue
            ? UnityEngine.Rendering.IndexFormat.UInt32
            : UnityEngine.Rendering.IndexFormat.UInt16;
        echo.vertices = points.ToArray();
        echo.colors = colors.ToArray();
        echo.triangles = indices.ToArray();
        echo.RecalculateBounds();
        return echo;
    }

    /// <summary>
    /// Walks backwards so RemoveAt leaves unvisited indices unchanged. An echo ends after 0.58 s or
    /// once its renderer is gone, and its mesh is destroyed either way.
    /// </summary>
    private static void UpdateGhostEchoes()
    {
        for (int i = GhostEchoes.Count - 1; i >= 0; i--)
        {
            GhostEcho echo = GhostEchoes[i];
            float age = Mathf.Clamp01((Time.time - echo.Start) / .58f);
            if (age >= 1f || !echo.Renderer)
            {
                if (echo.Renderer)
                    UnityEngine.Object.Destroy(echo.Renderer.gameObject);
                UnityEngine.Object.Destroy(echo.Mesh);
                GhostEchoes.RemoveAt(i);
            }
            else
            {
                // Fades faster than linear: at half life alpha is 0.5 × 0.69 ≈ 0.35.
                float alpha = (1f - age) * (1f - .62f * age);
                echo.Block.SetColor(Tint, new Color(1f, 1f, 1f, alpha));
                echo.Renderer.SetPropertyBlock(echo.Block);
            }
        }
    }

    public void GhostWake(Vector3 from, Vector3 to)
    {
        PrepareVisualLibrary();
        MeshEffects.Add(new DashSilk(from, to, true));
    }

    /// <summary>
    /// Any previous aura is released, fading through its own Tick, before the new one starts
    /// following the root.
    /// </summary>
    internal void BeginUltimateAura()
    {
        PrepareVisualLibrary();
        if (ultimateAura != null) ultimateAura.Release();
        ultimateAura = new UltimateAura(visual.Root);
        MeshEffects.Add(ultimateAura);
    }

    internal void EndUltimateVisuals()
    {
        if (ultimateAura != null) ultimateAura.Release();
        ultimateAura = null;
        if (ultimateRibbon != null) ultimateRibbon.Release();
        ultimateRibbon = null;
    }

    /// <summary>
    /// Pre-samples the sword at 33 evenly spaced frames between startFrame and endFrame, storing
    /// heel and tip in the root's unscaled space; AdvanceUltimateRibbon then reveals the samples as
    /// the animation plays.
    /// </summary>
    internal void BeginUltimateRibbon(int phase, float startFrame, float endFrame)
    {
        PrepareVisualLibrary();
        if (ultimateRibbon != null) ultimateRibbon.Release();
        var ribbon = new UltimateRibbon(phase, startFrame, endFrame, visual.Root);
        for (int i = 0; i < UltimateRibbon.Samples; i++)
        {
            // Example: frames 10 to 26 give samples 0.5 frames apart, with sample 16 at frame 18.
            float sampled = Mathf.Lerp(startFrame, endFrame, i / (UltimateRibbon.Samples - 1f));
            Matrix4x4 pose = visual.SampleSword(sampled);
            ribbon.SetPose(i, pose.MultiplyPoint3x4(BladeHeel),
                pose.MultiplyPoint3x4(BladeTip));
        }
        ultimateRibbon = ribbon;
        MeshEffects.Add(ribbon);
    }

    /// <summary>
    /// Does nothing when no ribbon is active.
    /// </summary>
    internal void AdvanceUltimateRibbon(float frame)
    {
        if (ultimateRibbon != null) ultimateRibbon.Advance(frame);
    }

    /// <summary>
    /// Sparks leave the tip along the blade's heel-to-tip direction; phase 3 adds more sparks, a
    /// bigger flash and a wide style 2 crest around the root.
    /// </summary>
    internal void UltimateSparks(int phase)
    {
        Vector3 tip = visual.Sword.TransformPoint(BladeTip);
        Vector3 heel = visual.Sword.TransformPoint(BladeHeel);
        Vector3 direction = (tip - heel).normalized;
        EmitSparks(tip, direction, phase == 3 ? 21 : phase == 2 ? 13 : 9,
            phase == 3 ? 8.5f : 6.4f, 7.5f);
        EmitSparks(tip, direction, phase == 3 ? 8 : 4, 4.9f, 6.2f, true);
        MeshEffects.Add(new RadiantFlash(tip,
            phase == 3 ? 1.75f : 1.02f, phase == 3 ? .24f : .15f));
        // 159° is a half angle, so this crest sweeps 318° around the character's forward
        // direction.
        if (phase == 3)
            MeshEffects.Add(new RangeCrest(visual.Root.position, visual.Root.forward,
                5.3f, 159f, true, 2));
    }

    /// <summary>
    /// Backwards iteration allows removal in place; each removed effect is disposed exactly once
    /// here.
    /// </summary>
    private static void UpdateMeshEffects()
    {
        for (int i = MeshEffects.Count - 1; i >= 0; i--)
        {
            MeshEffect effect = MeshEffects[i];
            // A destroyed GameObject, for example after a scene change, skips Tick and goes
            // straight to disposal.
            bool alive = effect.GameObject && effect.Tick();
            if (!alive)
            {
                effect.Dispose();
                MeshEffects.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Builds every shared material once; the presence of energySurface marks the library as built.
    /// Textures come from assets/vfx next to the plugin assembly, and nativeWave is searched for
    /// before the additive materials because Additive copies it when found.
    /// </summary>
    private static void PrepareVisualLibrary()
    {
        if (energySurface) return;
        string folder = Path.Combine(Path.GetDirectoryName(typeof(BladeFx).Assembly.Location), "assets", "vfx");
        Texture2D soft = LoadMask(folder, "energy_flow.png");
        Texture2D sharp = LoadMask(folder, "spark.png");
        energySurface = MaskedSurface("Blade flowing red and black", soft);
        shieldSurface = MaskedSurface("Blade holographic cells",
            LoadMask(folder, "shield_cells.png"));
        // Accepts only a loaded material with this exact name, the particle unlit shader and a
        // _BaseColor property, which the tint code writes to.
        foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
            if (material && material.name == "ring_shockwave_ADD" &&
                material.shader &&
                material.shader.name == "Universal Render Pipeline/Particles/Unlit" &&
                material.HasProperty(BaseTint))
            {
                nativeWave = material;
                break;
            }
        energyGlow = Additive("Blade hot energy crest", soft);
        sparkMaterial = Additive("Blade energy sparks", sharp);
        cinderMaterial = MaskedSurface("Blade dark cinders", sharp);
        Plugin.Trace(
            $"Blade VFX library nativeWave=" +
            $"{(nativeWave ? nativeWave.name : "unavailable")} shader=" +
            $"{energyGlow.shader.name}");
    }

    /// <summary>
    /// Falls back to the built-in white texture when the file is missing or fails to decode, so the
    /// material still renders, just without a mask.
    /// </summary>
    private static Texture2D LoadMask(string folder, string name)
    {
        string path = Path.Combine(folder, name);
        if (!File.Exists(path)) return Texture2D.whiteTexture;
        // The texture is created linear with no mipmaps; LoadImage resizes it to the image and
        // marks it non-readable afterwards.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, true)
        {
            name = "Blade " + name
        };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), true))
        {
            UnityEngine.Object.Destroy(texture);
            return Texture2D.whiteTexture;
        }
        return texture;
    }

    private static Material MaskedSurface(string name, Texture texture)
    {
        return new Material(fxMaterial) { name = name, mainTexture = texture };
    }

    /// <summary>
    /// Builds an additive glow material on the particle unlit shader, copying nativeWave's settings
    /// when it exists; without that shader it falls back to an alpha-blended masked surface.
    /// </summary>
    private static Material Additive(string name, Texture texture)
    {
        Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (!shader) return MaskedSurface(name, texture);
        Material material = nativeWave ? new Material(nativeWave)
                                      : new Material(shader);
        material.name = name;
        material.SetTexture("_BaseMap", texture);
        // A tint above 1 on each channel brightens the texture beyond its stored values.
        material.SetColor(BaseTint, new Color(1.55f, 1.18f, 1.22f, 1f));
        material.SetFloat("_Surface", 1f);
        material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        // SrcAlpha with One blends additively: colour is added to the scene scaled by alpha, so
        // dark colours add almost nothing.
        material.SetInt("_DstBlend", (int)BlendMode.One);
        material.SetInt("_ZWrite", 0);
        material.SetInt("_Cull", (int)CullMode.Off);
        material.SetOverrideTag("RenderType", "Transparent");
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.DisableKeyword("_SOFTPARTICLES_ON");
        material.DisableKeyword("_FADING_ON");
        // Queue 3003 draws these after ordinary transparent materials at the default queue.
        material.renderQueue = (int)RenderQueue.Transparent + 3;
        return material;
    }

    /// <summary>
    /// Returns the pooled system for the requested kind, creating it on first use: world-space,
    /// looping, with no emission or shape, so particles appear only through Emit.
    /// </summary>
    private static ParticleSystem GetSparks(bool dark)
    {
        ParticleSystem pooled = dark ? cinders : sparks;
        if (pooled) return pooled;
        var source = new GameObject(dark ? "Blade pooled cinders"
            : "Blade pooled energy particles");
        // The object stays inactive while the system is configured and is activated only
        // afterwards.
        source.SetActive(false);
        var system = source.AddComponent<ParticleSystem>();
        var main = system.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Capacity caps how many are alive at once: 24 cinders and 96 sparks.
        main.maxParticles = dark ? 24 : 96;
        main.gravityModifier = .48f;
        var emission = system.emission;
        emission.enabled = false;
        var shape = system.shape;
        shape.enabled = false;
        var overLife = system.colorOverLifetime;
        // Alpha fades from 1 to 0.55 over the first 35 % of life, then to 0; the colour keys stay
        // white so the emitted colour shows through.
        var curve = new Gradient();
        curve.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(.55f, .35f), new GradientAlphaKey(0f, 1f) });
        overLife.enabled = true;
        overLife.color = new ParticleSystem.MinMaxGradient(Color.white)
        {
            m_Mode = ParticleSystemGradientMode.Gradient,
            m_GradientMax = curve
        };
        var renderer = source.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = dark ? cinderMaterial : sparkMaterial;
        // Stretched billboards lengthen with velocity, giving streaks instead of dots.
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.lengthScale = 1.8f;
        renderer.velocityScale = .035f;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        source.SetActive(true);
        system.Play(false);
        if (dark) cinders = system; else sparks = system;
        return system;
    }

    /// <summary>
    /// Uniform in [0, 1), from the seeded generator.
    /// </summary>
    private static float Noise() => (float)sparkleRandom.NextDouble();

    /// <summary>
    /// Emits count single particles with randomised velocity, offset, size and lifetime. Velocity
    /// has three parts: forward speed × 0.36–1.08, sideways ±width / 2, and upward 0.30–2.80.
    /// </summary>
    private static void EmitSparks(Vector3 point, Vector3 direction, int count,
        float speed, float width, bool dark = false)
    {
        ParticleSystem system = GetSparks(dark);
        // The horizontal perpendicular of direction; a vertical direction gives zero, removing the
        // sideways spread and offset.
        Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
        for (int i = 0; i < count; i++)
        {
            Vector3 velocity = direction * (speed * (.36f + .72f * Noise())) +
                               side * ((Noise() - .5f) * width) +
                               Vector3.up * (.30f + 2.5f * Noise());
            // Dark cinders are all wine; otherwise every third spark is pale and the rest red.
            Color color = dark ? new Color(.18f, .006f, .027f, .85f)
                : (i % 3 == 0 ? new Color(1f, .86f, .78f)
                              : new Color(1f, .04f, .13f));
            // Each Set flag makes the matching field override the system's start values, so these
            // explicit values are used.
            system.Emit(new ParticleSystem.EmitParams
            {
                m_Particle = new ParticleSystem.Particle
                {
                    position = point + side * ((Noise() - .5f) * .18f),
                    velocity = velocity,
                    startSize = (dark ? .15f : .085f) + .14f * Noise(),
                    startLifetime = .20f + .28f * Noise(),
                    startColor = color
                },
                m_PositionSet = true,
                m_VelocitySet = true,
                m_StartSizeSet = true,
                m_StartLifetimeSet = true,
                m_StartColorSet = true
            }, 1);
        }
    }

    /// <summary>
    /// The start time drives the fade, and Mesh is destroyed separately from the GameObject when
    /// the echo ends.
    /// </summary>
    private record GhostEcho(MeshRenderer Renderer, Mesh Mesh,
        MaterialPropertyBlock Block, float Start);

    /// <summary>
    /// Base for mesh effects kept in MeshEffects. Tick returns false once finished, and the
    /// list then disposes the effect. Strip and GridUv share the vertex index (strip × columns +
    /// column) × rows + row.
    /// </summary>
    private abstract class MeshEffect
    {
        public readonly GameObject GameObject;
        public readonly Mesh Mesh;
        /// <summary>
        /// Working copies edited by subclasses each frame; the mesh holds its own copy, so changes
        /// appear only after Upload or a direct assignment.
        /// </summary>
        protected readonly Vector3[] Points;
        protected readonly Color[] Colors;
        protected readonly float Start = Time.time;
        /// <summary>
        /// −1 means still running; otherwise it holds the time of the first Release.
        /// </summary>
        protected float Released = -1f;

        /// <summary>
        /// Creates the mesh with zeroed vertices and UVs and no colours, parented nowhere and
        /// placed at the world origin until a subclass moves it. A null material falls back to
        /// fxMaterial.
        /// </summary>
        protected MeshEffect(string name, int vertices, int[] triangles,
            Material material = null)
        {
            Points = new Vector3[vertices];
            Colors = new Color[vertices];
            Mesh = new Mesh
            {
                name = name,
                vertices = Points,
                triangles = triangles,
                uv = new Vector2[vertices]
            };
            Mesh.MarkDynamic();
            GameObject = new GameObject(name);
            AddSurface(GameObject, Mesh, material ? material : fxMaterial);
        }

        public virtual void Dispose()
        {
            if (GameObject)
                UnityEngine.Object.Destroy(GameObject);
            if (Mesh) UnityEngine.Object.Destroy(Mesh);
        }

        /// <summary>
        /// u spans columns and v spans rows, both from 0 to 1, laid out in the same vertex order as
        /// Strip.
        /// </summary>
        protected void GridUv(int columns, int rows, int strips = 1)
        {
            var uv = new Vector2[Points.Length];
            for (int s = 0; s < strips; s++)
                for (int x = 0; x < columns; x++)
                    for (int y = 0; y < rows; y++)
                        uv[(s * columns + x) * rows + y] =
                            new Vector2(x / (columns - 1f),
                                        y / (rows - 1f));
            Mesh.uv = uv;
        }

        /// <summary>
        /// Only the first call takes effect, so repeated releases do not restart a fade.
        /// </summary>
        public void Release()
        {
            if (Released < 0f) Released = Time.time;
        }

        public abstract bool Tick();

        /// <summary>
        /// Bounds are recalculated because vertices move every frame.
        /// </summary>
        protected void Upload()
        {
            Mesh.vertices = Points;
            Mesh.colors = Colors;
            Mesh.RecalculateBounds();
        }

        protected static Color Alpha(Color value, float opacity)
        {
            value.a *= Mathf.Clamp01(opacity);
            return value;
        }

        /// <summary>
        /// Emits two triangles per grid cell: vertex a, its next column (a + rows) and its next row
        /// (a + 1). Example: Strip(16, 6) gives 15 × 5 × 6 = 450 indices.
        /// </summary>
        protected static int[] Strip(int columns, int rows, int runs = 1)
        {
            var output = new int[(columns - 1) * (rows - 1) * 6 * runs];
            int n = 0;
            for (int run = 0; run < runs; run++)
                for (int x = 0; x < columns - 1; x++)
                    for (int y = 0; y < rows - 1; y++)
                    {
                        int a = (run * columns + x) * rows + y;
                        output[n++] = a; output[n++] = a + rows; output[n++] = a + 1;
                        output[n++] = a + 1; output[n++] = a + rows; output[n++] = a + rows + 1;
                    }
            return output;
        }
    }

    /// <summary>
    /// A full 360° ground wave that swells from radius 0.95 to range over 0.57 s, its seven rows
    /// forming a band 0.87 deep behind the front.
    /// </summary>
    private sealed class CounterFront : MeshEffect
    {
        private const int Columns = 73;
        private const int Rows = 7;
        private readonly float range;
        private static readonly int[] Faces = Strip(Columns, Rows);
        private static readonly Color[] Profile = { ClearWine, Ink, Fire,
                                                    HotEdge, Color.white, Fire, ClearWine };
        /// <summary>
        /// The literal 73 * 7 equals Columns * Rows.
        /// </summary>
        public CounterFront(Vector3 origin, float range)
            : base("Blade counter 360 pressure front", 73 * 7, Faces, energySurface)
        {
            this.range = range;
            GameObject.transform.position = origin;
            GridUv(Columns, Rows);
        }
        public override bool Tick()
        {
            float age = (Time.time - Start) / .57f;
            if (age >= 1f) return false;
            // Ease-out growth: at half life the front has covered 75 % of the way to range.
            float radius = Mathf.Lerp(.95f, range, 1f - (1f - age) * (1f - age));
            float fade = 1f - age;
            for (int column = 0; column < Columns; column++)
            {
                // Dividing by 72 with 73 columns makes the last column repeat the first angle,
                // closing the ring.
                float angle = column / 72f * Mathf.PI * 2f;
                Vector3 outward = new(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // Two travelling sine waves roughen the crest height around the ring.
                float gust = .17f * Mathf.Sin(angle * 12f - age * 8f) +
                             .11f * Mathf.Cos(angle * 17f + age * 3f);
                for (int row = 0; row < Rows; row++)
                {
                    float profile = row / 6f;
                    int v = column * Rows + row;
                    // Row 0 lies 0.87 inside the front and row 6 on it; height arches over the
                    // rows and shrinks by up to 39 % with age.
                    Points[v] = outward * (radius - .87f + profile * .87f) +
                        Vector3.up * (.14f +
                            (Mathf.Sin(profile * Mathf.PI) + gust) *
                            (.83f - age * .32f));
                    Colors[v] = Alpha(Profile[row], fade * (.85f + .15f *
                        Mathf.Sin(angle * 9f)));
                }
            }
            Upload();
            return true;
        }
    }

    /// <summary>
    /// Scales a unit ground quad carrying nativeWave's material from 1 to range over 0.43 s while
    /// fading its tint alpha from 0.46 to 0.
    /// </summary>
    private sealed class NativeRing : MeshEffect
    {
        private readonly float range;
        private readonly MeshRenderer renderer;
        private readonly MaterialPropertyBlock shade = new();
        public NativeRing(Vector3 origin, float range)
            : base("Blade native shockwave ground glow", 4, Quad, nativeWave)
        {
            this.range = range;
            GameObject.transform.position = origin + Vector3.up * .18f;
            Mesh.uv = SquareUv;
            // Geometry is set once to a ±1 square; scale alone makes its half-width follow grow.
            Mesh.vertices = new[] { new Vector3(-1, 0, -1), new Vector3(-1, 0, 1),
                                    new Vector3(1, 0, -1), new Vector3(1, 0, 1) };
            Mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            Mesh.RecalculateBounds();
            renderer = GameObject.GetComponent<MeshRenderer>();
        }
        public override bool Tick()
        {
            float age = (Time.time - Start) / .43f;
            if (age >= 1f) return false;
            float grow = Mathf.Lerp(1f, range, 1f - (1f - age) * (1f - age));
            GameObject.transform.localScale = new Vector3(grow, 1f, grow);
            // The red channel above 1 gives an over-bright tint.
            shade.SetColor(BaseTint, new Color(1.7f, .15f, .21f, (1f - age) * .46f));
            renderer.SetPropertyBlock(shade);
            return true;
        }
    }

    /// <summary>
    /// A camera-facing quad on the spark material that widens and fades over duration seconds.
    /// </summary>
    private sealed class RadiantFlash : MeshEffect
    {
        private readonly float size;
        private readonly float lifetime;
        public RadiantFlash(Vector3 point, float size, float duration)
            : base("Blade impact bloom", 4, Quad, sparkMaterial)
        {
            this.size = size;
            lifetime = duration;
            GameObject.transform.position = point;
            Mesh.uv = SquareUv;
        }
        public override bool Tick()
        {
            float age = (Time.time - Start) / lifetime;
            if (age >= 1f) return false;
            // Rotation only follows the camera when Camera.main exists; otherwise the quad keeps
            // its last orientation.
            if (Camera.main)
                GameObject.transform.rotation = Camera.main.transform.rotation;
            // Growth follows the square root of age, quick at first: half-width goes from 0.54 ×
            // size to 1.14 × size.
            float width = size * (.54f + .60f * Mathf.Sqrt(age));
            Points[0] = new Vector3(-width, -width, 0);
            Points[1] = new Vector3(-width, width, 0);
            Points[2] = new Vector3(width, -width, 0);
            Points[3] = new Vector3(width, width, 0);
            // Alpha falls with the square of remaining life, from 0.62.
            for (int i = 0; i < Colors.Length; i++)
                Colors[i] = new Color(1.9f, .33f + .48f * (1f - age),
                                      .42f, (1f - age) * (1f - age) * .62f);
            Upload();
            return true;
        }
    }

    /// <summary>
    /// Fifteen separate triangles, one per fragment, arranged across a 180° arc in front of aim and
    /// thrown outward under gravity for 0.4 s.
    /// </summary>
    private sealed class GuardFragments : MeshEffect
    {
        private const int Count = 15;
        private readonly Vector3[] origins = new Vector3[Count];
        private readonly Vector3[] velocity = new Vector3[Count];
        public GuardFragments(Vector3 root, Vector3 aim)
            : base("Blade shattered hologram fragments", Count * 3,
                Enumerable.Range(0, Count * 3).ToArray())
        {
            GameObject.transform.SetPositionAndRotation(root,
                Quaternion.LookRotation(aim, Vector3.up));
            for (int i = 0; i < Count; i++)
            {
                // i / 14 − 0.5 spans −0.5 to 0.5, so the fifteen fragments cover −90° to +90°.
                float angle = (i / 14f - .5f) * Mathf.PI;
                var outward = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                origins[i] = outward * 1.92f + Vector3.up * (.50f + 1.51f * Noise());
                velocity[i] = outward * (2f + 2.85f * Noise()) +
                              Vector3.up * (1.6f + Noise() * 2f);
            }
        }
        public override bool Tick()
        {
            float age = Time.time - Start;
            float progress = age / .4f;
            if (progress >= 1f) return false;
            for (int i = 0; i < Count; i++)
            {
                // Ballistic path: starting point plus velocity × t minus 6.4 t², a downward
                // acceleration of 12.8.
                var center = origins[i] + velocity[i] * age +
                             Vector3.down * (6.4f * age * age);
                float size = .25f * (1f - progress * .7f);
                var spin = Quaternion.Euler(i * 31f + progress * 156f,
                    i * 87f - progress * 140f, i * 15f);
                int p = i * 3;
                Points[p] = center + spin * new Vector3(0f, size, 0f);
                Points[p + 1] = center + spin * new Vector3(-size * .42f, -size, 0f);
                Points[p + 2] = center + spin * new Vector3(size, -size * .55f, 0f);
                Colors[p] = Alpha(HotEdge, 1f - progress);
                Colors[p + 1] = Alpha(Ink, 1f - progress);
                Colors[p + 2] = Alpha(Fire, 1f - progress);
            }
            Upload();
            return true;
        }
    }

    /// <summary>
    /// A sector-shaped crest whose geometry is fixed at construction; Tick only rewrites vertex
    /// colours to sweep a reveal across the sector and fade it out.
    /// </summary>
    private sealed class RangeCrest : MeshEffect
    {
        private const int Steps = 65;
        private const int Rows = 8;
        private static readonly int[] Indices = Strip(Steps, Rows);
        /// <summary>
        /// Per row: Reach scales radius from 19 % to 100 %, Ridge scales height and peaks at row 5,
        /// and Bands sets each row's colour.
        /// </summary>
        private static readonly float[] Reach =
        {
            .19f, .53f, .72f, .88f, .941f, .966f, .982f, 1f
        };
        private static readonly float[] Ridge =
        {
            .06f, .15f, .26f, .46f, .82f, 1f, .61f, .28f
        };
        private static readonly Color[] Bands =
        {
            ClearWine, new Color(.28f, .009f, .05f, .22f), Ink,
            new Color(.84f, .019f, .08f, .88f), Fire, HotEdge,
            new Color(1f, .21f, .30f, .87f), ClearWine
        };
        private readonly int style;
        private readonly bool reverse;

        /// <summary>
        /// halfAngle is in degrees; style picks crest height, lifetime, front speed and band
        /// variations.
        /// </summary>
        public RangeCrest(Vector3 point, Vector3 direction, float radius,
            float halfAngle, bool reverse, int style)
            : base("Blade range crest", Steps * Rows, Indices, energySurface)
        {
            this.reverse = reverse;
            this.style = style;
            GameObject.transform.SetPositionAndRotation(point,
                Quaternion.LookRotation(direction, Vector3.up));
            GridUv(Steps, Rows);
            for (int step = 0; step < Steps; step++)
            {
                float sweep = step / 64f;
                float angle = Mathf.Lerp(-halfAngle, halfAngle, sweep) * Mathf.Deg2Rad;
                var flat = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // The shimmer makes three ripples across the sector, stronger for style 2.
                float shimmer = (style == 2 ? .35f : .14f) * Mathf.Sin(sweep * 6f * Mathf.PI);
                float altitude = (style == 3 ? 1.22f :
                                  style == 2 ? 1.08f :
                                  style == 1 ? .79f : .61f) + shimmer;
                for (int row = 0; row < Rows; row++)
                    Points[step * Rows + row] = flat * (radius * Reach[row]) +
                        Vector3.up * (.13f + Ridge[row] * altitude);
            }
            // Vertices are final here; only colours change later.
            Mesh.vertices = Points;
            Mesh.RecalculateBounds();
        }

        public override bool Tick()
        {
            float age = Time.time - Start;
            // Lifetime by style: 0.27 s, 0.29 s, 0.49 s and 0.39 s for styles 0 to 3.
            float life = style == 3 ? .39f : style == 2 ? .49f :
                         style == 1 ? .29f : .27f;
            if (age >= life) return false;
            // Front position along the sector, 0 to 1, moving 14 per second, or 10 for style 2.
            float front = .54f + age * (style == 2 ? 10f : 14f);
            float fade = Mathf.Pow(1f - age / life, 1.6f);
            for (int step = 0; step < Steps; step++)
            {
                float sweep = step / 64f;
                float along = reverse ? 1f - sweep : sweep;
                // The edge softens over 1/11 of the sector. At age 0 the front is 0.54, so steps
                // up to about 0.45 are already fully lit; reverse mirrors this from the other
                // side.
                float wave = Mathf.Clamp01((front - along) * 11f);
                // Fades both ends of the sector, reaching full strength once the step is 1/13
                // (about 7.7 %) in from either end.
                float safety = Mathf.SmoothStep(0f, 1f, Mathf.Min(sweep, 1f - sweep) * 13f);
                float opacity = fade * wave * safety;
                for (int row = 0; row < Rows; row++)
                {
                    Color band = Bands[row];
                    if (style == 3 && row == 5) band = Color.white;
                    if (style == 1 && row == 2) band.a *= .38f;
                    if (style == 2)
                    {
                        if (row == 3 || row == 6) band.a = .98f;
                    }
                    Colors[step * Rows + row] = Alpha(band, opacity);
                }
            }
            Mesh.colors = Colors;
            return true;
        }
    }

    /// <summary>
    /// A sword trail kept as a 16-slot ring buffer of heel and tip positions; each slot fades out
    /// over 0.155 s from its own timestamp, and the trail ends once no sample has arrived for that
    /// long.
    /// </summary>
    private sealed class SweptSteel : MeshEffect
    {
        private const int Columns = 16;
        private const int Rows = 6;
        private const float Memory = .155f;
        private static readonly int[] Faces = Strip(Columns, Rows);
        /// <summary>
        /// Row positions as fractions along the blade from heel to tip; the last row lies slightly
        /// past the tip.
        /// </summary>
        private static readonly float[] Span = { .08f, .34f, .68f, .91f, 1f, 1.06f };
        private static readonly Color[] Palette =
        {
            ClearWine, new Color(.65f, .018f, .07f, .6f), Fire, HotEdge,
            Color.white, ClearWine
        };
        private readonly float width;
        private readonly Vector3[] heel = new Vector3[Columns];
        private readonly Vector3[] tip = new Vector3[Columns];
        /// <summary>
        /// The time assigned to each buffered sample, used for its fade.
        /// </summary>
        private readonly float[] stamp = new float[Columns];
        private int next;
        private int count;
        private float last;
        public string Clip { get; }
        public float LastFrame { get; private set; }
        /// <summary>
        /// Also the end condition of Tick, so an unsampled trail removes itself.
        /// </summary>
        public bool Idle => Time.time - last > Memory;
        public SweptSteel(string clip, float width)
            : base("Blade swept steel", Columns * Rows, Faces, energyGlow)
        {
            Clip = clip;
            this.width = width;
            GridUv(Columns, Rows);
        }

        /// <summary>
        /// Adds between 1 and 5 samples spaced evenly from the previous frame to the current one,
        /// so fast swings do not leave gaps. Example: last frame 10.2 and frame 13.0 give ceil(2.8)
        /// = 3 samples, at 11.13, 12.07 and 13.0.
        /// </summary>
        public void Sample(BladeRig.BladeVisual visual)
        {
            float now = Time.time;
            float frame = visual.Frame;
            Matrix4x4 world = visual.Root.localToWorldMatrix;
            // The first call adds one sample; LastFrame is 0 then, and the lerp at fraction 1
            // lands exactly on frame.
            int gap = count == 0 ? 1 : Mathf.Clamp(
                Mathf.CeilToInt(frame - LastFrame), 1, 5);
            for (int step = 1; step <= gap; step++)
            {
                float fraction = step / (float)gap;
                Matrix4x4 pose = world * visual.SampleSword(
                    Mathf.Lerp(LastFrame, frame, fraction));
                heel[next] = pose.MultiplyPoint3x4(BladeHeel);
                tip[next] = pose.MultiplyPoint3x4(BladeTip);
                // Interpolated timestamps make the in-between samples fade as if they had been
                // captured at intermediate times.
                stamp[next] = count == 0 ? now : Mathf.Lerp(last, now, fraction);
                next = (next + 1) % Columns;
                count = Mathf.Min(count + 1, Columns);
            }
            LastFrame = frame;
            last = now;
        }

        /// <summary>
        /// Columns run from the oldest sample (age 0) to the newest; columns beyond count repeat
        /// the newest sample with zero opacity, so unused slots draw nothing.
        /// </summary>
        public override bool Tick()
        {
            if (Idle) return false;
            for (int age = 0; age < Columns; age++)
            {
                // next − count is the oldest slot. Example: full buffer with next = 5 gives slot 5
                // for age 0 and slot 4 for age 15.
                int source = (next - count + Mathf.Min(age, count - 1) + Columns) % Columns;
                // Example: a sample 0.05 s old gives fade 0.68, which squares to about 0.46 below.
                float fade = age < count ? Mathf.Clamp01(1f - (Time.time - stamp[source]) / Memory) : 0f;
                if (age == 0) fade *= .2f;
                Vector3 span = tip[source] - heel[source];
                for (int row = 0; row < Rows; row++)
                {
                    int v = age * Rows + row;
                    // Rows are spread vertically around the blade line by (row − 2.5) × width ×
                    // 0.21, so the trail's thickness follows width.
                    Points[v] = heel[source] + Span[row] * span +
                        Vector3.up * ((row - 2.5f) * width * .21f);
                    Colors[v] = Alpha(Palette[row], fade * fade);
                }
            }
            Upload();
            return true;
        }
    }

    /// <summary>
    /// A cleaving ribbon revealed along 33 pre-sampled blade poses as the animation advances. Each
    /// sample is pinned to the anchor's pose at the moment it was revealed, so the ribbon stays
    /// where it was cut while the character moves on. It dissolves after release.
    /// </summary>
    private sealed class UltimateRibbon : MeshEffect
    {
        public const int Samples = 33;
        private const int Layers = 6;
        private static readonly int[] Faces = Strip(Samples, Layers);
        private static readonly Color[] Strata =
        {
            new(.12f, .005f, .039f, .02f), Wine, Scarlet,
            EdgeLight, new Color(1f, .15f, .23f, .97f), new Color(.24f, .003f, .071f, .03f)
        };
        private readonly Transform anchor;
        private Vector3 lastPosition;
        private Quaternion lastRotation;
        private readonly Vector3[] heels = new Vector3[Samples];
        private readonly Vector3[] tips = new Vector3[Samples];
        /// <summary>
        /// The anchor pose recorded per sample as it was revealed; samples not yet revealed use
        /// lastPosition and lastRotation instead.
        /// </summary>
        private readonly Vector3[] positions = new Vector3[Samples];
        private readonly Quaternion[] rotations = new Quaternion[Samples];
        private readonly float openFrame;
        private readonly float closeFrame;
        private readonly bool final;
        private readonly int stage;
        /// <summary>
        /// Index of the last revealed sample; −1 until the first Advance.
        /// </summary>
        private int lastSample = -1;
        private float reveal;

        public UltimateRibbon(int stage, float openFrame, float closeFrame, Transform anchor)
            : base("Blade ultimate cleaving ribbon " + stage, Samples * Layers, Faces,
                   energySurface)
        {
            this.stage = stage;
            this.openFrame = openFrame;
            this.closeFrame = closeFrame;
            this.anchor = anchor;
            final = stage == 3;
            lastPosition = anchor.position;
            lastRotation = anchor.rotation;
            GridUv(Samples, Layers);
        }

        public void SetPose(int index, Vector3 guard, Vector3 tip)
        {
            heels[index] = guard;
            tips[index] = tip;
        }

        /// <summary>
        /// Converts frame into a 0–1 reveal and fills in anchor poses for each newly revealed
        /// sample, interpolating between the last recorded pose and the current one. Full reveal
        /// releases the ribbon.
        /// </summary>
        public void Advance(float frame)
        {
            reveal = Mathf.Clamp01((frame - openFrame) / (closeFrame - openFrame));
            if (anchor)
            {
                // Example: reveal 0.5 reveals samples up to index 16.
                int sample = Mathf.FloorToInt(reveal * (Samples - 1f));
                Vector3 currentPosition = anchor.position;
                Quaternion currentRotation = anchor.rotation;
                for (int index = lastSample + 1; index <= sample; index++)
                {
                    // Example: lastSample 3 and sample 7 give blends 0.25, 0.5, 0.75 and 1 for
                    // indices 4 to 7; on the first call the blends run (index + 1)/(sample + 1).
                    float blend = (index - lastSample) /
                                  (float)Mathf.Max(1, sample - lastSample);
                    positions[index] = Vector3.Lerp(lastPosition, currentPosition, blend);
                    rotations[index] =
                        Quaternion.Slerp(lastRotation, currentRotation, blend);
                }
                lastSample = sample;
                lastPosition = currentPosition;
                lastRotation = currentRotation;
            }
            if (reveal >= 1f) Release();
        }

        /// <summary>
        /// Releases itself after 0.6 s or once the anchor is gone, then dissolves over 0.56 s for
        /// the final stage or 0.29 s otherwise.
        /// </summary>
        public override bool Tick()
        {
            if (!anchor || Time.time - Start > .6f) Release();
            // Zero until release, then the dissolve progress; at 1 the effect ends.
            float fade = Released < 0f
                ? 0f : (Time.time - Released) / (final ? .56f : .29f);
            if (fade >= 1f) return false;
            // birth and lift grow during the dissolve, flaring the outer layers outward as the
            // ribbon fades.
            float birth = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fade * 2.6f));
            float lift = final ? 1.18f + .62f * birth : 1.19f + .25f * birth;
            Vector3 scale = anchor
                ? anchor.lossyScale : Vector3.one;
            for (int i = 0; i < Samples; i++)
            {
                float t = i / (float)(Samples - 1);
                Vector3 tip = Vector3.Scale(tips[i], scale);
                Vector3 guard = Vector3.Scale(heels[i], scale);
                var planar = new Vector3(tip.x, 0f, tip.z);
                float shell = Mathf.Sin(Mathf.PI * Mathf.Lerp(.14f, .86f, t));
                // Samples ahead of the reveal are hidden within about one sample spacing. Example:
                // reveal 0.5 gives 0.6 at t = 0.5 and 0 at the next sample.
                float reach = Mathf.Clamp01((reveal - t) * Samples + .6f);
                float destruct = (1f - fade) * (1f - fade * .47f);
                Vector3 outward = tip - guard;
                float peak = stage == 1 ? -.11f : stage == 2 ? .22f : .35f;
                Vector3 support = Vector3.up *
                    ((final ? .80f : .56f) + peak * Mathf.Cos(t * Mathf.PI)) * shell;
                // Six layers form a cross-section from near the guard, below the blade line, to
                // beyond the tip, above it, with support lifting the middle of the arc more than
                // its ends.
                int p = i * Layers;
                Points[p] = guard + outward * (final ? .10f : .26f) - support;
                Points[p + 1] = guard + outward * (final ? .49f : .63f) - support * .60f;
                Points[p + 2] = tip - outward * .13f - support * .10f;
                Points[p + 3] = tip - outward * .023f + support * .16f;
                Points[p + 4] = tip + support * .54f;
                Points[p + 5] = tip + support * 1.65f - outward * .08f;
                for (int layer = 0; layer < Layers; layer++)
                {
                    // Outer layers are pushed horizontally along the tip's planar direction by up
                    // to lift − 1, then placed in the world by the stored anchor pose.
                    Vector3 local = Points[p + layer] + planar * ((lift - 1f) * layer / (Layers - 1f));
                    Points[p + layer] = i <= lastSample
                        ? positions[i] + rotations[i] * local
                        : lastPosition + lastRotation * local;
                    Color color = Strata[layer];
                    if (stage == 2 && layer == 2) color.g += .055f;
                    if (final && layer == 1) color.a = 1f;
                    Colors[p + layer] = Alpha(color, reach * destruct *
                        (.5f + .5f * shell));
                }
            }
            Upload();
            return true;
        }
    }

    /// <summary>
    /// Three spiralling streams of 27 two-row columns around the anchor, following its position but
    /// not its rotation; it releases itself after 6 s or when the anchor is gone and fades over
    /// 0.38 s.
    /// </summary>
    private sealed class UltimateAura : MeshEffect
    {
        private const int Columns = 27;
        /// <summary>
        /// Three runs of 27 columns by 2 rows give vertex (stream × 27 + column) × 2 + row,
        /// matching the index used in Tick.
        /// </summary>
        private static readonly int[] Faces = Strip(Columns, 2, 3);
        private readonly Transform anchor;
        public UltimateAura(Transform anchor)
            : base("Blade ultimate blood aura", Columns * 6, Faces, energySurface)
        {
            this.anchor = anchor;
            var uv = new Vector2[Points.Length];
            // i / 2 % Columns recovers the column from the vertex index; even vertices get v 0.28
            // and odd ones 0.76.
            for (int i = 0; i < uv.Length; i++) uv[i] =
                new Vector2((i / 2 % Columns) / (float)(Columns - 1),
                            i % 2 == 0 ? .28f : .76f);
            Mesh.uv = uv;
        }
        public override bool Tick()
        {
            if (!anchor || Time.time - Start > 6f)
                Release();
            // Stays at 1 until release, then drops linearly to 0 over 0.38 s.
            float fade = Released < 0f ? 1f :
                Mathf.Clamp01(1f - (Time.time - Released) / .38f);
            if (fade <= 0f) return false;
            if (anchor)
                GameObject.transform.position = anchor.position;
            float age = Time.time - Start;
            // Ramps in over the first 1/8 s; the middle stream turns the opposite way from the
            // other two.
            float growth = fade * Mathf.Clamp01(age * 8f);
            for (int stream = 0; stream < 3; stream++)
                for (int column = 0; column < Columns; column++)
                {
                    float u = column / (Columns - 1f);
                    float angle = u * 4.38f + stream * 2.12f +
                                  age * (stream == 1 ? -4.8f : 3.3f);
                    float swell = Mathf.Sin(u * Mathf.PI);
                    float radius = 1.30f + stream * .36f + .16f *
                                   Mathf.Sin(7f * u + age * 5f);
                    var outward = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                    float low = .25f + stream * .37f + .57f * u;
                    int p = (stream * Columns + column) * 2;
                    Points[p] = outward * radius + Vector3.up * low;
                    Points[p + 1] = outward * (radius + .19f * swell) +
                        Vector3.up * (low + (.20f + .26f * stream) * swell);
                    Colors[p] = Alpha(stream != 2 ? Scarlet : Wine,
                        growth * swell * .73f);
                    Colors[p + 1] = Alpha(stream == 2 ? Scarlet : Wine,
                        growth * swell * .40f);
                }
            Upload();
            return true;
        }
    }

    /// <summary>
    /// A curved half shell of 41 × 12 vertices in front of the guard direction, with a separate
    /// three-line glowing rim mesh; it rises into place over 0.22 s, animates scan bands, and fades
    /// over 0.26 s after release, or ends after 12 s.
    /// </summary>
    private sealed class HolographicGuard : MeshEffect
    {
        private const int Columns = 41;
        private const int Rows = 12;
        private static readonly int[] Faces = Strip(Columns, Rows);
        private static readonly Color DarkScan = new(.79f, .023f, .11f, .7f);
        private static readonly Color BrightScan = new(1f, .42f, .43f, 1f);
        private readonly Mesh rim;
        private readonly MeshRenderer rimRenderer;
        private readonly MaterialPropertyBlock rimTint = new();
        /// <summary>
        /// Dims the shell's sides to 58 % while the centre column keeps full strength.
        /// </summary>
        private readonly float[] sideFade = new float[Columns];
        public HolographicGuard()
            : base("Blade holographic half shell", Columns * Rows, Faces,
                   shieldSurface)
        {
            GridUv(Columns, Rows);
            var shell = new GameObject("Blade shield luminous borders");
            shell.transform.SetParent(GameObject.transform, false);
            // Three border lines (bottom, top and middle), each a strip three vertices high,
            // across all 41 columns.
            const int borders = Columns * 3 * 3;
            var linePoints = new Vector3[borders];
            var lineColors = new Color[borders];
            var lineUv = new Vector2[borders];
            for (int column = 0; column < Columns; column++)
            {
                float u = column / (float)(Columns - 1);
                sideFade[column] = .58f + .42f * MathF.Sin(u * Mathf.PI);
                for (int row = 0; row < Rows; row++)
                    Points[column * Rows + row] = Surface(u, row / (float)(Rows - 1));
                for (int border = 0; border < 3; border++)
                {
                    // Border 0 sits near the bottom (v 0.015), border 1 near the top (0.986) and
                    // border 2 at 0.58, drawn fainter and in Fire.
                    float row = border == 1 ? .986f : border == 0 ? .015f : .58f;
                    for (int three = 0; three < 3; three++)
                    {
                        int v = (border * Columns + column) * 3 + three;
                        // Rows sit 0.043 in v above and below the line centre, and the 1.008 scale
                        // sets the rim just outside the shell; the outer rows are ClearWine, so
                        // each line is bright only in the middle.
                        linePoints[v] = Surface(u, row + (three - 1) * .043f) * 1.008f;
                        lineColors[v] = Alpha(three == 1
                            ? (border == 2 ? Fire : HotEdge) : ClearWine,
                            sideFade[column] * (border == 2 ? .41f : .82f));
                        lineUv[v] = new Vector2(u, .2f + .3f * three);
                    }
                }
            }
            Mesh.vertices = Points;
            Mesh.RecalculateBounds();
            rim = new Mesh
            {
                name = shell.name,
                vertices = linePoints,
                triangles = Strip(Columns, 3, 3),
                uv = lineUv,
                colors = lineColors
            };
            rim.RecalculateBounds();
            rimRenderer = AddSurface(shell, rim, energyGlow);
        }
        public void Place(Vector3 position, Vector3 aim)
        {
            GameObject.transform.SetPositionAndRotation(position,
                Quaternion.LookRotation(aim, Vector3.up));
        }
        /// <summary>
        /// Maps (u, v) onto the shell: u sweeps the angle from −90° to +90°, v raises the height
        /// from 0.28, and the horizontal radius from 1.6 bulges with both sin(πv) and sin(πu).
        /// </summary>
        private static Vector3 Surface(float u, float v)
        {
            float angle = (u - .5f) * Mathf.PI;
            float sine = MathF.Sin(Mathf.PI * u);
            float width = 1.6f + .55f * MathF.Sin(Mathf.PI * v) + .08f * sine;
            float height = .28f + (1.65f + .54f * sine) * v;
            return new Vector3(MathF.Sin(angle) * width, height, MathF.Cos(angle) * width);
        }
        /// <summary>
        /// The rim mesh is not the base class's Mesh, so it is destroyed here before the shared
        /// cleanup.
        /// </summary>
        public override void Dispose()
        {
            if (rim) UnityEngine.Object.Destroy(rim);
            base.Dispose();
        }
        public override bool Tick()
        {
            float age = Time.time - Start;
            // Stays 1 until release, then falls linearly to 0 over 0.26 s.
            float release = Released < 0f ? 1f :
                1f - (Time.time - Released) / .26f;
            if (release <= 0f || age > 12f) return false;
            // Height scale eases from 4.5 % to full over 0.22 s, so the shell grows upward from
            // the ground.
            float emerge = Mathf.SmoothStep(.045f, 1f, age / .22f);
            float opacity = emerge * release;
            GameObject.transform.localScale = new Vector3(1f, emerge, 1f);
            for (int column = 0; column < Columns; column++)
            {
                float u = column / (float)(Columns - 1);
                for (int row = 0; row < Rows; row++)
                {
                    float v = row / (float)(Rows - 1);
                    float scan = .5f + .5f * MathF.Sin(v * 17f - age * 8f + u * 3f);
                    // Raising to the fourth power narrows the bright bands and leaves most of the
                    // surface at the dark scan colour.
                    scan *= scan; scan *= scan;
                    Colors[column * Rows + row] = new Color(
                        DarkScan.r + (BrightScan.r - DarkScan.r) * scan,
                        DarkScan.g + (BrightScan.g - DarkScan.g) * scan,
                        DarkScan.b + (BrightScan.b - DarkScan.b) * scan,
                        (DarkScan.a + (BrightScan.a - DarkScan.a) * scan) *
                        opacity * sideFade[column]);
                }
            }
            Mesh.colors = Colors;
            rimTint.SetColor(BaseTint, new Color(1.55f, 1.18f, 1.22f, opacity));
            rimRenderer.SetPropertyBlock(rimTint);
            return true;
        }
    }

    /// <summary>
    /// Three wavy ribbons laid along the dash path at build time; afterwards the object only drifts
    /// upward 0.28 and fades through the _Color tint.
    /// </summary>
    private sealed class DashSilk : MeshEffect
    {
        private const int Steps = 12;
        private const int Rows = 4;
        private const int Ribbons = 3;
        private static readonly int[] Faces = Strip(Steps, Rows, Ribbons);
        private readonly Vector3 start;
        private readonly bool ghost;
        private readonly MeshRenderer renderer;
        private readonly MaterialPropertyBlock tint = new();
        public DashSilk(Vector3 from, Vector3 to, bool ghost)
            : base("Blade red-black movement silk", Ribbons * Steps * Rows, Faces, energySurface)
        {
            this.ghost = ghost;
            start = from;
            GameObject.transform.position = from;
            renderer = GameObject.GetComponent<MeshRenderer>();
            // side is horizontal and perpendicular to the dash; for a purely vertical dash it is
            // zero and the ribbons have no width.
            Vector3 distance = to - from;
            Vector3 side = Vector3.Cross(Vector3.up, distance).normalized;
            GridUv(Steps, Rows, Ribbons);
            for (int ribbon = 0; ribbon < Ribbons; ribbon++)
                for (int step = 0; step < Steps; step++)
                {
                    float t = step / (float)(Steps - 1);
                    float shape = Mathf.Sin(t * Mathf.PI);
                    // Ribbons sit 0.38 apart sideways and 0.32 apart in height, each wandering by
                    // up to 0.26.
                    float offset = (ribbon - 1) * .38f + Mathf.Sin(t * 4.2f + ribbon * 2.5f) * .26f;
                    var center = distance * t + side * offset + Vector3.up * (.62f + ribbon * .32f);
                    for (int edge = 0; edge < Rows; edge++)
                    {
                        int v = (ribbon * Steps + step) * Rows + edge;
                        // Width and lift follow sin(πt), so each ribbon pinches to a line at both
                        // ends of the dash.
                        Points[v] = center + side * (.22f * (edge - 1.5f) * shape) +
                                    Vector3.up * (.12f * edge * shape);
                        Color color = edge == 0 || edge == 3 ? ClearWine
                            : edge == 1 ? Ink : ribbon == 1 ? HotEdge : Fire;
                        Colors[v] = Alpha(color, shape * (ghost ? .85f : .72f));
                    }
                }
            Upload();
        }
        /// <summary>
        /// Lasts 0.47 s for the ghost variant and 0.36 s otherwise; tint alpha falls with the
        /// square of remaining life.
        /// </summary>
        public override bool Tick()
        {
            float age = (Time.time - Start) / (ghost ? .47f : .36f);
            if (age >= 1f) return false;
            GameObject.transform.position = new Vector3(start.x,
                start.y + age * .28f, start.z);
            tint.SetColor(Tint, new Color(1f, 1f, 1f, (1f - age) * (1f - age)));
            renderer.SetPropertyBlock(tint);
            return true;
        }
    }

    /// <summary>
    /// An expanding ring band of 33 columns by 5 rows; its front eases out from 0.20 to radius
    /// while the band narrows, flattens and fades with remaining life.
    /// </summary>
    private sealed class EvolutionPulse : MeshEffect
    {
        private const int Columns = 33;
        private const int Rows = 5;
        private static readonly int[] Faces = Strip(Columns, Rows);
        private static readonly float[] Offsets = { -.70f, -.36f, 0f, .12f, .29f };
        private static readonly float[] Heights = { .12f, .28f, .9f, .49f, .10f };
        private static readonly Color[] Edge =
        {
            ClearWine, Ink, Color.white, Fire, ClearWine
        };
        private static readonly Color[] Shadow =
        {
            ClearWine, Ink, HotEdge, Fire, ClearWine
        };
        private readonly float radius;
        private readonly float duration;
        private readonly bool phantom;
        public EvolutionPulse(Vector3 origin, float radius, bool phantom)
            : base("Blade expanding energy front", Columns * Rows, Faces, energySurface)
        {
            this.radius = radius;
            this.phantom = phantom;
            duration = phantom ? .31f : .48f;
            GameObject.transform.position = origin;
            GridUv(Columns, Rows);
        }
        public override bool Tick()
        {
            float age = (Time.time - Start) / duration;
            if (age >= 1f) return false;
            // Ease-out: at half life the front has covered 75 % of the way.
            float front = Mathf.Lerp(.20f, radius, 1f - (1f - age) * (1f - age));
            float fade = 1f - age;
            Color[] profile = phantom ? Shadow : Edge;
            for (int column = 0; column < Columns; column++)
            {
                // Dividing by Columns − 1 makes the last column repeat angle 0, closing the ring.
                float angle = column * Mathf.PI * 2f / (Columns - 1);
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                float thread = .88f + .12f * Mathf.Cos(angle * 9f);
                for (int row = 0; row < Rows; row++)
                {
                    int v = column * Rows + row;
                    // Row offsets around the front shrink with fade, and the 0.05 floor keeps
                    // inner rows from passing through the centre; the phantom variant is 34 %
                    // lower.
                    Points[v] = outward * Mathf.Max(.05f, front + Offsets[row] * fade) +
                        Vector3.up * (Heights[row] * fade * thread * (phantom ? .66f : 1f));
                    Colors[v] = Alpha(profile[row], fade);
                }
            }
            Upload();
            return true;
        }
    }
}
