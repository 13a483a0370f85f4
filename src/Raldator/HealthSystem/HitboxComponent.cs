/*
 * Abstract base exposing a HealthComponent and an ApplyDamage method for subclasses.
 */
using UnityEngine;

namespace Raldator.HealthSystem
{
    public abstract class HitboxComponent : MonoBehaviour
    {
        public abstract HealthComponent Health { get; protected set; }
        public abstract void ApplyDamage(float damageAmount);
    }
}
