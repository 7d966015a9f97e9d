/*
 * Holds the stat rules for the twelve elemental spells and draws their impact visuals on the
 * client. MageContent gets every per-spell number from the move's offset from Pyro, split into an
 * element and a grade. MageBattleEffects reads the same helpers for radius and color. Play filters
 * an EffectEvent against the local player and spawns one short-lived GameObject. Setup builds its
 * line renderers, a particle system placed by hand and, for ice, crystal meshes. Update then feeds
 * Draw a progress from 0 to 1 until the effect ends and the object destroys itself.
 */
using Unity.Netcode;
using UnityEngine;

namespace Chronicles
{
    // Las cuatro magias elementales (tres grados por elemento).
    public static class MageContent
    {
        public static bool Species(int id) { return id >= 280 && id <= 282; }
        /// <summary>
        /// This relies on the twelve spells sitting next to each other in MoveId, element by
        /// element and then grade by grade, starting at Pyro and ending at IcePlusPlus.
        /// </summary>
        public static bool IsMagic(MoveId m) { return m >= MoveId.Pyro && m <= MoveId.IcePlusPlus; }
        /// <summary>
        /// The offset from Pyro, divided by three, gives the element: 0 Piro, 1 Aqua, 2
        /// Electro, 3 Hielo. For a move outside the range this gives an index that can break the
        /// lookups below.
        /// </summary>
        public static int Element(MoveId m) { return ((int)m - (int)MoveId.Pyro) / 3; }
        /// <summary>
        /// Grade is the offset modulo three. For IcePlusPlus, offset 11, this gives element 3 and
        /// grade 2. Grade and the per-grade array lookups below expect a magic move, because other
        /// moves can produce an index outside the three-entry tables.
        /// </summary>
        public static int Grade(MoveId m) { return ((int)m - (int)MoveId.Pyro) % 3; }
        public static string Name(MoveId m) {
            // The offset splits into an element name and a grade suffix. For example, offset 4 is
            // element 1, grade 1, giving "Aqua+".
            string[] e = { "Piro", "Aqua", "Electro", "Hielo" }, g = { "", "+", "++" };
            return e[Element(m)] + g[Grade(m)];
        }
        public static int LearnLevel(MoveId m) {
            // The table is indexed by offset from Pyro, so its order has to match MoveId. Any
            // other move returns int.MaxValue, so it can never be learned by level.
            if (IsMagic(m)) return new[] { 5,20,36, 5,24,40, 10,32,48, 8,28,44 }[(int)m - (int)MoveId.Pyro];
            // Revitalia, Cure and Lazarus are the only non-elemental moves given a learn level
            // here. For an elemental move, offset 7 (Electro grade 1) reads 32 from the table
            // above.
            return m == MoveId.Revitalia ? 16 : m == MoveId.Cure ? 12 : m == MoveId.Lazarus ? 18 : int.MaxValue;
        }
        /// <summary>
        /// Cooldown by grade is 1 s, 1.5 s and 2 s.
        /// </summary>
        public static float Cooldown(MoveId m) { return 1f + .5f * Grade(m); }
        /// <summary>
        /// Aqua casts 0.1 s faster than the other elements at every grade. Aqua++ takes 0.4 s,
        /// while Piro++ takes 0.5 s.
        /// </summary>
        public static float CastTime(MoveId m) { return (Element(m) == 1 ? .2f : .3f) + .1f * Grade(m); }
        /// <summary>
        /// Piro radius is 4, 8 and 12 m by grade, and AquaPlusPlus matches Piro++ at 12 m. Every
        /// other move gets 0. The IsMagic check keeps non-magic moves from reaching the Element
        /// test.
        /// </summary>
        public static float Radius(MoveId m) { return m == MoveId.AquaPlusPlus ? 12 : IsMagic(m) && Element(m) == 0 ? 4 * (Grade(m) + 1) : 0; }
        /// <summary>
        /// Aqua deals 70 % of the base scaling. For example, Aqua+ gives 1.5 × 0.7 = 1.05, while
        /// Piro+ gives 1.5.
        /// </summary>
        public static float Power(MoveId m) { return (1f + .5f * Grade(m)) * (Element(m) == 1 ? .7f : 1f); }
        /// <summary>
        /// Aqua costs a quarter less at each grade. For example, Aqua++ costs 30 × 0.75 = 22.5.
        /// </summary>
        public static float Cost(MoveId m) { return new[] { 12f, 20, 30 }[Grade(m)] * (Element(m) == 1 ? .75f : 1f); }
        public static int Bounces(MoveId m) { return new[] { 1, 2, 4 }[Grade(m)]; }
        /// <summary>
        /// Each hop multiplies damage by 0.8 again: hop 0 deals 1, hop 2 deals 0.64.
        /// </summary>
        public static float BouncePower(int hop) { return Mathf.Pow(.8f, hop); }
        public static float FreezeChance(MoveId m) { return new[] { .2f, .35f, .5f }[Grade(m)]; }
        public static float FreezeSeconds(bool boss) { return boss ? 2f : 5f; }
        public static Color Color(MoveId m) { return new[] { new Color(1f, .28f, .025f), new Color(.08f, .65f, 1f), new Color(1f, .9f, .1f), new Color(.55f, .9f, 1f) }[Element(m)]; }
        public static string Description(MoveId m) {
            // The branches are checked in order. AquaPlusPlus is tested before the generic Aqua
            // text so it gets the burst description, and any move that is not Piro, Aqua or
            // Electro falls through to the freeze text.
            if (Element(m) == 0) return "Explosión de " + Radius(m) + " m de radio donde estaba el objetivo al comenzar.";
            if (m == MoveId.AquaPlusPlus) return "Explosión acuática en un radio de 12 m donde estaba el objetivo al comenzar. Lanzamiento rápido.";
            if (Element(m) == 1) return "Proyectil de agua individual. Lanzamiento rápido; daño un 30 % menor que Piro.";
            if (Element(m) == 2) return Bounces(m) + " rebotes adicionales a 6 m, sin repetir rivales. Cada salto: 80 % del daño anterior.";
            return "Congela con " + Mathf.RoundToInt(FreezeChance(m) * 100) + " % de probabilidad: 5 s; bosses, 2 s. Curable con Esna.";
        }
    }
    /// <summary>
    /// Owns every object it creates. Children go away with it, and the material, texture and mesh
    /// it allocates are destroyed in OnDestroy.
    /// </summary>
    public sealed class MageBattleEffects : MonoBehaviour
    {
        /// <summary>
        /// Born is the Time.time of Setup. The delay is added on top of it before the effect shows.
        /// WaterBurst marks AquaPlusPlus, which draws as a wide ground burst instead of a single
        /// projectile like the other Aqua grades.
        /// </summary>
        EffectEvent effect; MoveId move; int element, grade; float born, duration, delay; bool waterBurst;
        Color color; LineRenderer[] trails, rings; Transform[] crystals;
        ParticleSystem system; ParticleSystem.Particle[] motes; Material particleMaterial; Texture2D glow; Mesh crystalMesh;
        public static void Play(EffectEvent e) {
            var app = GameApp.Instance; var player = app.client?.Player;
            // The spell effect is skipped when the app is a probe or there is no local player. It
            // is also skipped when the event is in another zone or its target point is more than
            // 100 m from the player.
            if (app.IsProbe || player == null || e.zone != player.State.Value.zone || Vector3.Distance(e.to, player.transform.position) > 100f) return;
            new GameObject("Magia · " + Rules.MoveName((MoveId)e.move)).AddComponent<MageBattleEffects>().Setup(e);
        }
        /// <summary>
        /// Each ribbon or ring is a child line renderer in world space that shares the catalog
        /// effect material, so nothing here needs destroying per line.
        /// </summary>
        LineRenderer Line(string name, int count) {
            var child = new GameObject(name); child.transform.SetParent(transform);
            var line = child.AddComponent<LineRenderer>(); line.sharedMaterial = GameApp.Instance.catalog.effectMaterial;
            line.useWorldSpace = true; line.positionCount = count; line.numCapVertices = 2; line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            return line;
        }
        void Setup(EffectEvent e) {
            effect = e; move = (MoveId)e.move; waterBurst = move == MoveId.AquaPlusPlus;
            element = MageContent.Element(move); grade = MageContent.Grade(move); color = MageContent.Color(move);
            // Only Electro waits before showing, by e.amount × 0.065 s. For example, amount 3
            // delays it 0.195 s.
            born = Time.time; delay = element == 2 ? e.amount * .065f : 0;
            // The base length depends on the kind of effect, and each grade adds 0.17 s. For
            // example, Hielo++ lasts 0.65 + 0.34 = 0.99 s.
            duration = (waterBurst ? 1.55f : element == 0 ? 1.05f : element == 2 ? .48f : .65f) + grade * .17f;
            // Trail count depends on the effect. The water burst uses 12 spokes. Piro uses grade +
            // 1 rings and Electro uses 1, 3 or 5 arcs. The projectile spells use grade + 1
            // spirals.
            trails = new LineRenderer[waterBurst ? 12 : element == 0 ? grade + 1 : element == 2 ? 1 + grade * 2 : 1 + grade];
            for (int i = 0; i < trails.Length; i++) trails[i] = Line("Cinta elemental " + i, element == 0 ? 49 : 25);
            rings = new LineRenderer[1 + grade];
            for (int i = 0; i < rings.Length; i++) rings[i] = Line("Onda de impacto " + i, 49);

            // The system is stopped and its emission disabled. It never spawns particles itself,
            // and Draw writes every particle's position each frame through SetParticles.
            system = gameObject.AddComponent<ParticleSystem>(); system.Stop(true);
            var main = system.main; main.loop = false; main.playOnAwake = false; main.maxParticles = 24 + grade * 24;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = system.emission; emission.enabled = false;
            // The buffer matches maxParticles, for example 72 motes at grade 2, so SetParticles
            // never exceeds the system's limit.
            motes = new ParticleSystem.Particle[main.maxParticles];
            glow = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) {
                // With a centre of 15.5, all four middle pixels are equally bright. Alpha falls as
                // (1 − r)^1.6 to zero at the edge, giving a soft round dot.
                float r = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 15.5f;
                glow.SetPixel(x, y, new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1 - r), 1.6f)));
            }
            // The material is a copy because its texture is changed, so OnDestroy must destroy it.
            glow.Apply(); particleMaterial = new Material(GameApp.Instance.catalog.effectMaterial); particleMaterial.mainTexture = glow;
            var particleRenderer = GetComponent<ParticleSystemRenderer>(); particleRenderer.sharedMaterial = particleMaterial;
            particleRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; particleRenderer.receiveShadows = false;
            system.Play();

            if (element == 3) {
                crystalMesh = new Mesh { name = "Cristal facetado" };
                // The six vertices are an apex above, a short point below and four points around
                // the middle. The eight triangles join them into a double pyramid, and its vertex
                // colors shade it from white to deep blue.
                crystalMesh.vertices = new[] { Vector3.up, new Vector3(0, -.4f, 0), Vector3.left * .35f, Vector3.forward * .35f, Vector3.right * .35f, Vector3.back * .35f };
                crystalMesh.triangles = new[] { 0,3,2, 0,4,3, 0,5,4, 0,2,5, 1,2,3, 1,3,4, 1,4,5, 1,5,2 };
                crystalMesh.colors = new[] { Color.white, new Color(.1f,.3f,.8f), new Color(.25f,.7f,1), new Color(.7f,1,1), new Color(.1f,.55f,1), new Color(.3f,.85f,1) };
                crystalMesh.RecalculateNormals();
                // There are 3, 7 or 11 icicles by grade. They all share the one crystalMesh.
                crystals = new Transform[3 + grade * 4];
                for (int i = 0; i < crystals.Length; i++) {
                    var child = new GameObject("Carámbano " + i); child.transform.SetParent(transform);
                    child.AddComponent<MeshFilter>().sharedMesh = crystalMesh;
                    var meshRenderer = child.AddComponent<MeshRenderer>(); meshRenderer.sharedMaterial = GameApp.Instance.catalog.effectMaterial;
                    meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    crystals[i] = child.transform;
                }
            }
            // A delayed Electro effect stays hidden until Update sees its age reach zero.
            // Otherwise Draw(0) runs now, so the first frame does not show lines at their default
            // positions.
            SetVisible(delay <= 0f); if (delay <= 0f) Draw(0);
        }
        void SetVisible(bool visible) {
            foreach (var t in trails) t.enabled = visible;
            foreach (var r in rings) r.enabled = visible;
            // Crystals exist only for Hielo, hence the null check. Particles need no toggle
            // because none exist until Draw sets them.
            if (crystals != null) foreach (var c in crystals) c.gameObject.SetActive(visible);
        }
        void Update() {
            var player = GameApp.Instance?.client?.Player;
            // The effect is removed as soon as the local player is gone or has changed zone.
            if (player == null || player.State.Value.zone != effect.zone) { Destroy(gameObject); return; }
            // A negative age means the Electro delay is still running.
            float age = Time.time - born - delay; if (age < 0) return;
            if (age >= duration) { Destroy(gameObject); return; }
            // The progress passed to Draw runs from 0 up to just under 1.
            SetVisible(true); Draw(age / duration);
        }
        void Tint(LineRenderer line, Color tint, float width, float alpha) {
            tint.a = alpha; line.startColor = line.endColor = tint; line.startWidth = line.endWidth = width;
        }
        void Draw(float p) {
            // Flash stays at 1 for the first half and then fades linearly; at p = 0.75 it is 0.5.
            // Expand follows p for bursts and Electro. For the projectile spells, expand starts
            // only at p = 0.25, so p = 0.625 gives 0.5.
            float flash = Mathf.Clamp01((1 - p) * 2), expand = waterBurst || element == 0 || element == 2 ? p : Mathf.Clamp01((p - .25f) / .75f);
            // When from equals to, the normalized vector is zero, so forward is used to keep u and
            // v defined.
            Vector3 axis = (effect.to - effect.from).normalized; if (axis.sqrMagnitude < .1f) axis = Vector3.forward;
            // U is horizontal and at right angles to the path. A vertical path makes the cross
            // product zero, so right is used. V then completes a frame around the path.
            Vector3 u = Vector3.Cross(axis, Vector3.up).normalized; if (u.sqrMagnitude < .1f) u = Vector3.right;
            Vector3 v = Vector3.Cross(u, axis).normalized;
            for (int t = 0; t < trails.Length; t++) {
                var line = trails[t];
                // Trail 0 is drawn whiter and 1.8 times wider than the rest, and every trail thins
                // and fades with flash.
                Tint(line, Color.Lerp(color, Color.white, t == 0 ? .65f : .15f), (.1f + grade * .07f) * (t == 0 ? 1.8f : 1) * flash, .8f * flash);
                for (int i = 0; i < line.positionCount; i++) {
                    float along = (float)i / (line.positionCount - 1), angle = along * Mathf.PI * 2 + t * 2.4f;
                    Vector3 p1;
                    if (waterBurst) {
                        // Each of the 12 spokes points at angle t × 30°. Their reach grows to full
                        // 12 m, times the event scale when above 1, by p = 0.4. The spokes arch 3
                        // to 5 m high, and that height rises and falls over the effect.
                        float a = t * Mathf.PI * 2 / trails.Length; float radius = 12f * Mathf.Max(1, effect.scale) * Mathf.Clamp01(p * 2.5f);
                        p1 = effect.to + new Vector3(Mathf.Cos(a) * radius * along, Mathf.Sin(along * Mathf.PI) * (3 + t % 3) * Mathf.Sin(p * Mathf.PI), Mathf.Sin(a) * radius * along);
                    } else if (element == 0) {
                        // Each Piro trail is a spinning ring at its own share of the spell radius.
                        // Its size swells and shrinks with sin(pπ).
                        float radius = MageContent.Radius(move) * (.23f + t * .16f) * Mathf.Sin(p * Mathf.PI);
                        p1 = effect.to + new Vector3(Mathf.Cos(angle + p * 6) * radius, (.4f + grade * 1.2f) * Mathf.Sin(along * Mathf.PI) * Mathf.Sin(p * Mathf.PI), Mathf.Sin(angle + p * 6) * radius);
                    } else if (element == 2) {
                        // The arc runs straight from caster to target and jitters across u and v
                        // with Time.time. Its amplitude is zero at both ends, so it stays pinned
                        // to them.
                        p1 = Vector3.Lerp(effect.from, effect.to, along); float amp = Mathf.Sin(along * Mathf.PI) * (.22f + grade * .22f);
                        p1 += u * (Mathf.Sin(i * 3.7f + Time.time * 55 + t * 2) * amp) + v * (Mathf.Cos(i * 5.7f + Time.time * 43 + t * 4) * amp);
                    } else {
                        // The head reaches the target by p = 0.25, and later points lag behind it
                        // by up to 0.22 + 0.1 × grade of the path. This lag draws the projectile
                        // as a comet that spirals around the line.
                        float front = Mathf.Clamp01(Mathf.Clamp01(p * 4) - along * (.22f + grade * .1f));
                        float phase = along * Mathf.PI * (4 + grade * 2) + p * 13 + t * Mathf.PI * 2 / trails.Length; float radius = (.07f + grade * .16f) * Mathf.Sin(along * Mathf.PI);
                        p1 = Vector3.Lerp(effect.from, effect.to, front) + (u * Mathf.Cos(phase) + v * Mathf.Sin(phase)) * radius;
                    }
                    line.SetPosition(i, p1);
                }
            }
            for (int i = 0; i < rings.Length; i++) {
                // Each ring starts 0.07 of expand after the previous one and reaches full size a
                // third later. For example, ring 1 at expand 0.2 has growth 0.39. Burst rings use
                // the spell radius, 15 % smaller per ring; other rings stay small.
                float growth = Mathf.Clamp01((expand - i * .07f) * 3), radius = waterBurst || element == 0 ? MageContent.Radius(move) * Mathf.Max(1, effect.scale) * growth * (1 - i * .15f) : (.6f + grade * .55f) * growth;
                // A ring is fully transparent until expand passes its start.
                var line = rings[i]; Tint(line, Color.Lerp(color, Color.white, .35f), (.07f + grade * .045f) * flash, expand > i * .07f ? .65f * flash : 0);
                for (int j = 0; j < line.positionCount; j++) {
                    // With 49 points over 48 steps, the last point equals the first, which closes
                    // the circle.
                    float a = j * Mathf.PI * 2 / (line.positionCount - 1);
                    // Burst and Piro rings lie flat, stacked 0.14 m apart. For the other elements
                    // ring 0 is tilted diagonally, and later rings stand upright, offset 0.12 m
                    // each along z.
                    line.SetPosition(j, effect.to + new Vector3(Mathf.Cos(a) * radius, waterBurst || element == 0 ? .15f + i * .14f : .05f + Mathf.Sin(a) * radius, i > 0 && element != 0 && !waterBurst ? i * .12f : Mathf.Sin(a) * radius));
                }
            }
            for (int i = 0; i < motes.Length; i++) {
                // Seed spreads the motes evenly across (0, 1). Stepping 2.399 rad, close to the
                // golden angle, keeps consecutive motes from lining up.
                float seed = (i + .5f) / motes.Length, angle = i * 2.399f; Vector3 mote; float size; Color shade;
                if (waterBurst || element == 0) {
                    // Using √seed for the radius spreads the motes evenly over the disc's area.
                    // The disc reaches full size by p = 1/3.
                    float rr = MageContent.Radius(move) * Mathf.Max(1, effect.scale) * Mathf.Sqrt(seed) * Mathf.Clamp01(p * 3); float y = Mathf.Sin(p * Mathf.PI) * (1 + grade * 2) * (1 - seed * .7f);
                    mote = effect.to + new Vector3(Mathf.Cos(angle) * rr, y, Mathf.Sin(angle) * rr); size = (waterBurst ? .26f : .65f + grade * .4f) * (1 - seed * .3f);
                } else if (element == 2) {
                    mote = Vector3.Lerp(effect.from, effect.to, seed) + u * Mathf.Sin(angle + p * 20) * (.1f + grade * .23f); size = .14f + grade * .09f;
                } else {
                    float f = Mathf.Clamp01(p * 4 - seed * .25f), rr = expand * (.65f + grade * .65f);
                    mote = Vector3.Lerp(effect.from, effect.to, f) + (u * Mathf.Cos(angle) + v * Mathf.Sin(angle)) * (.15f + rr) * Mathf.Sqrt(seed); size = .2f + grade * .12f;
                }
                shade = Color.Lerp(color, Color.white, i % 4 == 0 ? .8f : .12f); shade.a = .9f * flash;
                // Resetting remainingLifetime to 1 every frame keeps the system from expiring the
                // hand-placed motes. Their size shrinks with flash.
                motes[i].position = mote; motes[i].startLifetime = motes[i].remainingLifetime = 1; motes[i].startSize = size * flash; motes[i].startColor = shade;
            }
            // Particles are written only here, so a hidden or delayed effect shows none.
            system.SetParticles(motes, motes.Length);
            if (crystals != null) for (int i = 0; i < crystals.Length; i++) {
                // Crystal 0 sits at the centre. The rest spiral outward on the golden-angle
                // pattern, with radius growing as √(i/n).
                float angle = i * 2.399f, r = i == 0 ? 0 : (.45f + grade * .45f) * Mathf.Sqrt((float)i / crystals.Length);
                crystals[i].position = effect.to + new Vector3(Mathf.Cos(angle) * r, -.3f + expand * .5f, Mathf.Sin(angle) * r);
                crystals[i].rotation = Quaternion.Euler(Mathf.Cos(angle) * 22, i * 47, Mathf.Sin(angle) * 22);
                // Scale follows sin(expand π). The icicles are flat before expand starts, peak
                // halfway, and shrink back to nothing at the end. Later icicles are up to 40 %
                // shorter.
                crystals[i].localScale = new Vector3(.35f + grade * .2f, (.8f + grade * .65f) * (1 - (float)i / crystals.Length * .4f), .35f + grade * .2f) * Mathf.Sin(expand * Mathf.PI);
            }
        }
        void OnDestroy() {
            // Only the objects allocated in Setup are destroyed here. The shared catalog material
            // is left alone, and child GameObjects go with this one.
            if (particleMaterial != null) Destroy(particleMaterial);
            if (glow != null) Destroy(glow);
            if (crystalMesh != null) Destroy(crystalMesh);
        }
    }
}
