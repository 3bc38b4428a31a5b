// A test a job, joined as the game joins the mod (example/'s Scene), then the rules they rest on.
using System;
using System.IO;
using System.Linq;
using BoplFixedMath;
using HarmonyLib;
using MyFirstBoplMod_invisi_ray;
using UnityEngine;
using Xunit;

// Patches and the injection flag are process-wide: load once, wake a grid without a grow ability,
// then one with it twice.
public class Game
{
    public readonly string Log;
    /// <summary>
    /// NoGrow has no grow entry; in List the tests expect "Big Grow" to serve as the donor, as
    /// "Grow" does in the example.
    /// </summary>
    public readonly NamedSpriteList NoGrow = Scene.AbilityList("Dash"), List = Scene.AbilityList("Dash", "Big Grow");
    public NamedSprite Donor => List.sprites[1];
    public NamedSprite InvisiRay => List.sprites.Last();

    public Game()
    {
        var log = new StringWriter();
        // SetOut redirects Console for the whole process and is never undone, so later output also
        // goes to this writer.
        Console.SetOut(log);
        Scene.LoadPlugin();
        Log = log.ToString();
        Scene.WakeGrid(NoGrow);
        Scene.WakeGrid(List);
        Scene.WakeGrid(List);
        // Players 1 to 4 serve the player tests: 1 the knight, 2 the fading body, 3 the slime, 4
        // the ability on its arm.
        for (int id = 1; id <= 4; id++) PlayerHandler.Get().players.Add(new Player { Id = id });
    }
}

/// <summary>
/// xUnit builds one Game for this class, so all its tests share one menu and player list.
/// </summary>
public class InvisiRayTests : IClassFixture<Game>
{
    static readonly Color Dark = new Color(0.15f, 0.15f, 0.15f, 1f);
    readonly Game game;

    public InvisiRayTests(Game game) { this.game = game; }

    /// <summary>
    /// deltaTime is static, so each call sets it; the loop stops once the cloak has gone, and the
    /// default 1000 frames only bounds that wait.
    /// </summary>
    static void RunFrames(GameObject go, float deltaTime, int frames = 1000)
    {
        Time.deltaTime = deltaTime;
        for (int i = 0; i < frames && go.GetComponent<InvisibilityCloak>() != null; i++) go.SendMessage("LateUpdate");
    }

