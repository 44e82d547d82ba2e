// Stand-in for the game's camera and placement (the game's global types, Landfall.TABS.UnitPlacement): the possess camera and the placement brush.
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

/// <summary>The possess camera's on-screen parts.</summary>
public class CameraAbilityPossessUI : MonoBehaviour
{
    public GameObject UI;
    public GameObject Dot;
}

/// <summary>Turns the camera with the mouse.</summary>
public class MouseLook : MonoBehaviour
{
    public float sensitivity = 1f;
    float yaw, pitch;
    void LateUpdate()
    {
        yaw += Input.GetAxisRaw("Mouse X") * sensitivity;
        pitch = Mathf.Clamp(pitch - Input.GetAxisRaw("Mouse Y") * sensitivity, -80f, 80f);
        transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
    }
}

/// <summary>The camera ability that takes over a unit: the player steers it and the camera rides in its head.</summary>
public class CameraAbilityPossess : MonoBehaviour
{
    public Unit currentUnit;
    CameraAbilityPossessUI possessUI;
    public bool IsPossessing => currentUnit != null;

    void Awake()
    {
        possessUI = GetComponentInChildren<CameraAbilityPossessUI>(true);
    }

    public void EnterUnit(Unit unit)
    {
        if (unit == null || unit.data == null || unit.data.Dead) return;
        currentUnit = unit;
        if (unit.api != null) unit.api.IsPossessed = true;
        if (possessUI != null && possessUI.UI != null) possessUI.UI.SetActive(true);
        Debug.Log("[Game] Possessing " + unit.name);
    }

    public void ExitUnit()
    {
        if (currentUnit == null) return;
        if (currentUnit.api != null) currentUnit.api.IsPossessed = false;
        Debug.Log("[Game] Left " + currentUnit.name);
        currentUnit = null;
        if (possessUI != null && possessUI.UI != null) possessUI.UI.SetActive(false);
    }

    /// <summary>Rides in the possessed unit's head and steers it with W/A/S/D; F leaves.</summary>
    public void LateUpdate()
    {
        if (currentUnit == null) return;
        if (currentUnit.data == null || currentUnit.data.Dead || Input.GetKeyDown(KeyCode.F)) { ExitUnit(); return; }
        Transform head = currentUnit.data.head != null ? currentUnit.data.head : currentUnit.transform;
        transform.position = head.position + Vector3.up * 0.2f;
        GeneralInput input = currentUnit.data.input;
        if (input != null)
        {
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            input.inputDirection = forward * ((Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f)) +
                                   right * ((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f));
        }
    }
}

namespace Landfall.TABS.UnitPlacement
{
    /// <summary>The placement brush: a cursor box that checks where a unit may go.</summary>
    public abstract class BrushBehaviourBase : MonoBehaviour
    {
        BoxCollider m_collisionCheckCollider;

        public virtual void Initialize()
        {
            CreateCollisionCheckGameObject();
        }

        protected void CreateCollisionCheckGameObject()
        {
            var go = new GameObject("CursorCollisionCheck") { layer = 23 };
            go.transform.SetParent(transform, false);
            m_collisionCheckCollider = go.AddComponent<BoxCollider>();
            m_collisionCheckCollider.isTrigger = true;
            m_collisionCheckCollider.size = new Vector3(1f, 2f, 1f);
        }

        public bool CanPlace(Vector3 position)
        {
            if (m_collisionCheckCollider == null) return false;
            m_collisionCheckCollider.transform.position = position + Vector3.up;
            foreach (Collider c in Physics.OverlapBox(position + Vector3.up, new Vector3(0.5f, 1f, 0.5f), Quaternion.identity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (c.GetComponentInParent<Unit>() != null) return false;
            return true;
        }
    }

    /// <summary>The brush that places one unit at a time.</summary>
    public class SingleUnitBrush : BrushBehaviourBase { }
}
