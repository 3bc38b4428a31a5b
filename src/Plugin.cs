/*
 * Adds an extra ability to the ability menu whose ray cloaks what it hits instead of applying the
 * scaling effect it is copied from. When the ability grid first wakes, a patch clones the first
 * ability whose icon name contains "grow", recolours its lines and particles dark grey, and
 * registers the clone as "Invisi-Ray" with an embedded icon. When a ShootScaleChange applies a
 * hit, a second patch handles only objects whose name contains "Invisi-Ray", so the name set
 * during injection and the name checked there must stay in step. For those objects, the patch
 * attaches or resets an InvisibilityCloak on the hit object. The cloak fades sprites out and back
 * in, flags a hit player as invisible, and then removes itself.
 */
using BepInEx;
using BepInEx.Logging;
using BoplFixedMath;
using HarmonyLib;
using System;
using System.Reflection;
using System.IO;
using UnityEngine;
using System.Collections.Generic;

namespace MyFirstBoplMod_invisi_ray
{
    [BepInPlugin("com.YourUsername.InvisiRay", "Invisi-Ray Mod", "2.1.3")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        /// <summary>
        /// PatchAll applies every HarmonyPatch-attributed class in this assembly, which here means
        /// the grid injection and the hit handling below.
        /// </summary>
        private void Awake()
        {
            Log = base.Logger;
            Log.LogInfo("Dedicated Invisi-Ray Mod loading...");
            
            var harmony = new Harmony("com.YourUsername.InvisiRay");
            harmony.PatchAll();
            
            Log.LogInfo("Invisi-Ray completely loaded!");
        }
    }

    [HarmonyPatch(typeof(AbilityGrid), "Awake")]
    public class MenuInjectionPatch
    {
        /// <summary>
        /// Set only after a successful injection, so later AbilityGrid wakes skip the prefix. If no
        /// donor is found, the flag stays false and the next wake tries again.
        /// </summary>
        private static bool hasInjected = false;

        /// <summary>
        /// Runs as a Harmony prefix before the original Awake body, so the list already holds the
        /// new entry when that body runs.
        /// </summary>
        public static void Prefix(AbilityGrid __instance)
        {
            if (hasInjected) return;

            // Traverse reads the non-public field by name. If the field is absent, the value comes
            // back null and the check below skips injection.
            NamedSpriteList abilityIcons = Traverse.Create(__instance)
                .Field("abilityIcons")
                .GetValue<NamedSpriteList>();

            if (abilityIcons != null && abilityIcons.sprites != null)
            {
                NamedSprite donorAbility = new NamedSprite();
                bool foundDonor = false;

                foreach (NamedSprite ns in abilityIcons.sprites)
                {
                    // The match is a case-insensitive substring test, and the first match in list
                    // order wins.
                    if (ns.name.ToLower().Contains("grow"))
                    {
                        donorAbility = ns;
                        foundDonor = true;
                        break; 
                    }
                }
                
                if (foundDonor)
                {
                    // The donor is cloned so the original ability stays unchanged.
                    // DontDestroyOnLoad keeps the clone alive across scene loads while the sprite
                    // list refers to it.
                    GameObject invisiRay = UnityEngine.Object.Instantiate(donorAbility.associatedGameObject);
                    UnityEngine.Object.DontDestroyOnLoad(invisiRay); 
                    invisiRay.name = "Invisi-Ray"; 
        
                    Ability abilityComponent = invisiRay.GetComponent<Ability>();
                    if (abilityComponent != null)
                    {
                        // Converts the long 4 into the game's fixed-point type.
                        abilityComponent.Cooldown = (Fix)4L;
                    }
        
                    Color invisColor = new Color(0.15f, 0.15f, 0.15f, 1f);

                    // Passing true includes inactive children, so effects that are switched off
                    // until firing are recoloured too.
                    LineRenderer[] lines = invisiRay.GetComponentsInChildren<LineRenderer>(true);
                    foreach(var line in lines)
                    {
                        line.startColor = invisColor;
                        line.endColor = invisColor;
                    }

                    ParticleSystem[] particles = invisiRay.GetComponentsInChildren<ParticleSystem>(true);
                    foreach(var ps in particles)
                    {
                        // Unity's module accessors write through to the particle system, so
                        // setting startColor on this local copy still takes effect.
                        var psMain = ps.main;
                        psMain.startColor = invisColor;
                    }
        
                    ShootScaleChange scaleScript = invisiRay.GetComponent<ShootScaleChange>();
                    if (scaleScript != null)
                    {
                        if (scaleScript.RaycastParticlePrefab != null)
                        {
                            // The effect prefabs are cloned rather than edited, so the donor keeps
                            // its colours. Each clone is stopped so it does not play while sitting
                            // in the scene.
                            ParticleSystem newPrefab = UnityEngine.Object.Instantiate(scaleScript.RaycastParticlePrefab);
                            UnityEngine.Object.DontDestroyOnLoad(newPrefab.gameObject);

                            newPrefab.Stop(); 
                            
                            var main = newPrefab.main;
                            main.startColor = invisColor;
                            
                            // Only the first child is recoloured, and only if it has a
                            // ParticleSystem.
                            if (newPrefab.transform.childCount > 0)
                            {
                                ParticleSystem center = newPrefab.transform.GetChild(0).GetComponent<ParticleSystem>();
                                if (center != null) 
                                {
                                    center.Stop();
                                    var cMain = center.main;
                                    cMain.startColor = invisColor;
                                }
                            }
                            scaleScript.RaycastParticlePrefab = newPrefab;
                        }
                        
                        if (scaleScript.RaycastParticleHitPrefab != null)
                        {
                            ParticleSystem hitPrefab = UnityEngine.Object.Instantiate(scaleScript.RaycastParticleHitPrefab);
                            UnityEngine.Object.DontDestroyOnLoad(hitPrefab.gameObject);

                            hitPrefab.Stop();

                            var hitMain = hitPrefab.main;
                            hitMain.startColor = invisColor;
                            scaleScript.RaycastParticleHitPrefab = hitPrefab;
                        }
                    }
        
                    invisiRay.AddComponent<ShootInvisiRay>();
        
                    Sprite customIcon = LoadEmbeddedIcon();
                    NamedSprite newAbility = new NamedSprite("Invisi-Ray", customIcon, invisiRay, true);
                    abilityIcons.sprites.Add(newAbility);
                    
                    hasInjected = true;
                }
            }
        }

