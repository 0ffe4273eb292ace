/*
 * Clones the base enemy prefab found in the director's difficulty lists and turns the copy into a
 * new enemy. It swaps the thrower AI and animation for RrAI and RrVisuals, resizes colliders and
 * senses, attaches the bundle's model and registers the result through REPOLib. TryRegister must
 * call LoadAssets before BuildTemplate, because every MakeSound call in BuildTemplate reads the
 * Clips dictionary that LoadAssets fills. The built prefab, setup, laser prefab and clips stay in
 * static fields for other code to read. ConvertMaterials moves the model's skinned materials onto
 * copies of the base enemy's material and uses SolidTexture to fill texture slots.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.AI;

namespace Rrambaduli
{
    /// <summary>
    /// Builds the Rrambaduli enemy from the game's Valuable Thrower prefab:
    /// same movement, hearing and vision components, but the AI and the whole
    /// model are replaced.
    ///  • Enemy - Valuable Thrower - base
    ///  • RrAI replaces EnemyValuableThrower
    ///  • the base mesh children are removed and our own model is added
    ///  • uses the "Enemy - Slow Walker" rarity preset when it is available.
    /// </summary>
    internal static class RrFactory
    {
        /// <summary>
        /// Matched against EnemySetup.name across all three tiers; if no setup has this name,
        /// TryRegister logs an error and registers nothing.
        /// </summary>
        private const string BaseSetupName = "Enemy - Valuable Thrower";
        /// <summary>
        /// If no setup has this name, the lookup in TryRegister falls back to the base setup's own
        /// rarity preset.
        /// </summary>
        private const string RaritySetupName = "Enemy - Slow Walker";
        /// <summary>
        /// Used as the name of the prefab, the EnemySetup and the EnemyContent alike.
        /// </summary>
        internal const string PrefabName = "Enemy - Rrambaduli";

        /// <summary>
        /// Half the body height in metres. Center, Rigidbody and Visuals are lifted by 1.1, the
        /// capsule is 2.2 tall, and the model and ground box are shifted back down by it so the
        /// feet meet the floor.
        /// </summary>
        internal const float HalfHeight = 1.1f;

        /// <summary>
        /// Set before the try block, so a build that throws is not retried on later director wakes.
        /// </summary>
        private static bool attempted;
        /// <summary>
        /// The inactive clone living under the hidden holder; it is the only spawn object handed to
        /// REPOLib.
        /// </summary>
        internal static GameObject Template;
        internal static EnemySetup Setup;
        internal static GameObject LaserPrefab;

        internal static void TryRegister(EnemyDirector director)
        {
            // These early returns happen before attempted is set, so a later director wake tries
            // again if the plugin is re-enabled.
            if (attempted || !RrPlugin.Bundle || !RrPlugin.Enabled.Value) return;
            attempted = true;

            try
            {
                // The tiers are merged so the base and rarity setups are found whichever tier they
                // sit in.
                var all = director.enemiesDifficulty1
                    .Concat(director.enemiesDifficulty2)
                    .Concat(director.enemiesDifficulty3)
                    .ToList();

                // The `s &&` test uses Unity's bool conversion to skip null or destroyed entries.
                var valuableThrower = all.FirstOrDefault(s => s && s.name == BaseSetupName);
                if (!valuableThrower || valuableThrower.spawnObjects == null || valuableThrower.spawnObjects.Count == 0)
                {
                    RrPlugin.Log.LogError($"Base enemy '{BaseSetupName}' not found; game update may have changed it.");
                    return;
                }

                // Only the first spawn object of the base setup is loaded, by its Resources path.
                var basePrefab = Resources.Load<GameObject>(valuableThrower.spawnObjects[0].ResourcePath);
                if (!basePrefab)
                {
                    RrPlugin.Log.LogError($"Could not load base prefab {valuableThrower.spawnObjects[0].ResourcePath}");
                    return;
                }

                // FirstOrDefault yields a real null when nothing matches, so `??` can fall back to
                // the base setup.
                var rarity = all.FirstOrDefault(s => s && s.name == RaritySetupName) ?? valuableThrower;

                // Must precede BuildTemplate: the sounds it builds look up clips in Clips.
                LoadAssets();
                Template = BuildTemplate(basePrefab);

                var setup = ScriptableObject.CreateInstance<EnemySetup>();
                setup.name = PrefabName;
                setup.rarityPreset = rarity.rarityPreset;
                setup.levelsCompletedCondition = false;
                setup.levelsCompletedMin = 0;
                setup.levelsCompletedMax = 10;
                // Left empty; the prefab reaches REPOLib only through the content's _spawnObjects
                // list below.
                setup.spawnObjects = new();

                var content = ScriptableObject.CreateInstance<EnemyContent>();
                content.name = PrefabName;
                // AccessTools.Field returns null if a field is renamed; SetValue then throws, the
                // catch below logs it, and Setup stays null.
                AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, setup);
                AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new System.Collections.Generic.List<GameObject> { Template });
                Enemies.RegisterEnemy(content);

                // Assigned only after RegisterEnemy returns, so EnemyDirectorStartPatch never
                // swaps pools to a setup that failed to register.
                Setup = setup;
                RrPlugin.Log.LogInfo("Rrambaduli registered as a tier 3 enemy.");
            }
            catch (Exception ex)
            {
                // Any failure, including a missing child transform in BuildTemplate, ends here;
                // because attempted is already true, no retry happens.
                RrPlugin.Log.LogError($"Failed to build Rrambaduli: {ex}");
            }
        }

        /// <summary>
        /// Keyed by clip name; if two clips share a name, the one loaded last wins.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<string, AudioClip> Clips = new();

        private static void LoadAssets()
        {
            foreach (var clip in RrPlugin.Bundle.LoadAllAssets<AudioClip>())
            {
                Clips[clip.name] = clip;
            }

            // May be null; this is logged as "MISSING" rather than as an error, and registration
            // continues.
            LaserPrefab = RrPlugin.Bundle.LoadAsset<GameObject>("LaserBeam");

            RrPlugin.Log.LogInfo($"Loaded {Clips.Count} sound clips, laser={(LaserPrefab ? "ok" : "MISSING")}");
        }

        internal static Sound MakeSound(string clipName, float volume, float pitchRandom = 0.08f)
            => MakeSound(new[] { clipName }, volume, pitchRandom);

        /// <summary>
        /// Names with no loaded clip are dropped. For { "rr_step1", "absent" } only one clip
        /// remains; if none remain, the method returns null and the caller's sound field is left
        /// null.
        /// </summary>
        internal static Sound MakeSound(string[] clipNames, float volume, float pitchRandom = 0.08f)
        {
            var clips = clipNames.Select(n => Clips.TryGetValue(n, out var c) ? c : null).Where(c => c).ToArray();
            if (clips.Length == 0)
            {
                RrPlugin.Log.LogWarning($"Missing sound clip(s): {string.Join(", ", clipNames)}");
                return null;
            }
            return new Sound
            {
                Sounds = clips,
                Type = AudioManager.AudioType.Default,
                Volume = volume,
                VolumeRandom = 0.1f,
                PitchRandom = pitchRandom,
                SpatialBlend = 1f,
            };
        }

        private static GameObject BuildTemplate(GameObject basePrefab)
        {
            // A child of an inactive object is inactive in the hierarchy, so the clone's
            // components do not wake. The hide flags and DontDestroyOnLoad keep the holder across
            // scene loads.
            var holder = new GameObject("Rrambaduli Prefab Holder");
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(holder);

            var prefab = UnityEngine.Object.Instantiate(basePrefab, holder.transform);
            prefab.name = PrefabName;

            var parent = prefab.GetComponent<EnemyParent>();
            parent.enemyName = "Rrambaduli";
            parent.enemyNameLocalized = null;
            parent.difficulty = EnemyParent.Difficulty.Difficulty3;
            parent.SpawnedTimeMin = 45f;
            // Presumably limits how long the enemy stays spawned; the values are passed unchanged.
            parent.SpawnedTimeMax = 75f;

            var enableObject = parent.EnableObject.transform;
            var controller = enableObject.Find("Controller");
            var rigidbody = enableObject.Find("Rigidbody");
            var visuals = enableObject.Find("Visuals");
            // Find returns null for a missing child; the next use then throws and the catch in
            // TryRegister logs the failure.
            var meshRoot = visuals.Find("Mesh");

            var throwerAnims = visuals.GetComponent<EnemyValuableThrowerAnim>();
            // Captured before the mesh children are destroyed below; it is the first non-null
            // material, and both the flash proxy and ConvertMaterials rely on it.
            var baseMaterial = meshRoot.GetComponentsInChildren<MeshRenderer>(true)
                .Select(r => r.sharedMaterial).FirstOrDefault(m => m);

            // ---- our logic ----
            var ai = controller.gameObject.AddComponent<RrAI>();
            // Particle references are copied off the thrower animation before it is destroyed a
            // few lines down.
            ai.particleBits = throwerAnims.particleBits;
            ai.particleImpact = throwerAnims.particleImpact;
            ai.particleDirectionalBits = throwerAnims.particleDirectionalBits;
            // Scale the particle anchors to his size.
            foreach (var ps in new[] { ai.particleBits, ai.particleImpact, ai.particleDirectionalBits })
            {
                // Each anchor that exists is scaled by 1.8; a null anchor is skipped.
                if (ps) ps.transform.localScale *= 1.8f;
            }

            ai.spawnSound = MakeSound("rr_spawn", 0.8f, 0.02f);
            ai.despawnSound = MakeSound("rr_neck_stretch", 0.6f, 0.08f);
            ai.deathSound = MakeSound("rr_fall", 1f, 0.02f);
            ai.biteHitSound = MakeSound("rr_bite", 1f, 0.08f);
            ai.laserHitSound = MakeSound("rr_laser_hit", 0.9f, 0.08f);

            // DestroyImmediate removes the component at once, so later lookups on this prefab no
            // longer see it; Destroy would wait until the end of the frame.
            UnityEngine.Object.DestroyImmediate(controller.GetComponent<EnemyValuableThrower>());
            UnityEngine.Object.DestroyImmediate(throwerAnims);

            // ---- remove the generic model ----
            UnityEngine.Object.DestroyImmediate(visuals.GetComponent<Animator>());

            var pickup = visuals.Find("Pickup Parent");
            if (pickup) UnityEngine.Object.DestroyImmediate(pickup.gameObject);

            // Iterates backwards because each destroy shrinks childCount and shifts the remaining
            // indices.
            for (var i = meshRoot.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(meshRoot.GetChild(i).gameObject);
            }

            // ---- reposition around his half height ----
            var lift = new Vector3(0f, HalfHeight, 0f);
            controller.Find("Center").localPosition = lift;
            rigidbody.localPosition = lift;
            visuals.localPosition = lift;

            var collider = rigidbody.Find("Collider");
            collider.localScale = Vector3.one;
            var capsule = collider.GetComponent<CapsuleCollider>();
            capsule.radius = 0.42f;
            // With a zero centre, the capsule runs from the floor to 2 × HalfHeight.
            capsule.height = 2f * HalfHeight;
            capsule.center = Vector3.zero;

            var grounded = rigidbody.Find("Grounded").GetComponent<BoxCollider>();
            // Centre at -1.06 puts the box 4 cm above the feet; with a height of 0.23 it spans
            // -1.175 to -0.945, reaching 7.5 cm below floor level.
            grounded.center = new Vector3(0f, -HalfHeight + 0.04f, 0f);
            grounded.size = new Vector3(0.45f, 0.23f, 0.45f);
            rigidbody.GetComponent<Rigidbody>().mass = 2.5f;

            // Sight line
            visuals.Find("Vision Transform").localPosition = new Vector3(0f, 1.15f, 0.3f);

            var enemy = controller.GetComponent<Enemy>();
            enemy.Type = EnemyType.VeryHeavy;
            // Config values are read once here at build time; later changes do not affect the
            // registered template.
            controller.GetComponent<EnemyHealth>().health = RrPlugin.Health.Value;

            var agent = controller.GetComponent<NavMeshAgent>();
            agent.speed = RrPlugin.WalkSpeed.Value;
            agent.acceleration = 9f;
            agent.radius = 0.6f;

            var vision = controller.GetComponent<EnemyVision>();
            vision.VisionDistance = RrPlugin.VisionDistance.Value;
            vision.VisionDistanceClose = 3.5f;
            vision.VisionDistanceCloseCrouch = 1.8f;

            var investigate = controller.GetComponent<EnemyStateInvestigate>();
            investigate.rangeMultiplier = RrPlugin.HearingMultiplier.Value;

            // ---- his model ----
            var visual = UnityEngine.Object.Instantiate(RrPlugin.Bundle.LoadAsset<GameObject>("RrVisual"), visuals);
            visual.name = "Rr";
            // Offsets the lifted Visuals transform so the model's origin sits on the floor.
            visual.transform.localPosition = new Vector3(0f, -HalfHeight, 0f);
            visual.transform.localRotation = Quaternion.identity;

            // Hurt-flash proxy
            var proxy = new GameObject("Hurt Flash Proxy");
            // A renderer with no mesh, using the base material with shadows off, placed under
            // Mesh; RrVisuals receives it as flashProxy.
            proxy.transform.SetParent(meshRoot, false);
            proxy.AddComponent<MeshFilter>();
            var proxyRenderer = proxy.AddComponent<MeshRenderer>();
            proxyRenderer.sharedMaterial = baseMaterial;
            proxyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var rrVisuals = visuals.gameObject.AddComponent<RrVisuals>();
            rrVisuals.followTarget = rigidbody;
            rrVisuals.enemy = enemy;
            rrVisuals.ai = ai;
            rrVisuals.flashProxy = proxyRenderer;
            rrVisuals.footstepSound = MakeSound(new[] { "rr_step1", "rr_step2", "rr_step3" }, 0.6f, 0.08f);
            rrVisuals.neckSound = MakeSound("rr_neck_stretch", 0.9f, 0.08f);
            rrVisuals.snapSound = MakeSound("rr_bite", 0.9f, 0.08f);
            rrVisuals.chargeSound = MakeSound("rr_laser_charge", 0.9f, 0.02f);
            // Stored as a raw clip rather than a Sound; it is null if the bundle lacks it.
            rrVisuals.laserLoopClip = Clips.TryGetValue("rr_laser_fire", out var laserClip) ? laserClip : null;
            // RrAI and RrVisuals hold references to each other.
            ai.visuals = rrVisuals;

            // Runs last, on the model instantiated above; renderers added elsewhere are not
            // converted.
            ConvertMaterials(visual, baseMaterial);

            return prefab;
        }

        /// <summary>
        /// Replaces every material on the model with a copy of the base enemy's
        /// material, so it renders with the game's own enemy shader. The source
        /// material's texture (or its colour), metallic and smoothness are carried
        /// over; emission is turned off, normals are flat and the colour overlay
        /// amount is zeroed.
        /// </summary>
        private static void ConvertMaterials(GameObject model, Material baseMaterial)
        {
            // Both early exits leave the bundle's original materials in place.
            if (!baseMaterial)
            {
                RrPlugin.Log.LogWarning("No base material found; keeping Standard shader.");
                return;
            }

            var baseShader = baseMaterial.shader;
            var texProps = baseMaterial.GetTexturePropertyNames();
            // _AlbedoTexture is preferred over _MainTex; if neither exists the shader counts as
            // incompatible.
            string mainTexProp = texProps.Contains("_AlbedoTexture") ? "_AlbedoTexture"
                : (texProps.Contains("_MainTex") ? "_MainTex" : null);
            if (!baseMaterial.HasProperty("_ColorOverlay") || mainTexProp == null)
            {
                RrPlugin.Log.LogWarning($"Base enemy shader '{baseShader.name}' is not compatible; keeping Standard shader.");
                return;
            }

            var black = SolidTexture(Color.black, linear: true);
            // Each distinct source material is converted only once and shared by every slot that
            // uses it; cache.Count is the number logged at the end.
            var cache = new System.Collections.Generic.Dictionary<Material, Material>();

            foreach (var smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The sharedMaterials getter returns a copy, so the edited array has to be
                // assigned back after the loop.
                var mats = smr.sharedMaterials;
                for (var i = 0; i < mats.Length; i++)
                {
                    var source = mats[i];
                    if (!source) continue;
                    if (!cache.TryGetValue(source, out var converted))
                    {
                        converted = new Material(baseMaterial);
                        converted.name = source.name;
                        cache[source] = converted;

                        // Defaults of 0.2 smoothness and 0 metallic apply when the source shader
                        // lacks those properties.
                        float gloss = source.HasProperty("_Glossiness") ? source.GetFloat("_Glossiness") : 0.2f;
                        float metallic = source.HasProperty("_Metallic") ? source.GetFloat("_Metallic") : 0f;
                        var sourceTex = source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null;
                        foreach (var prop in texProps)
                        {
                            if (prop == mainTexProp)
                            {
                                // With no source texture, the albedo becomes a 4x4 sRGB fill of
                                // the source colour.
                                converted.SetTexture(prop, sourceTex
                                    ? sourceTex
                                    : SolidTexture(source.color, linear: false));
                            }
                            else if (prop.Contains("Emission"))
                                converted.SetTexture(prop, black);
                            else if (prop.Contains("Metallic"))
                                converted.SetTexture(prop, SolidTexture(new Color(metallic, metallic, metallic), true));
                            else if (prop.Contains("Smoothness"))
                                converted.SetTexture(prop, SolidTexture(new Color(gloss, gloss, gloss), true));
                            else if (prop.Contains("Normal"))
                                converted.SetTexture(prop, Texture2D.normalTexture);
                            else
                                continue;
                            // Tiling and offset copied from the base material are reset only for
                            // slots set above; unmatched slots keep the base values through the
                            // continue.
                            converted.SetTextureScale(prop, Vector2.one);
                            converted.SetTextureOffset(prop, Vector2.zero);
                        }
                        // Only colour properties are touched: emission colours go black, albedo
                        // colours go white so the texture shows unchanged, and the overlay colour
                        // is skipped.
                        for (var p = 0; p < baseShader.GetPropertyCount(); p++)
                        {
                            if (baseShader.GetPropertyType(p) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
                            var name = baseShader.GetPropertyName(p);
                            if (name == "_ColorOverlay") continue;
                            if (name.Contains("Emission")) converted.SetColor(name, Color.black);
                            else if (name.Contains("Albedo") || name == "_Color") converted.SetColor(name, Color.white);
                        }
                        // Zeroing the overlay amount stops the base material's colour overlay from
                        // tinting the model.
                        if (converted.HasProperty("_ColorOverlayAmount")) converted.SetFloat("_ColorOverlayAmount", 0f);
                    }
                    mats[i] = converted;
                }
                smr.sharedMaterials = mats;
            }

            RrPlugin.Log.LogInfo($"Converted {cache.Count} materials to the game's enemy shader.");
        }

        /// <summary>4x4 solid fill texture.</summary>
        private static Texture2D SolidTexture(Color c, bool linear)
        {
            // Linear is true for data maps such as metallic, smoothness and black emission, and
            // false for the albedo colour fill.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false, linear);
            // Named from the colour's hex, so black gives "Rr_000000".
            tex.name = "Rr_" + ColorUtility.ToHtmlStringRGB(c);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.SetPixels(Enumerable.Repeat(c, 16).ToArray());
            // Uploads the texture without mipmaps and marks it no longer readable, releasing the
            // CPU-side pixel copy.
            tex.Apply(false, true);
            return tex;
        }
    }
}