    [Fact]
    public void Load_logs_twice_and_patches_both_methods()
    {
        // The stub logger writes "[Info   :" plus the BepInPlugin Name, so these lines also fix
        // the plugin's name as Invisi-Ray Mod.
        Assert.Contains("[Info   :Invisi-Ray Mod] Dedicated Invisi-Ray Mod loading...", game.Log);
        Assert.Contains("[Info   :Invisi-Ray Mod] Invisi-Ray completely loaded!", game.Log);
        // GetPatchInfo reads Harmony's process-wide patch registry, so the patches must already be
        // applied by the load.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(AbilityGrid), "Awake")).Prefixes, p => p.PatchMethod.DeclaringType == typeof(MenuInjectionPatch));
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(ShootScaleChange), "ApplyScaleChange")).Prefixes, p => p.PatchMethod.DeclaringType == typeof(InvisiRayHitPatch));
    }

    [Fact]
    public void Menu_appends_one_InvisiRay_cloned_from_the_grow_ability()
    {
        GameObject invisi = game.InvisiRay.associatedGameObject;
        Assert.Equal(new[] { "Dash" }, game.NoGrow.sprites.Select(s => s.name));
        Assert.Equal(new[] { "Dash", "Big Grow", "Invisi-Ray" }, game.List.sprites.Select(s => s.name));
        Assert.Equal("Invisi-Ray", invisi.name);
        Assert.Equal(4f, (float)invisi.GetComponent<Ability>().Cooldown);
        Assert.NotNull(invisi.GetComponent<ShootInvisiRay>());
        Assert.Equal(new Rect(0, 0, 16, 16), game.InvisiRay.sprite.rect);
    }

    [Fact]
    public void Menu_darkens_stopped_copies_and_leaves_the_donor_alone()
    {
        GameObject donor = game.Donor.associatedGameObject, invisi = game.InvisiRay.associatedGameObject;
        Assert.Equal(Dark, invisi.GetComponent<LineRenderer>().endColor);
        Assert.Equal(Dark, invisi.GetComponentsInChildren<ParticleSystem>()[0].main.startColor);
        Assert.Equal(Scene.GameColor, donor.GetComponent<LineRenderer>().endColor);
        Assert.Equal(Scene.GameColor, donor.GetComponentsInChildren<ParticleSystem>()[0].main.startColor);
        ShootScaleChange ray = invisi.GetComponent<ShootScaleChange>(), donorRay = donor.GetComponent<ShootScaleChange>();
        ParticleSystem Center(ParticleSystem ps) => ps.transform.GetChild(0).GetComponent<ParticleSystem>();
        var pairs = new[] { (ray.RaycastParticlePrefab, donorRay.RaycastParticlePrefab), (Center(ray.RaycastParticlePrefab), Center(donorRay.RaycastParticlePrefab)), (ray.RaycastParticleHitPrefab, donorRay.RaycastParticleHitPrefab) };
        foreach (var (copy, original) in pairs)
        {
            // Each copy must be a separate object, dark and stopped; the donor's original keeps
            // GameColor and still plays, as stub systems start playing.
            Assert.NotSame(original, copy);
            Assert.Equal((Dark, false), (copy.main.startColor, copy.isPlaying));
            Assert.Equal((Scene.GameColor, true), (original.main.startColor, original.isPlaying));
        }
    }

    [Fact]
    public void Fire_at_a_player_cloaks_them_instead_of_the_scale_change()
    {
        var knight = Scene.Target("Knight");
        var body = Scene.Target("Body", knight.transform);
        body.AddComponent<PlayerBody>().playerId = 1;
        Assert.True(Scene.Fire(game.InvisiRay, body, "Player"));
        // The body was hit, yet the cloak is expected on Knight, pointing at Player 1 from
        // PlayerHandler.
        var cloak = knight.GetComponent<InvisibilityCloak>();
        Assert.Same(PlayerHandler.Get().GetPlayer(1), cloak.targetPlayer);
        Assert.Equal((4f, 0.1f), (cloak.duration, cloak.fadeTime));
        Assert.Equal(1f, body.transform.localScale.x);
    }

    [Fact]
    public void Fire_finds_the_player_by_ability_or_slime_and_cloaks_the_slime()
    {
        var slime = Scene.Target("Slime");
        slime.AddComponent<SlimeController>().playerId = 3;
        var arm = Scene.Target("Arm", slime.transform);
        arm.AddComponent<Ability>().playerId = 4;
        // Hitting the Arm must use its Ability's id 4 rather than the Slime's 3, and hitting the
        // Slime then its own 3; both hits cloak the Slime, and the second check needs its cloak to
        // point at player 3.
        foreach (var (hit, id) in new[] { (arm, 4), (slime, 3) })
        {
            Scene.Fire(game.InvisiRay, hit, "Player");
            Assert.Same(PlayerHandler.Get().GetPlayer(id), slime.GetComponent<InvisibilityCloak>().targetPlayer);
        }
    }

    /// <summary>
    /// The three terrain layers get a 5 s cloak with a 0.7 s fade, everything else 10 s with 0.1 s;
    /// each target is named after its layer.
    /// </summary>
    [Theory]
    [InlineData("wall", 5f, 0.7f)]
    [InlineData("NonLethalTerrain", 5f, 0.7f)]
    [InlineData("LethalTerrain", 5f, 0.7f)]
    [InlineData("Default", 10f, 0.1f)]
    [InlineData("Player", 10f, 0.1f)] // on the player layer but with no player id: an object
    public void Fire_times_the_cloak_of_an_object_by_its_layer(string layer, float duration, float fadeTime)
    {
        var target = Scene.Target(layer);
        Assert.True(Scene.Fire(game.InvisiRay, target, layer));
        var cloak = target.GetComponent<InvisibilityCloak>();
        Assert.Null(cloak.targetPlayer);
        Assert.Equal((duration, fadeTime), (cloak.duration, cloak.fadeTime));
    }

    [Fact]
    public void Fire_leaves_water_and_other_rays_to_the_game()
    {
        var water = Scene.Target("Water");
        Assert.True(Scene.Fire(game.InvisiRay, water, "Water"));
        var box = Scene.Target("Box");
        Assert.False(Scene.Fire(game.Donor, box, "Default"));
        // Both keep the stub's doubling from 1 to 2 and get no cloak, although the Invisi-Ray on
        // Water still reports hasFired true and the donor ray false.
        foreach (var go in new[] { water, box })
        {
            Assert.Equal(2f, go.transform.localScale.x);
            Assert.Null(go.GetComponent<InvisibilityCloak>());
        }
    }

    [Fact]
    public void Cloak_fades_keeps_the_player_invisible_then_restores_and_goes()
    {
        var body = Scene.Target("Body");
        body.AddComponent<PlayerBody>().playerId = 2;
        Player player = PlayerHandler.Get().GetPlayer(2);
        player.timeSpentInvisible = (Fix)3L;
        Scene.Fire(game.InvisiRay, body, "Player");
        // Two 0.5 s frames make one second, well past the 0.1 s fade-out of the 4 s player cloak,
        // so alpha must be 0.
        RunFrames(body, 0.5f, 2);
        Assert.Equal(0f, body.GetComponent<SpriteRenderer>().color.a);
        Assert.True(player.isInvisible);
        Assert.Equal(Fix.Zero, player.timeSpentInvisible);
        RunFrames(body, 0.5f);
        Assert.Equal(Scene.GameColor, body.GetComponent<SpriteRenderer>().color);
        Assert.False(player.isInvisible);
        Assert.Null(body.GetComponent<InvisibilityCloak>());
    }

    [Fact]
    public void Cloak_alpha_follows_the_fade_out_and_in()
    {
        var wall = Scene.Target("Wall");
        Scene.Fire(game.InvisiRay, wall, "wall");
        // The wall's cloak lasts 5 s with a 0.7 s fade: one 0.35 s frame is halfway out, and a 4.3
        // s frame then brings the time to 4.65 s, 0.35 s into the last 0.7 s, so alpha is 0.5
        // again.
        RunFrames(wall, 0.35f, 1);
        Assert.Equal(0.5f, wall.GetComponent<SpriteRenderer>().color.a, 3);
        RunFrames(wall, 4.3f, 1);
        Assert.Equal(0.5f, wall.GetComponent<SpriteRenderer>().color.a, 3);
    }

    [Fact]
    public void Cloak_restarts_on_a_second_hit_and_keeps_the_stored_colours()
    {
        var crate = Scene.Target("Crate");
        Scene.Fire(game.InvisiRay, crate, "Default");
        // The crate's cloak lasts 10 s; the second hit comes 2 s in and 9 more seconds make 11 s,
        // yet alpha is still 0, so the second hit restarted the timer, and the restore must still
        // give GameColor rather than the faded colour seen at that hit.
        RunFrames(crate, 1f, 2);
        Scene.Fire(game.InvisiRay, crate, "Default");
        RunFrames(crate, 1f, 9);
        Assert.Equal(0f, crate.GetComponent<SpriteRenderer>().color.a);
        RunFrames(crate, 1f);
        Assert.Equal(Scene.GameColor, crate.GetComponent<SpriteRenderer>().color);
    }

    [Fact]
    public void Cloak_skips_a_renderer_destroyed_before_the_restore()
    {
        var crate = Scene.Target("Crate");
        var label = Scene.Target("Label", crate.transform).GetComponent<SpriteRenderer>();
        Scene.Fire(game.InvisiRay, crate, "Default");
        RunFrames(crate, 1f, 1);
        // The stub's Destroy takes the renderer off its object at once; by then the 0.1 s fade has
        // left it at alpha 0, and the restore must skip it without failing.
        UnityEngine.Object.Destroy(label);
        RunFrames(crate, 1f);
        Assert.Equal(0f, label.color.a);
        Assert.Equal(Scene.GameColor, crate.GetComponent<SpriteRenderer>().color);
    }
}
