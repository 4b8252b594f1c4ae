using System;
using UnityEngine;
using QuasaVik.Core.Config;
using QuasaVik.Core.Items;

namespace QuasaVik.Core.Survival
{
    /// <summary>
    /// Health and hunger simulation. Deterministic: no Unity loop, no allocations, no side effects.
    /// </summary>
    public sealed class SurvivalModel
    {
        readonly SurvivalSettings _settings;
        float _health;
        float _hunger;

        public SurvivalModel(SurvivalSettings settings)
        {
            // Cloning keeps later edits to the caller's settings from changing a running model.
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // Defensive clone + Validate: a hand-built settings object with bad values must not
            // yield NaN health or a model that can't kill.
            _settings = settings.Clone();
            _settings.Validate();
            Reset();
        }

        public float MaxHealth => _settings.maxHealth;
        public float MaxHunger => _settings.maxHunger;

        public float Health
        {
            get => _health;
            set => _health = Clamp(value, MaxHealth);
        }

        public float Hunger
        {
            get => _hunger;
            set => _hunger = Clamp(value, MaxHunger);
        }

        /// <summary>True once health has reached zero.</summary>
        public bool IsDead => _health <= 0f;

        public void Reset()
        {
            _health = MaxHealth;
            _hunger = MaxHunger;
        }

        /// <summary>
        /// Advances hunger by <paramref name="dt"/> seconds and returns the starvation damage INCURRED.
        /// Hunger is clamped to [0, max]; starvation damage is the starve rate multiplied by the
        /// time the player actually spent at zero hunger.
        ///
        /// Three tick shapes:
        ///   - already at 0: the whole dt drains at the starve rate (no clamp loss);
        ///   - this drain crosses zero: only the elapsed fraction counts (dt − timeToZero);
        ///   - normal: no zero crossing, so zero starvation time.
        ///
        /// Health regen runs independently: when
        /// <paramref name="allowRegen"/> is true AND hunger is at or above the configured
        /// <c>regenHungerThreshold</c> AND health is below max, health recovers at
        /// <c>regenHealthPerSecond</c> (clamped to max) for THIS tick BEFORE the caller applies any
        /// returned starvation damage. The guard ensures a zero/negative dt or a dead player never
        /// triggers regen.
        /// </summary>
        /// <param name="sprinting">True if this tick is a sprint step: applies the configured <c>sprintHungerMultiplier</c> to the drain.</param>
        public float Tick(float dt, bool sprinting, bool allowRegen)
        {
            // The negated test also rejects a NaN dt, since every comparison with NaN is false.
            if (!(dt > 0f) || IsDead)
                return 0f;

            float rate = _settings.hungerDrainPerSecond * (sprinting ? _settings.sprintHungerMultiplier : 1f);
            float before = _hunger;
            // Hunger never goes negative, so the time spent past zero has to be worked out
            // separately below.
            _hunger = Mathf.Max(0f, before - rate * dt);

            // Time actually spent at zero hunger this tick, before regen mutates anything.
            float timeAtZero;
            if (before <= 0f) timeAtZero = dt;                      // already empty: whole tick starves
            else if (_hunger <= 0f && rate > 0f) timeAtZero = Mathf.Max(0f, dt - before / rate); // crossed zero
            else timeAtZero = 0f;                                   // nowhere near empty

            // Hunger-gated health regen, this tick, before the caller drains starvation hp.
            if (allowRegen && _hunger >= _settings.regenHungerThreshold && _health < MaxHealth)
                _health = Mathf.Min(MaxHealth, _health + _settings.regenHealthPerSecond * dt);

            // Damage is returned, not applied; the caller decides when to pass it to ApplyDamage.
            return timeAtZero * _settings.starvingDamagePerSecond;
        }

        /// <summary>
        /// Applies incoming damage, clamping health at zero. Returns the damage actually dealt
        /// (less than <paramref name="amount"/> if the player was already near death).
        /// </summary>
        public float ApplyDamage(float amount)
        {
            if (!(amount > 0f) || IsDead)
                return 0f;
            // Example: health 10, amount 25 deals 10 and leaves the player dead.
            float dealt = Mathf.Min(amount, _health);
            _health -= dealt;
            return dealt;
        }

        /// <summary>
        /// Applies healing, clamping health at max. Returns the health actually restored
        /// (less than <paramref name="amount"/> if the player was already near full).
        /// </summary>
        public float Heal(float amount)
        {
            if (!(amount > 0f) || IsDead)
                return 0f;
            float restored = Mathf.Min(amount, MaxHealth - _health);
            _health += restored;
            return restored;
        }

        /// <summary>Consumes food: restores hunger and health (clamped).</summary>
        public bool Eat(FoodStats food)
        {
            if (IsDead)
                return false;
            // Non-positive restores are skipped so food cannot lower hunger.
            if (food.hungerRestore > 0f)
                _hunger = Mathf.Min(MaxHunger, _hunger + food.hungerRestore);
            // Heal ignores a non-positive amount, so food with no health value changes nothing.
            Heal(food.healthRestore);  // clamps internally
            return true;
        }

        static float Clamp(float value, float max)
        {
            // Mathf.Clamp would pass NaN through, so NaN is mapped to zero first.
            if (float.IsNaN(value)) return 0f;                      // corrupt value -> safe zero, never NaN
            return Mathf.Clamp(value, 0f, max);
        }
    }
}
