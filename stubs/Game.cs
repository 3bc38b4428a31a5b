// Stand-in for the game's assemblies: fixed-point numbers, the ability menu, the scale-change ray, players.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

namespace BoplFixedMath
{
    public struct Fix
    {
        long raw;
        public static readonly Fix Zero;
        public static explicit operator Fix(long value) => new Fix { raw = value << 32 };
        public static explicit operator float(Fix value) => value.raw / 4294967296f;
    }

    public struct Vec2
    {
        public Fix x, y;
        public static explicit operator Vector2(Vec2 v) => new Vector2((float)v.x, (float)v.y);
    }
}

public struct NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
    public bool isAbility;

    public NamedSprite(string name, Sprite sprite, GameObject associatedGameObject, bool isAbility)
    {
        this.name = name; this.sprite = sprite; this.associatedGameObject = associatedGameObject; this.isAbility = isAbility;
    }
}

public class NamedSpriteList
{
    public List<NamedSprite> sprites = new List<NamedSprite>();
}

// Lays out an entry (a child object) for each ability in its list when it wakes.
public class AbilityGrid : MonoBehaviour
{
    private NamedSpriteList abilityIcons;

    private void Awake()
    {
        foreach (NamedSprite ns in abilityIcons.sprites)
            new GameObject(ns.name).transform.SetParent(transform);
    }
}

public interface IPlayerIdHolder
{
    int GetPlayerId();
}

public class Ability : MonoBehaviour
{
    public Fix Cooldown;
    public int playerId;
    public int GetPlayerId() => playerId;
    public virtual void Init() { }
    public virtual void UpdateSim(Fix dt) { }
}

public class SlimeController : MonoBehaviour
{
    public int playerId;
    public int GetPlayerId() => playerId;
}

public class FixTransform : MonoBehaviour { }

public class PhysicsParent
{
    public FixTransform fixTrans;
}

public struct RaycastInformation
{
    public int layer;
    public Fix nearDist;
    public PhysicsParent pp;
}

public class ShootScaleChange : MonoBehaviour
{
    public ParticleSystem RaycastParticlePrefab, RaycastParticleHitPrefab;

    public void spawnRayCastEffect(Vector2 start, Vector2 direction, float distance, bool didHit, bool reflected)
    {
        Object.Instantiate(RaycastParticlePrefab);
        if (didHit) Object.Instantiate(RaycastParticleHitPrefab);
    }

    // The game's own effect of the ray: what was hit doubles in size.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyScaleChange(RaycastInformation hit, Vec2 firepoint, Vec2 direction, ref bool hasFired, int playerId)
    {
        Transform t = hit.pp.fixTrans.transform;
        t.localScale = new Vector3(t.localScale.x * 2, t.localScale.y * 2, t.localScale.z);
    }
}

public class Player
{
    public int Id;
    public bool isInvisible;
    public Fix timeSpentInvisible;
}

public class PlayerHandler
{
    static readonly PlayerHandler instance = new PlayerHandler();
    public readonly List<Player> players = new List<Player>();
    public static PlayerHandler Get() => instance;
    public Player GetPlayer(int id) => players.Find(p => p.Id == id);
}
