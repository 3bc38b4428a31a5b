// The start: plays the mod loader's and the game's part (wakes objects, fires rays, runs frames).
using System;
using System.Linq;
using BoplFixedMath;
using HarmonyLib;
using MyFirstBoplMod_invisi_ray;
using UnityEngine;

// A player's body part that knows its player's id.
public class PlayerBody : MonoBehaviour, IPlayerIdHolder
{
    /// <summary>
    /// Main sets this to 1, the Id of the first Player it adds to PlayerHandler, so the hit body
    /// can be matched to that player.
    /// </summary>
    public int playerId;
    public int GetPlayerId() => playerId;
}

public static class Scene
{
    /// <summary>
    /// Every sprite, line and particle system starts in this colour, so any later difference shows
    /// the mod's work and the final check can compare against it.
    /// </summary>
    public static readonly Color GameColor = new Color(0.2f, 0.8f, 0.3f, 1f);

    // The mod loader puts the plugin on a GameObject and the engine wakes it.
    public static void LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>().gameObject.SendMessage("Awake");

    // Ray abilities as the game's menu holds them, in the game's colours.
    public static NamedSpriteList AbilityList(params string[] names)
    {
        var list = new NamedSpriteList();
        foreach (string name in names)
        {
            var go = new GameObject(name);
            go.AddComponent<Ability>().Cooldown = (Fix)8L;
            var ray = go.AddComponent<ShootScaleChange>();
            // The prefabs get no parent, so they stay outside the ability's hierarchy; among what
            // this loop builds, the only system under the ability object is the one added at its
            // end, which Main and the tests read as [0].
            ray.RaycastParticlePrefab = Particles(null);
            Particles(ray.RaycastParticlePrefab.transform);
            ray.RaycastParticleHitPrefab = Particles(null);
            var line = go.AddComponent<LineRenderer>();
            line.startColor = line.endColor = GameColor;
            Particles(go.transform);
            // The sprite stays null here; Main reads a texture only from the last entry, which the
            // menu adds.
            list.sprites.Add(new NamedSprite(name, null, go, true));
        }
        return list;
    }

    static ParticleSystem Particles(Transform parent)
    {
        var ps = new GameObject("Particles").AddComponent<ParticleSystem>();
        var main = ps.main;
        main.startColor = GameColor;
        ps.transform.SetParent(parent);
        return ps;
    }

    // The menu wakes a grid over its ability list.
    public static void WakeGrid(NamedSpriteList list)
    {
        var grid = new GameObject("AbilityGrid").AddComponent<AbilityGrid>();
        // abilityIcons is private, so it is set through Harmony's Traverse; the grid must have its
        // list before Awake runs, since Awake walks it.
        Traverse.Create(grid).Field("abilityIcons").SetValue(list);
        // SendMessage calls Awake by reflection, so a Harmony prefix on AbilityGrid.Awake runs as
        // it would in the game.
        grid.gameObject.SendMessage("Awake");
    }

    // Something a ray can hit: a FixTransform and a sprite.
    public static GameObject Target(string name, Transform parent = null)
    {
        var go = new GameObject(name);
        go.AddComponent<FixTransform>();
        go.AddComponent<SpriteRenderer>().color = GameColor;
        go.transform.SetParent(parent);
        return go;
    }

    // A shot of the ability's ray that hits the target on the given layer; answers hasFired.
    public static bool Fire(NamedSprite ability, GameObject target, string layer)
    {
        var hit = new RaycastInformation { layer = LayerMask.NameToLayer(layer), pp = new PhysicsParent { fixTrans = target.GetComponent<FixTransform>() } };
        bool hasFired = false;
        // The stub's ApplyScaleChange never writes hasFired, so a true result can only come from a
        // prefix on it; firepoint, direction and playerId are passed as defaults and zero.
        ability.associatedGameObject.GetComponent<ShootScaleChange>().ApplyScaleChange(hit, default, default, ref hasFired, 0);
        return hasFired;
    }
}