        /// <summary>
        /// Returns null when no resource has this name, in which case the menu entry gets a null
        /// icon.
        /// </summary>
        private static Sprite LoadEmbeddedIcon()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = "MyFirstBoplMod_invisi_ray.icon.png"; 
            
            using Stream stream = assembly.GetManifestResourceStream(resourceName);
            if (stream != null)
            {
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                // LoadImage resizes the texture to the PNG's own size, so the Rect below reads
                // width and height after loading.
                Texture2D tex = new Texture2D(256, 256);
                tex.LoadImage(buffer);
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            return null;
        }
    }
    
    [HarmonyPatch(typeof(ShootScaleChange), "ApplyScaleChange")]
    public class InvisiRayHitPatch
    {
        /// <summary>
        /// Returning true lets the original ApplyScaleChange run, and returning false skips it.
        /// Contains also matches suffixed names such as Unity's "(Clone)".
        /// </summary>
        public static bool Prefix(ShootScaleChange __instance, RaycastInformation hit, Vec2 firepoint, Vec2 direction, ref bool hasFired, int playerId)
        {
            if (!__instance.gameObject.name.Contains("Invisi-Ray"))
                return true;

            // On a water hit, the shot is marked fired and the original method handles it.
            if (hit.layer == LayerMask.NameToLayer("Water"))
            {
                hasFired = true;
                return true;
            }

            __instance.spawnRayCastEffect((Vector2)firepoint, (Vector2)direction, (float)hit.nearDist, true, false);

            FixTransform fixTrans = hit.pp.fixTrans;
            if (fixTrans != null)
            {
                GameObject rawHitObj = fixTrans.gameObject;
                // The value -1 means no player was found. Only Player-layer hits are looked up,
                // trying IPlayerIdHolder, then Ability, then SlimeController.
                int targetPlayerId = -1;

                if (hit.layer == LayerMask.NameToLayer("Player"))
                {
                    IPlayerIdHolder idHolder = fixTrans.GetComponent<IPlayerIdHolder>();
                    if (idHolder != null)
                    {
                        targetPlayerId = idHolder.GetPlayerId();
                    }
                    else 
                    {
                        Ability ability = fixTrans.GetComponent<Ability>();
                        if (ability != null)
                        {
                            targetPlayerId = ability.GetPlayerId();
                        }
                        else
                        {
                            SlimeController slime = fixTrans.GetComponent<SlimeController>();
                            if (slime != null)
                            {
                                targetPlayerId = slime.GetPlayerId();
                            }
                        }
                    }
                }

                Player boplPlayer = null;
                if (targetPlayerId != -1)
                {
                    boplPlayer = PlayerHandler.Get().GetPlayer(targetPlayerId);
                }

                // For a player, the cloak goes on the enclosing SlimeController object, or else on
                // the root, so every child sprite fades together. Any other hit cloaks the hit
                // object itself.
                GameObject effectTarget = rawHitObj;
                
                if (boplPlayer != null)
                {
                    SlimeController slime = rawHitObj.GetComponentInParent<SlimeController>();
                    if (slime != null)
                    {
                        effectTarget = slime.gameObject;
                    }
                    else
                    {
                        effectTarget = rawHitObj.transform.root.gameObject;
                    }
                }

                // An existing cloak is reused and its timer reset, which restarts the effect
                // rather than stacking cloaks. Its stored colours stay from the first hit, so the
                // restore still uses the true colours.
                InvisibilityCloak invisEffect = effectTarget.GetComponent<InvisibilityCloak>();
                if (invisEffect == null)
                {
                    invisEffect = effectTarget.AddComponent<InvisibilityCloak>();
                }
                
                invisEffect.timer = 0f; 
                invisEffect.targetPlayer = boplPlayer;

                // The timings work out as follows: a player is hidden for 4 seconds with a
                // 0.1-second fade, wall or terrain for 5 seconds with a 0.7-second fade, and
                // anything else for 10 seconds with a 0.1-second fade.
                if (boplPlayer != null)
                {
                    invisEffect.duration = 4f;
                    invisEffect.fadeTime = 0.1f;
                }
                else
                {
                    if (hit.layer == LayerMask.NameToLayer("wall") || 
                        hit.layer == LayerMask.NameToLayer("NonLethalTerrain") || 
                        hit.layer == LayerMask.NameToLayer("LethalTerrain"))
                    {
                        invisEffect.duration = 5f;
                        invisEffect.fadeTime = 0.7f;
                    }
                    else
                    {
                        invisEffect.duration = 10f;
                        invisEffect.fadeTime = 0.1f;
                    }
                }
            }

            // Every hit handled here ends the shot and skips the original method.
            hasFired = true;
            return false;
        }
    }

