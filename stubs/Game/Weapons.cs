// Stand-in for the game's weapons (the game's global types): weapon handler, ranged and melee weapons, projectiles and explosions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

/// <summary>Holds the unit's weapons and fires them at its target.</summary>
public class WeaponHandler : MonoBehaviour
{
    public enum ForceWeapon { NONE, RIGHT, LEFT }
    public DataHandler data;
    public Weapon rightWeapon;
    public Weapon leftWeapon;

    public bool HasRangedWeapon => rightWeapon is RangeWeapon || leftWeapon is RangeWeapon;
    public float MaxRange => Mathf.Max(rightWeapon != null ? rightWeapon.maxRange : 0f, leftWeapon != null ? leftWeapon.maxRange : 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack(Vector3 position, Rigidbody target, Vector3 forcedDirection, ForceWeapon which = ForceWeapon.NONE)
    {
        if (data == null || data.Dead) return;
        if (rightWeapon != null && rightWeapon.isActiveAndEnabled && which != ForceWeapon.LEFT) rightWeapon.Attack(position, target, forcedDirection);
        if (leftWeapon != null && leftWeapon.isActiveAndEnabled && which != ForceWeapon.RIGHT) leftWeapon.Attack(position, target, forcedDirection);
    }
}

/// <summary>A held weapon: range, cooldown and the unit it belongs to.</summary>
public abstract class Weapon : MonoBehaviour
{
    public DataHandler connectedData;
    public float maxRange = 2f;
    public float internalCooldown = 1f;
    public float damage = 20f;
    public bool startOnCooldown;
    protected float cooldownUntil;

    protected virtual void Start() { if (startOnCooldown) cooldownUntil = Time.time + internalCooldown; }

    public bool IsOnCooldown() => Time.time < cooldownUntil;
    public abstract bool Attack(Vector3 position, Rigidbody target, Vector3 forcedDirection);
}

/// <summary>Fires its projectile prefab from the shoot position after a short delay.</summary>
public class RangeWeapon : Weapon
{
    public GameObject ObjectToSpawn;
    public int magSize = 1;
    public float spread = 1f;
    public float spawnDelay = 0.05f;
    public float reloadTime = 2f;
    public float projectileSpeed = 80f;
    public int numberOfObjects = 1;
    public float recoil;
    public Transform shootPosition;
    int shotsLeft = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Attack(Vector3 position, Rigidbody target, Vector3 forcedDirection)
    {
        if (IsOnCooldown() || ObjectToSpawn == null) return false;
        if (shotsLeft < 0) shotsLeft = Mathf.Max(1, magSize);
        shotsLeft--;
        cooldownUntil = Time.time + (shotsLeft <= 0 ? Mathf.Max(internalCooldown, reloadTime) : internalCooldown);
        if (shotsLeft <= 0) shotsLeft = Mathf.Max(1, magSize);
        Vector3 direction = forcedDirection.sqrMagnitude > 0f ? forcedDirection : position - Muzzle().position;
        StartCoroutine(DelayShoot(direction, target, position));
        return true;
    }

    Transform Muzzle()
    {
        if (shootPosition == null)
        {
            ShootPosition marker = GetComponentInChildren<ShootPosition>(true);
            shootPosition = marker != null ? marker.transform : transform;
        }
        return shootPosition;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DelayShoot(Vector3 direction, Rigidbody target, Vector3 position)
    {
        yield return new WaitForSeconds(spawnDelay);
        if (connectedData == null || connectedData.Dead) yield break;
        Transform muzzle = Muzzle();
        if (target != null) direction = target.worldCenterOfMass - muzzle.position;
        for (int i = 0; i < Mathf.Max(1, numberOfObjects); i++)
        {
            GameObject projectile = Instantiate(ObjectToSpawn, muzzle.position, Quaternion.LookRotation(direction));
            projectile.SetActive(true);
            SetProjectileStats(projectile, direction, spread, target);
        }
        if (recoil > 0f && connectedData.mainRig != null && !connectedData.mainRig.isKinematic)
            connectedData.mainRig.AddForce(-direction.normalized * recoil, ForceMode.VelocityChange);
    }

    /// <summary>Gives the projectile its owner, damage and spread velocity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetProjectileStats(GameObject projectile, Vector3 direction, float spreadDegrees, Rigidbody target)
    {
        Vector3 dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-spreadDegrees, spreadDegrees), Vector3.up) *
                      Quaternion.AngleAxis(UnityEngine.Random.Range(-spreadDegrees, spreadDegrees) * 0.5f, Vector3.right) * direction.normalized;
        projectile.transform.rotation = Quaternion.LookRotation(dir);
        MoveTransform move = projectile.GetComponent<MoveTransform>();
        if (move != null) move.velocity = dir * projectileSpeed;
        ProjectileHit hit = projectile.GetComponent<ProjectileHit>();
        if (hit != null) hit.owner = connectedData != null ? connectedData.unit : null;
        TeamHolder team = projectile.GetComponent<TeamHolder>() ?? projectile.AddComponent<TeamHolder>();
        team.team = connectedData != null && connectedData.unit != null ? connectedData.unit.Team : Team.Red;
    }
}

/// <summary>Strikes what stands within reach.</summary>
public class MeleeWeapon : Weapon
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Attack(Vector3 position, Rigidbody target, Vector3 forcedDirection)
    {
        if (IsOnCooldown() || target == null) return false;
        cooldownUntil = Time.time + internalCooldown;
        Vector3 from = connectedData != null && connectedData.mainRig != null ? connectedData.mainRig.position : transform.position;
        if (Vector3.Distance(from, target.position) > maxRange + 0.6f) return false;
        Damagable victim = target.GetComponentInParent<Damagable>();
        victim?.TakeDamage(damage, target.position - from, connectedData != null ? connectedData.unit : null, DamageType.Melee);
        return true;
    }
}