public static class Program
{
    public static void Main()
    {
        Console.WriteLine("== Load");
        Scene.LoadPlugin();

        Console.WriteLine("== Menu");
        var noGrow = Scene.AbilityList("Dash", "Rock");
        Scene.WakeGrid(noGrow);
        Console.WriteLine($"without a grow ability: {string.Join(", ", noGrow.sprites.Select(s => s.name))}");
        var list = Scene.AbilityList("Dash", "Grow", "Rock");
        Scene.WakeGrid(list);
        Console.WriteLine($"entries: {string.Join(", ", list.sprites.Select(s => s.name))}");
        // Index 1 is the Grow entry, the donor; the Invisi-Ray is expected last.
        NamedSprite donor = list.sprites[1], invisi = list.sprites.Last();
        GameObject ability = invisi.associatedGameObject;
        ShootScaleChange ray = ability.GetComponent<ShootScaleChange>(), donorRay = donor.associatedGameObject.GetComponent<ShootScaleChange>();
        var line = ability.GetComponent<LineRenderer>();
        Console.WriteLine($"{ability.name}: cooldown {(float)ability.GetComponent<Ability>().Cooldown}, ShootInvisiRay {ability.GetComponent<ShootInvisiRay>() != null}, icon {invisi.sprite.texture.width}x{invisi.sprite.texture.height}");
        Console.WriteLine($"line {line.startColor} to {line.endColor}, particles {ability.GetComponentsInChildren<ParticleSystem>()[0].main.startColor}");
        Console.WriteLine($"ray prefab {Prefab(ray.RaycastParticlePrefab, donorRay.RaycastParticlePrefab)}, its child playing {ray.RaycastParticlePrefab.transform.GetChild(0).GetComponent<ParticleSystem>().isPlaying}; hit prefab {Prefab(ray.RaycastParticleHitPrefab, donorRay.RaycastParticleHitPrefab)}");
        Console.WriteLine($"donor kept: line {donor.associatedGameObject.GetComponent<LineRenderer>().startColor}, ray prefab {donorRay.RaycastParticlePrefab.main.startColor}");
        // Waking the same list again should leave three entries, not add a second Invisi-Ray.
        Scene.WakeGrid(list);
        Console.WriteLine($"after another wake: {list.sprites.Count} entries");

        Console.WriteLine("== Fire");
        // PlayerHandler is a static singleton, so these players stay for the rest of the run; Ids
        // 1 and 2 match the body and the slime.
        PlayerHandler.Get().players.AddRange(new[] { new Player { Id = 1 }, new Player { Id = 2 } });
        var knight = Scene.Target("Knight");
        // Body is Knight's child; the tests expect the cloak for a hit on Body to sit on Knight,
        // not on Body.
        var body = Scene.Target("Body", knight.transform);
        body.AddComponent<PlayerBody>().playerId = 1;
        var slime = Scene.Target("Slime");
        slime.AddComponent<SlimeController>().playerId = 2;
        Scene.Target("Eyes", slime.transform);
        GameObject wall = Scene.Target("Wall"), crate = Scene.Target("Crate"), water = Scene.Target("Water");
        Shoot(invisi, body, "Player");
        Shoot(invisi, slime, "Player");
        Shoot(invisi, wall, "wall");
        Shoot(invisi, crate, "Default");
        Shoot(invisi, water, "Water");
        Shoot(donor, Scene.Target("Box"), "Default");

        Console.WriteLine("== Cloak");
        GameObject[] scene = { knight, slime, wall, crate, water };
        // At 0.05 s a frame, frame n stands for n × 0.05 s: frame 7 is 0.35 s and frame 93 is 4.65
        // s, where the tests expect the wall's 5 s cloak with its 0.7 s fade at half alpha on the
        // way out and back in.
        Time.deltaTime = 0.05f;
        // The loop ends only once no root object in the scene holds a cloak, that is, once every
        // cloak has removed itself.
        for (int frame = 1; scene.Any(g => g.GetComponent<InvisibilityCloak>() != null); frame++)
        {
            foreach (GameObject go in scene) go.SendMessage("LateUpdate");
            if (new[] { 1, 7, 40, 79, 93, 199 }.Contains(frame)) Show($"{frame * 0.05f:F2} s", scene);
        }
        Show("after", scene);
        Console.WriteLine($"colours back: {scene.SelectMany(g => g.GetComponentsInChildren<SpriteRenderer>()).All(sr => sr.color.Equals(Scene.GameColor))}");
    }

    /// <summary>
    /// != here compares references, so true means the Invisi-Ray got its own prefab instead of
    /// sharing the donor's.
    /// </summary>
    static string Prefab(ParticleSystem copy, ParticleSystem original) => $"copy {copy != original}, playing {copy.isPlaying}, {copy.main.startColor}";

    static void Shoot(NamedSprite ability, GameObject target, string layer)
    {
        bool hasFired = Scene.Fire(ability, target, layer);
        var cloak = target.GetComponentInParent<InvisibilityCloak>();
        // Every target starts at scale 1 and the stub's scale change doubles it, so x above 1
        // means the game's method body ran.
        Console.WriteLine($"{ability.name} at {target.name} ({layer}): hasFired {hasFired}, game's scale change ran {target.transform.localScale.x > 1}, " +
            (cloak == null ? "no cloak" : $"cloak on {cloak.gameObject.name} for {cloak.duration} s, fade {cloak.fadeTime} s"));
    }

    static void Show(string when, GameObject[] scene) =>
        Console.WriteLine($"{when}: " + string.Join(", ", scene.SelectMany(g => g.GetComponentsInChildren<SpriteRenderer>()).Select(sr => $"{sr.gameObject.name} {sr.color.a:F2}")) +
            "; " + string.Join(", ", PlayerHandler.Get().players.Select(p => $"player {p.Id} invisible {p.isInvisible}")));
}
