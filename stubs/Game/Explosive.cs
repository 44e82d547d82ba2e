// Stand-in for the game's explosive projectiles (the game's global types): the blast that a shell sets off where it hits.
using UnityEngine;

/// <summary>On a projectile prefab: where the projectile hits, an explosion goes off, owned by its shooter.</summary>
public class ExplodeOnHit : MonoBehaviour
{
    public float damage = 200f;
    public float radius = 3f;
    public float force = 10f;
    bool exploded;

    void OnProjectileHit(RaycastHit hit)
    {
        if (exploded) return;
        exploded = true;
        var blast = new GameObject("Explosion");
        blast.transform.position = hit.point;
        Explosion explosion = blast.AddComponent<Explosion>();
        explosion.damage = damage;
        explosion.radius = radius;
        explosion.force = force;
        ProjectileHit projectile = GetComponent<ProjectileHit>();
        explosion.ownUnit = projectile != null ? projectile.owner : null;
        Destroy(blast, 1f);
    }
}