/// <summary>Marks the hand that holds a weapon.</summary>
public class HandRight : MonoBehaviour { }

/// <summary>Marks a weapon's muzzle.</summary>
public class ShootPosition : MonoBehaviour { }

public class TeamHolder : MonoBehaviour
{
    public Team team;
}

[Serializable]
public class HoldableDataInstance
{
    public Vector3 forwardRotation = Vector3.forward;
    public Vector3 upRotation = Vector3.up;
}

[Serializable]
public class PidData
{
    public float extraUpPerMeter;
}

/// <summary>How a weapon is held.</summary>
public class Holdable : MonoBehaviour
{
    public PidData pidData = new PidData();
    public HoldableDataInstance holdableData = new HoldableDataInstance();
}

/// <summary>A pose that a holdable takes while walking, aiming or shooting.</summary>
public class HoldingAnimation : MonoBehaviour
{
    public bool animateRotation = true;
    public HoldableDataInstance animationHoldingData = new HoldableDataInstance();
}

/// <summary>Moves a projectile by its velocity and gravity.</summary>
public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;
    public float gravity = 1f;
    void Update()
    {
        velocity += Physics.gravity * gravity * Time.deltaTime;
        GetComponent<ProjectileHit>()?.Step(velocity * Time.deltaTime);
    }
}

/// <summary>The layers a projectile's path can hit.</summary>
public class RaycastTrail : MonoBehaviour
{
    public LayerMask mask = Physics.DefaultRaycastLayers;
}

/// <summary>A projectile's hit: the first solid collider along its path takes the damage, then it is gone; triggers it passes through get OnTriggerEnter with its collider.</summary>
public class ProjectileHit : MonoBehaviour
{
    public float damage = 20f;
    public float lifetime = 4f;
    public Unit owner;
    float born = -1f;

    internal void Step(Vector3 delta)
    {
        if (born < 0f) born = Time.time;
        float length = delta.magnitude;
        if (length > 1e-5f)
            foreach (RaycastHit hit in Physics.RaycastAll(transform.position, delta, length, GetComponent<RaycastTrail>()?.mask ?? Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
            {
                if (hit.collider.transform.IsChildOf(transform)) continue;
                if (hit.collider.isTrigger)
                {
                    Collider own = GetComponent<Collider>();
                    if (own == null) continue;
                    // Unity itself raises OnTriggerEnter during its physics step, and only when at
                    // least one of the two objects has a Rigidbody. This stub sends the message at
                    // once, inside the projectile's Update, with no Rigidbody check. Hit does the
                    // same.
                    hit.collider.gameObject.SendMessage("OnTriggerEnter", own);
                    Rigidbody body = hit.collider.attachedRigidbody;
                    if (body != null && body.gameObject != hit.collider.gameObject) body.gameObject.SendMessage("OnTriggerEnter", own);
                    continue;
                }
                Unit unit = hit.collider.GetComponentInParent<Unit>();
                // A projectile passes through its own side's units.
                TeamHolder side = GetComponent<TeamHolder>();
                if (unit != null && (unit == owner || unit.Dead || (side != null && unit.Team == side.team))) continue;
                transform.position = hit.point;
                Hit(hit, delta);
                return;
            }
        transform.position += delta;
        if (length > 1e-5f) transform.rotation = Quaternion.LookRotation(delta);
        if (Time.time - born > lifetime || transform.position.y < -5f) Destroy(gameObject);
    }

    void Hit(RaycastHit hit, Vector3 direction)
    {
        // The projectile's trigger collider touches what it hit: both sides get the contact, as in Unity.
        Collider own = GetComponent<Collider>();
        if (own != null)
        {
            gameObject.SendMessage("OnTriggerEnter", hit.collider);
            hit.collider.gameObject.SendMessage("OnTriggerEnter", own);
        }
        Damagable victim = hit.collider.GetComponentInParent<Damagable>();
        if (victim != null) victim.TakeDamage(damage, direction, owner, DamageType.Bullet);
        gameObject.SendMessage("OnProjectileHit", hit);
        Destroy(gameObject);
    }
}

/// <summary>A blast: damage falling off with distance, and a push; an owned blast spares its own side.</summary>
public class Explosion : MonoBehaviour
{
    public float damage = 100f;
    public float percentDamage;
    public float radius = 4f;
    public float force = 8f;
    public Unit ownUnit;
    public bool explodeOnStart = true;

    void Start() { if (explodeOnStart) Explode(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        Vector3 center = transform.position;
        var done = new HashSet<Damagable>();
        foreach (Collider c in Physics.OverlapSphere(center, radius, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            Damagable victim = c.GetComponentInParent<Damagable>();
            if (victim == null || !done.Add(victim)) continue;
            // A blast with an owner spares the owner's side.
            Unit hurt = victim.GetComponent<Unit>();
            if (ownUnit != null && hurt != null && hurt.Team == ownUnit.Team) continue;
            float fall = 1f - Mathf.Clamp01(Vector3.Distance(center, c.ClosestPoint(center)) / radius);
            DataHandler data = victim.GetComponent<DataHandler>();
            float amount = damage * fall + (data != null ? data.maxHealth * percentDamage * fall : 0f);
            Rigidbody body = c.attachedRigidbody;
            if (body != null && !body.isKinematic) body.AddExplosionForce(force, center, radius, 0.5f, ForceMode.VelocityChange);
            if (amount > 0f) victim.TakeDamage(amount, c.transform.position - center, ownUnit, DamageType.Explosion);
        }
        Debug.Log("[Game] Explosion at " + center + " radius " + radius + " damage " + damage);
    }
}
