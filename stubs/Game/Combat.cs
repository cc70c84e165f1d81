// Stand-in for the game's combat side: enemies and their status effects, Spectris cups, the damage
// dealer, the damage source and enemy interfaces, and the gameplay input the host presses.
using System;
using System.Collections.Generic;
using System.Linq;
using Gatekeeper.Char_Scripts.General;
using Gatekeeper.General.InputSystem.Enums;
using Gatekeeper.Interfaces;
using Gatekeeper.NPC;
using Gatekeeper.StatusEffects;
using Gatekeeper.Utility;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Gatekeeper.Interfaces
{
    public interface IDamageSource
    {
        Component DamageSourceComponent { get; }
    }
}

namespace Gatekeeper.Enemy.Base
{
    public interface IEnemy { }
}

namespace Gatekeeper.StatusEffects
{
    public enum StatusEffectType { Bleeding }

    public interface IStatusEffect
    {
        StatusEffectType Type { get; }
        float Duration { get; }
    }

    /// <summary>Counts the stacks of each effect until their duration ends.</summary>
    public class StatusEffectsHolder : MonoBehaviour
    {
        [NonSerialized] protected readonly List<(StatusEffectType Type, float Until)> Effects = new();
        public int GetStacksQuantity(StatusEffectType type, bool a) => Effects.Count(effect => effect.Type == type && effect.Until > Time.time);
    }
}

namespace Gatekeeper.Enemy.Base.StatusEffects
{
    public class EnemyStatusEffectsHolder : StatusEffectsHolder
    {
        public bool CanReceiveEffect(StatusEffectType type) => type == StatusEffectType.Bleeding;
        public void ClientAddEffect(IStatusEffect effect, bool a, bool b)
        {
            if (CanReceiveEffect(effect.Type)) Effects.Add((effect.Type, Time.time + effect.Duration));
        }
    }
}

namespace Gatekeeper.Enemy.Base.StatusEffects.Bleeding
{
    public class EnemyBleedingEffect : Il2CppObjectBase, IStatusEffect
    {
        public EnemyBleedingEffect(CharManager source, float duration) : base(IntPtr.Zero) { Source = source; Duration = duration; }
        public CharManager Source { get; }
        public StatusEffectType Type => StatusEffectType.Bleeding;
        public float Duration { get; }
    }
}

namespace Gatekeeper.NPC
{
    public class NpcCharacter : MonoBehaviour, Enemy.Base.IEnemy, IDamageSource
    {
        public float CurrentHealth { get; set; } = 100;
        public bool CanTakeDamage { get; set; } = true;
        /// <summary>Whether the last hit taken opened a wound.</summary>
        public bool LastHitOpenedWound { get; private set; }
        public bool IsActiveAndAlive => CurrentHealth > 0 && isActiveAndEnabled;
        public StatusEffectsHolder StatusEffectsHolder => GetComponent<StatusEffectsHolder>();
        public Component DamageSourceComponent => this;

        public void TakeDamage(IDamageSource source, float damage, DamageType type, bool a, bool openWound, bool c)
        {
            if (!IsActiveAndAlive || !CanTakeDamage) return;
            CurrentHealth = Mathf.Max(0, CurrentHealth - damage);
            LastHitOpenedWound = openWound;
        }

        /// <summary>Knocks the body away along the direction: force is speed, over the duration.</summary>
        public void ServerPush(Vector3 direction, float force, float duration, bool a)
        {
            direction.y = 0;
            transform.position += direction.normalized * force * duration;
        }

        /// <summary>The enemy's attack on a player.</summary>
        public void Attack(CharManager target, float damage) => target.TakeDamage(this, damage, DamageType.Melee, false, false, false);
    }
}

namespace Gatekeeper.EnvironmentStuff.Spectris
{
    public class SpectrisCup : MonoBehaviour
    {
        public float Health { get; set; } = 50;
        public bool IsDead => Health <= 0;
        public void TakeDamage(IDamageSource source, float damage, DamageType type, bool a, bool b, bool c)
        {
            if (!IsDead) Health = Mathf.Max(0, Health - damage);
        }
    }
}

namespace Gatekeeper.Utility
{
    public enum DamageType { Melee, Bleeding }

    public static class DamageDealer
    {
        /// <summary>A player's hit on an enemy object: the enemy takes the damage.</summary>
        public static void PlayerDealDamage(CharManager player, PlayableCharacterHitType hitType, GameObject target, float damage, bool a,
            UnityEngine.Object b, DamageType type, bool c, bool openWound, bool e, bool f, bool g, bool h) =>
            target.GetComponent<NpcCharacter>()?.TakeDamage(player, damage, type, c, openWound, e);
    }
}

namespace Gatekeeper.General.InputSystem.Enums
{
    public enum ActionName { Attack }
}

namespace Gatekeeper.General.InputSystem
{
    public static class GameplayInputManager
    {
        private static readonly HashSet<ActionName> Held = new();
        private static readonly Dictionary<ActionName, int> PressedOnFrame = new();

        /// <summary>The player presses or releases a button; a press counts as new on the next frame.</summary>
        public static void SetButton(ActionName action, bool down)
        {
            if (!down) Held.Remove(action);
            else if (Held.Add(action)) PressedOnFrame[action] = Time.frameCount + 1;
        }

        public static bool ButtonIsPressed(ActionName action) => Held.Contains(action);
        public static bool ButtonWasPressed(ActionName action) => PressedOnFrame.TryGetValue(action, out int frame) && frame == Time.frameCount;
    }
}
