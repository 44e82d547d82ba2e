// Stand-in for the game's units (Landfall.TABS and the game's global types): a unit's body, health, damage, death and AI handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.AI;
using Stitcher;
using UnityEngine;

namespace Landfall.TABS
{
    public enum Team { Red = 0, Blue = 1 }

    /// <summary>A unit in battle; the root of its object, which its body moves.</summary>
    public class Unit : MonoBehaviour
    {
        public DataHandler data;
        public Team Team;
        public UnitBlueprint unitBlueprint;
        public UnitAPI api;
        public WeaponHandler WeaponHandler;
        public TransformCatalog.RigType RigType = TransformCatalog.RigType.Humanoid;
        public bool IsRider;
        public bool IsRemotelyControlled;
        public bool Dead => data == null || data.Dead;

        /// <summary>Every unit alive or dead in the scene, for the game's own systems.</summary>
        internal static readonly List<Unit> All = new List<Unit>();
        void Awake() { All.Add(this); }
        void OnDestroy() { All.Remove(this); }
    }
}

namespace Stitcher
{
    public static class TransformCatalog
    {
        /// <summary>Humanoid and Giant bodies stand on their own; a Gecko needs both feet.</summary>
        public enum RigType { Humanoid, Giant, Gecko }
    }
}

/// <summary>The kinds of damage; the mod reads them by name.</summary>
public enum DamageType { Default, Normal, Bullet, Explosion, Melee, Fall }

/// <summary>Anything that takes damage.</summary>
public abstract class Damagable : MonoBehaviour
{
    public abstract void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType);
}

/// <summary>A unit's state: its body parts, health, target and input.</summary>
public class DataHandler : MonoBehaviour
{
    public Unit unit;
    public Rigidbody mainRig;
    public Transform torso, head, footLeft, footRight;
    public Transform characterForwardObject;
    public Transform groundedMovementDirectionObject;
    public HealthHandler healthHandler;
    public WeaponHandler weaponHandler;
    public GeneralInput input;
    public float health = 100f;
    public float maxHealth = 100f;
    public DataHandler targetData;
    public Rigidbody targetMainRig;
    public bool isGrounded = true;
    public float sinceGrounded;
    public Vector3 groundPosition;
    public Vector3 groundNormal = Vector3.up;
    public float distanceToGround;
    public float baseHeight = 1f;
    public bool playingStaticAnim;
    public float fallTime;
    public Vector3 lastPos;
    public Vector3 currentVelocity;
    bool dead;

    public bool Dead
    {
        get => dead;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => dead = value;
    }

    void FixedUpdate()
    {
        if (mainRig == null) return;
        // The ground is a flat plane at y = 0.
        float feet = footLeft != null ? Mathf.Min(footLeft.position.y, footRight != null ? footRight.position.y : footLeft.position.y) : mainRig.position.y - baseHeight;
        distanceToGround = Mathf.Max(0f, feet);
        isGrounded = distanceToGround < 0.3f;
        sinceGrounded = isGrounded ? 0f : sinceGrounded + Time.fixedDeltaTime;
        groundPosition = new Vector3(mainRig.position.x, 0f, mainRig.position.z);
        currentVelocity = mainRig.velocity;
        lastPos = mainRig.position;
    }
}

/// <summary>Lowers a unit's health and kills it at zero.</summary>
public class HealthHandler : Damagable
{
    DataHandler data;
    void Awake() { data = GetComponent<DataHandler>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType)
    {
        if (data == null) data = GetComponent<DataHandler>();
        if (data == null || data.Dead || damage <= 0f) return;
        data.health -= damage;
        if (data.mainRig != null && direction.sqrMagnitude > 0f && !data.mainRig.isKinematic)
            data.mainRig.AddForce(direction.normalized * Mathf.Min(damage, 200f) * 0.02f, ForceMode.VelocityChange);
        if (data.health <= 0f) Die(damager);
    }

    public void Die(Unit damager = null)
    {
        if (data == null || data.Dead) return;
        data.health = 0f;
        data.Dead = true;
        if (data.mainRig != null) data.mainRig.constraints = RigidbodyConstraints.None;
        Debug.Log("[Game] " + data.unit.name + " (" + data.unit.Team + ") died" + (damager != null ? " to " + damager.name : "") + ".");
        GameEvents.UnitDied(data.unit, damager);
    }
}

/// <summary>The game's events that its systems and the host watch.</summary>
public static class GameEvents
{
    public static event Action<Unit, Unit> Died;
    internal static void UnitDied(Unit unit, Unit killer) => Died?.Invoke(unit, killer);
}

/// <summary>The unit's movement input, set by its AI.</summary>
public class GeneralInput : MonoBehaviour
{
    public Vector3 inputDirection;
    public Vector3 lookDirection;
}

/// <summary>Moves the body toward the input direction each fixed step.</summary>
public class MovementHandler : MonoBehaviour
{
    public DataHandler data;
    public float movementSpeed = 4f;
    public float globalCapability = 1f;

