/*
 * A health component that keeps CurrentHealth between 0 and maxHealth and reports changes through
 * the OnHealthChanged and OnHealthEmpty delegates of HealthComponent. Awake seeds health from
 * maxHealth × initialRatio. SetHealth works even at 0 health, while AddHealth and ApplyDamage do
 * nothing once health is 0.
 */
using UnityEngine;

namespace Raldator.HealthSystem
{
    [AddComponentMenu("Health System/Health")]
    public class Health : HealthComponent
    {
        [Tooltip("The max amount of health that can be assigned")]
        [SerializeField] private float maxHealth = 100f;

        [Tooltip("The initial amount of health assigned")]
        [SerializeField, Range(0, 1)] float initialRatio = 1f;

        /// <inheritdoc/>
        public override float MaxHealth
        {
            get => maxHealth;
            set => this.maxHealth = value;
        }

        /// <inheritdoc/>
        public override float CurrentHealth { get; set; } = 0f;

        public override bool IsAlive => CurrentHealth > 0;

        private void Awake()
        {
            // With maxHealth 100 and initialRatio 0.25, health is set to 25 and
            // OnHealthChanged(25) fires. A ratio of 0 fires nothing, because the change is 0.
            SetHealth(maxHealth * initialRatio);
        }

        /// <summary>
        /// This can revive a component at 0 health. OnHealthEmpty fires only when this call changes
        /// health and leaves it at 0.
        /// </summary>
        public override void SetHealth(float health)
        {
            float previousHealth = CurrentHealth;

            CurrentHealth = Mathf.Clamp(health, 0, this.MaxHealth);

            float healthChange = CurrentHealth - previousHealth;

            if (Mathf.Abs(healthChange) > 0)
            {
                this.OnHealthChanged?.Invoke(healthChange);

                if (CurrentHealth <= 0)
                {
                    this.OnHealthEmpty?.Invoke();
                }
            }
        }

        public override void AddHealth(float amount)
        {
            if (!this.IsAlive)
                return;

            float previousHealth = CurrentHealth;

            this.CurrentHealth += amount;
            this.CurrentHealth = Mathf.Clamp(this.CurrentHealth, 0, this.MaxHealth);

            float healthChange = CurrentHealth - previousHealth;

            // Only gains are reported, so a negative amount lowers health silently and never fires
            // OnHealthEmpty.
            if (healthChange > 0)
            {
                this.OnHealthChanged?.Invoke(healthChange);
            }
        }

        public override void ApplyDamage(float damage)
        {
            if (!this.IsAlive)
                return;

            float previousHealth = CurrentHealth;

            // Damage beyond the remaining health clamps to 0. Example: with 30 health, 50 damage
            // reports -30 and then fires OnHealthEmpty.
            this.CurrentHealth = Mathf.Clamp(this.CurrentHealth - damage, 0, this.MaxHealth);

            float healthChange = CurrentHealth - previousHealth;

            if (Mathf.Abs(healthChange) > 0)
            {
                this.OnHealthChanged?.Invoke(healthChange);

                if (CurrentHealth <= 0)
                {
                    this.OnHealthEmpty?.Invoke();
                }
            }
        }
    }
}