    /// <summary>
    /// Both overrides are empty, so this component adds no behaviour of its own at init or on each
    /// simulation step.
    /// </summary>
    public class ShootInvisiRay : Ability
    {
        public override void Init() { }
        public override void UpdateSim(Fix dt) { }
    }

    public class InvisibilityCloak : MonoBehaviour
    {
        /// <summary>
        /// The timer counts real frame time in seconds from Time.deltaTime, not the fixed-point
        /// simulation step.
        /// </summary>
        public float timer = 0f;
        public float duration = 5f;
        public float fadeTime = 0.7f; 
        public Player targetPlayer; 

        /// <summary>
        /// Records each renderer's colour the first time it is seen. Alpha is rebuilt from this
        /// colour every frame, and the colour is restored at the end.
        /// </summary>
        private Dictionary<SpriteRenderer, Color> originalColors = new Dictionary<SpriteRenderer, Color>();

        private void LateUpdate()
        {
            timer += Time.deltaTime;
            bool shouldBeInvis = timer < duration;

            if (targetPlayer != null)
            {
                targetPlayer.isInvisible = shouldBeInvis;
                // Held at zero on every frame the cloak is active.
                targetPlayer.timeSpentInvisible = Fix.Zero; 
            }

            // With duration 5 and fadeTime 0.7, a timer of 0.35 gives alpha 0.5. A timer of 4.65
            // gives fadeInElapsed 0.35, which is also alpha 0.5. Between those two points, alpha
            // stays at 0.
            float currentAlpha = 1f;
            if (timer < fadeTime)
            {
                currentAlpha = Mathf.Lerp(1f, 0f, timer / fadeTime);
            }
            else if (timer > (duration - fadeTime))
            {
                float fadeInElapsed = timer - (duration - fadeTime);
                currentAlpha = Mathf.Lerp(0f, 1f, fadeInElapsed / fadeTime);
            }
            else
            {
                currentAlpha = 0f;
            }

            // Renderers are fetched again each frame, so children that appear mid-effect also
            // fade. Inactive renderers are included.
            SpriteRenderer[] childRenderers = GetComponentsInChildren<SpriteRenderer>(true);
            foreach (SpriteRenderer sr in childRenderers)
            {
                if (sr == null) continue;

                if (!originalColors.ContainsKey(sr))
                {
                    originalColors[sr] = sr.color;
                }

                Color c = originalColors[sr];
                // Using the stored colour instead of sr.color keeps RGB fixed and stops alpha from
                // compounding over frames.
                sr.color = new Color(c.r, c.g, c.b, currentAlpha);
            }

            // The player's flag was cleared earlier this frame. Here, the original colours are
            // restored and the component removes itself, so the next hit adds a fresh cloak.
            if (!shouldBeInvis)
            {
                foreach (var kvp in originalColors)
                {
                    if (kvp.Key != null)
                    {
                        kvp.Key.color = kvp.Value;
                    }
                }
                Destroy(this);
            }
        }
    }
}