    void FixedUpdate()
    {
        if (data == null || data.Dead || data.mainRig == null || data.mainRig.isKinematic) return;
        BatchedFixedUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BatchedFixedUpdate()
    {
        Vector3 heading = Vector3.ProjectOnPlane(data.input.inputDirection, data.groundNormal).normalized;
        float speed = movementSpeed * (data.unit != null && data.unit.api != null ? data.unit.api.MovementSpeed : 1f);
        float confidence = Mathf.Max(0.15f, globalCapability);
        Vector3 step = speed * data.input.inputDirection.magnitude * confidence * heading;
        Move(step);
    }

    /// <summary>Turns the wanted velocity into the body's horizontal velocity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move(Vector3 velocity)
    {
        Rigidbody rig = data.mainRig;
        Vector3 v = rig.velocity;
        Vector3 flat = new Vector3(v.x, 0f, v.z);
        Vector3 change = Vector3.ClampMagnitude(new Vector3(velocity.x, 0f, velocity.z) - flat, 40f * Time.fixedDeltaTime);
        rig.AddForce(change, ForceMode.VelocityChange);
    }
}

/// <summary>Turns the body toward where it looks or walks.</summary>
public class RotationHandler : MonoBehaviour
{
    public DataHandler data;
    public float turnSpeed = 360f;

    void FixedUpdate()
    {
        if (data == null || data.Dead || data.mainRig == null || data.mainRig.isKinematic) return;
        BatchedFixedUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BatchedFixedUpdate()
    {
        Vector3 look = data.characterForwardObject.forward;
        Vector3 walk = data.groundedMovementDirectionObject.forward;
        Vector3 target = data.input.inputDirection.sqrMagnitude > 0.01f && data.input.lookDirection.sqrMagnitude < 0.01f ? walk : look;
        target = Vector3.ProjectOnPlane(target, Vector3.up);
        if (target.sqrMagnitude < 1e-4f) return;
        Transform body = data.mainRig.transform;
        body.rotation = Quaternion.RotateTowards(body.rotation, Quaternion.LookRotation(target), turnSpeed * Time.fixedDeltaTime);
    }
}

public class RiderHolder : MonoBehaviour
{
    public List<GameObject> riders = new List<GameObject>();
}

/// <summary>A part of the body that the game's physics drives.</summary>
public class UnitRig : MonoBehaviour
{
    /// <summary>Where a piece of gear sits on the body.</summary>
    public enum GearType { Head, Neck, Shoulder, Torso, Arm, Wrist, Waist, Legs, Feet }
    public Rigidbody rig;
}

/// <summary>A piece of clothing or gear that a unit wears, and where it sits.</summary>
public class PropItem : MonoBehaviour
{
    public UnitRig.GearType GearT;
}

/// <summary>Steers a wheeled unit: its body yaws toward where it drives, or where it looks when it stands, at the turn speed.</summary>
public class WheelMovementHandler : MonoBehaviour
{
    internal DataHandler data;
    internal float turnSpeed = 90f;

    void FixedUpdate()
    {
        if (data == null || data.Dead || data.mainRig == null || data.mainRig.isKinematic) return;
        Vector3 drive = Vector3.ProjectOnPlane(data.input.inputDirection, Vector3.up);
        Vector3 target = drive.sqrMagnitude > 0.01f ? drive : Vector3.ProjectOnPlane(data.characterForwardObject.forward, Vector3.up);
        Vector3 forward = Vector3.ProjectOnPlane(data.mainRig.transform.forward, Vector3.up);
        if (target.sqrMagnitude < 1e-4f || forward.sqrMagnitude < 1e-4f) return;
        float error = Vector3.SignedAngle(forward, target, Vector3.up);
        float limit = turnSpeed * Mathf.Deg2Rad;
        Vector3 w = data.mainRig.angularVelocity;
        w.y = Mathf.Clamp(error * Mathf.Deg2Rad * 4f, -limit, limit);
        data.mainRig.angularVelocity = w;
    }
}

namespace Landfall.TABS.AI
{
    /// <summary>The unit's AI: picks the target, steers movement and looking, and calls its weapons.</summary>
    public class UnitAPI : MonoBehaviour
    {
        Unit m_unit;
        public bool Active = true;
        public bool IsPossessed;
        public float MovementSpeed { get; private set; } = 1f;

        void Awake() { m_unit = GetComponentInParent<Unit>(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMovementSpeed(float speed, bool force)
        {
            MovementSpeed = speed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLookDirection(Vector3 direction, bool force)
        {
            if (m_unit == null || m_unit.data == null) return;
            m_unit.data.input.lookDirection = direction;
            if (direction.sqrMagnitude > 1e-4f) m_unit.data.characterForwardObject.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(direction, Vector3.up).sqrMagnitude > 1e-6f ? Vector3.ProjectOnPlane(direction, Vector3.up) : Vector3.forward);
        }
    }
}
