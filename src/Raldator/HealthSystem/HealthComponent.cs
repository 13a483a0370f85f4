using UnityEngine;

namespace Raldator.HealthSystem
{
    /// <summary>
    /// Base that hitboxes and other callers depend on instead of a concrete health type.
    /// OnHealthChanged receives the signed change, negative for damage. Both events are plain
    /// delegate properties, so assigning one replaces every earlier listener, while += adds one.
    /// </summary>
    public abstract class HealthComponent : MonoBehaviour
    {
        /// <summary>
        /// The max amount of health you can have
        /// </summary>
        public abstract float MaxHealth { get; set; }

        /// <summary>
        /// The current amount of health
        /// </summary>
        public abstract float CurrentHealth { get; set; }

        /// <summary>
        /// Is this being still alive?
        /// A health is alive as long as it has health left
        /// </summary>
        public abstract bool IsAlive { get; }

        /// <summary>
        /// Adds health
        /// </summary>
        public abstract void AddHealth(float amount);

        /// <summary>
        /// Applies damage
        /// </summary>
        /// <param name="damage">The amount of damage that will be applied</param>
        public abstract void ApplyDamage(float damage);

        /// <summary>
        /// Sets the amount of current health
        /// </summary>
        /// <param name="health">The amount of health that will be set</param>
        public abstract void SetHealth(float health);

        /// <summary>
        /// Delegate for the OnHealthChanged event that is called 
        /// every time the player receives healing or damage
        /// </summary>
        public UnityEngine.Events.UnityAction<float> OnHealthChanged { get; set; }

        /// <summary>
        /// Delegate for the OnHealthEmpty event that is called 
        /// when the player reached 0, meaning he is dead
        /// </summary>
        public UnityEngine.Events.UnityAction OnHealthEmpty { get; set; }
    }
}
