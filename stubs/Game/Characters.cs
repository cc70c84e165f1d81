// Stand-in for the game's playable characters: the network character with its data, controller,
// movement, skills and particles, the Hybrid hero's variants, and the camera that follows the owner.
// Patched methods are declared on the patched type and never inlined; bodies are plain.
using System;
using System.Runtime.CompilerServices;
using EasyCharacterMovement;
using FishNet.Object;
using Gatekeeper.CameraScripts.HUD.EvolutionPanel;
using Gatekeeper.CameraScripts.HUD.SkillPanelStuff;
using Gatekeeper.Char_Scripts.Base;
using Gatekeeper.Char_Scripts.General;
using Gatekeeper.Char_Scripts.General.CharacterController;
using Gatekeeper.Char_Scripts.General.CharData;
using Gatekeeper.Char_Scripts.Hybrid;
using Gatekeeper.General.InputSystem;
using Gatekeeper.General.InputSystem.Enums;
using Gatekeeper.Interfaces;
using Gatekeeper.MainMenuScripts.Database;
using Gatekeeper.Utility;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace Gatekeeper.Char_Scripts.General
{
    /// <summary>
    /// Stands in for the game's playable body as sibling components, each found through
    /// GetComponent on every access. Each frame the owner's CharManager reads attack input and, in
    /// Custom rotation mode, turns toward the look direction. GatekeeperCharacter turns toward the
    /// movement input and passes input times move speed to Move, which cuts the flat step short at
    /// the first collider it would touch. At zero health a HybridMain may keep 1 health once per
    /// instance; otherwise the body stops counting as alive, which halts owner updates and skill
    /// use until Revive.
    /// </summary>
    public enum CharacterType { Hybrid = 1, Knight = 2 }
    public enum CharSkinType { Default }
    public enum PlayableCharacterHitType { MainAttack, Melee }

    /// <summary>A playable body in a run: the owner's input, damage, death and the game's callbacks.</summary>
    public class CharManager : NetworkBehaviour, IDamageSource
    {
        public PlayableCharacterInfo PlayableCharacterInfo;
        public Renderer CharMesh;
        public Transform charRig;
        [NonSerialized] private bool alive = true;

        public Vector3 SpawnPosition { get; set; }
        /// <summary>The owner's movement input, set by the host.</summary>
        public Vector3 MovementInput { get; set; }
        public bool IsAttacking { get; private set; }
        public CharacterType CharacterType => PlayableCharacterInfo ? PlayableCharacterInfo.type : default;
        public CharData.CharData Data => GetComponent<CharData.CharData>();
        public GatekeeperCharacter Controller => GetComponent<GatekeeperCharacter>();
        public PlaneRay PlaneRay => GetComponent<PlaneRay>();
        public PlayableCharacterMain playableCharacterMain => GetComponent<PlayableCharacterMain>();
        public bool IsActiveAndAlive => alive && isActiveAndEnabled;
        public Component DamageSourceComponent => this;

        public Vector3 ClientAdjustedMovementDirection()
        {
            var input = new Vector3(MovementInput.x, 0, MovementInput.z);
            return input.sqrMagnitude > 1 ? input.normalized : input;
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() => alive = true;
        [MethodImpl(MethodImplOptions.NoInlining)] public override void OnStartClient() => Data.Setup(PlayableCharacterInfo);
        [MethodImpl(MethodImplOptions.NoInlining)] public override void OnStopServer() => MovementInput = Vector3.zero;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDisable() => MovementInput = Vector3.zero;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() => MovementInput = Vector3.zero;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ClientHandleDeath() => alive = false;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ClientHandleLevelLoadStarted() => MovementInput = Vector3.zero;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OwnerHandleOnGameOver() => MovementInput = Vector3.zero;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OwnerSetAttack() => IsAttacking = GameplayInputManager.ButtonIsPressed(ActionName.Attack);

        /// <summary>The owner's frame: attack input, and in Custom rotation mode facing the look direction.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnOwnerUpdate()
        {
            OwnerSetAttack();
            var look = PlaneRay.LookDirection();
            look.y = 0;
            if (Controller.GetRotationMode() == RotationMode.Custom && look.sqrMagnitude > 1e-6f)
                Controller.SetRotation(Quaternion.RotateTowards(Controller.GetRotation(), Quaternion.LookRotation(look, Vector3.up),
                    Controller.RotationRate * Time.deltaTime));
        }

        /// <summary>Lowers health while damage is on; at zero Hybrid's passive may save the body once, else it dies.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(IDamageSource source, float damage, DamageType type, bool a, bool b, bool c)
        {
            if (!IsActiveAndAlive || !Data.CanTakeDamage || damage <= 0) return;
            var health = Data.HealthData;
            health.CurrentHealth = Mathf.Max(0, health.CurrentHealth - damage);
            if (health.CurrentHealth > 0 || (playableCharacterMain is HybridMain hybrid && hybrid.TryAvoidDeath())) return;
            ClientHandleDeath();
        }

        /// <summary>The game's resurrection: alive again at full health.</summary>
        public void Revive()
        {
            alive = true;
            Data.HealthData.CurrentHealth = Data.HealthData.MaxHealth;
        }

        private void Update()
        {
            if (IsOwner && IsActiveAndAlive) OnOwnerUpdate();
        }
    }
}

namespace Gatekeeper.Char_Scripts.General.CharData
{
    public enum HealType { Default }

    /// <summary>The body's data; its parts sit beside it on the same object.</summary>
    public class CharData : MonoBehaviour
    {
        public bool CanTakeDamage { get; internal set; } = true;
        public CharManager CharManager => GetComponent<CharManager>();
        public CharDataHealth HealthData => GetComponent<CharDataHealth>();
        public CharDataDamage DamageData => GetComponent<CharDataDamage>();
        public CharDataMoveSpeed MoveSpeedData => GetComponent<CharDataMoveSpeed>();
        public CharDataSkills SkillsData => GetComponent<CharDataSkills>();

        /// <summary>A spawned body takes health and damage from its hero's stats.</summary>
        internal void Setup(PlayableCharacterInfo info)
        {
            HealthData.MaxHealth = HealthData.CurrentHealth = info.Stats[EvolutionStatSelector.StatType.Health].ValueBase;
            DamageData.FinalDamage = info.Stats[EvolutionStatSelector.StatType.Damage].ValueBase;
        }
    }

    public class CharDataHealth : MonoBehaviour
    {
        public float MaxHealth { get; set; } = 100;
        /// <summary>Lowered by damage; the host may set it.</summary>
        public float CurrentHealth { get; set; } = 100;
        public void ServerTakeHeal(float amount, bool a, bool b, HealType type) =>
            CurrentHealth = Mathf.Min(MaxHealth, CurrentHealth + Mathf.Max(0, amount));
    }

    public class CharDataDamage : MonoBehaviour
    {
        public float FinalDamage { get; set; }
    }

    public class CharDataMoveSpeed : MonoBehaviour
    {
        /// <summary>The base stats' move speed; sprinting multiplies it by 1.5.</summary>
        public float BaseSpeed = 15;
        public bool IsSprint { get; set; }
        public CharData charData => GetComponent<CharData>();
        [MethodImpl(MethodImplOptions.NoInlining)] public float ClientGetMoveSpeed() => BaseSpeed * (IsSprint ? 1.5f : 1f);
    }

    public class CharDataSkillItem : UnityEngine.Object
    {
        public float CurrentCooldown { get; set; }
        /// <summary>The evolution tier picked in the run, 0 to 3; set by the host.</summary>
        public int CurrentSkillLevel { get; set; }
    }

    public class CharDataSkills : MonoBehaviour
    {
        [NonSerialized] private Il2Cpp.Dictionary<SkillType, CharDataSkillItem> skills;

        /// <summary>One item per skill slot, made for each body.</summary>
        public Il2Cpp.Dictionary<SkillType, CharDataSkillItem> Skills
        {
            get
            {
                if (skills != null) return skills;
                skills = new Il2Cpp.Dictionary<SkillType, CharDataSkillItem>();
                for (int slot = 1; slot <= 5; slot++) skills.Add((SkillType)slot, new CharDataSkillItem());
                return skills;
            }
        }
    }
}

namespace Gatekeeper.Char_Scripts.General.CharacterController
{
    public class PlaneRay : MonoBehaviour
    {
        /// <summary>Where the player aims, set by the host.</summary>
        public Vector3 Look = Vector3.forward;
        public Vector3 LookDirection() => Look;
    }

    /// <summary>The owner's controller: each frame it moves the body by the input at the body's speed.</summary>
    public class GatekeeperCharacter : MonoBehaviour
    {
        public float RotationRate = 720;
        private RotationMode rotationMode = RotationMode.OrientRotationToMovement;

        public GatekeeperCharacterMovement GetCharacterMovement() => GetComponent<GatekeeperCharacterMovement>();
        public Quaternion GetRotation() => transform.rotation;
        public void SetRotation(Quaternion rotation) => transform.rotation = rotation;
        public RotationMode GetRotationMode() => rotationMode;
        public void SetRotationMode(RotationMode mode) => rotationMode = mode;
        public Vector3 GetVelocity() => GetCharacterMovement().velocity;
        public void SetVelocity(Vector3 velocity) => GetCharacterMovement().velocity = velocity;

        private void Update()
        {
            var manager = GetComponent<CharManager>();
            if (!manager.IsOwner || !manager.IsActiveAndAlive) return;
            var input = manager.ClientAdjustedMovementDirection();
            if (rotationMode == RotationMode.OrientRotationToMovement && input.sqrMagnitude > 1e-6f)
                SetRotation(Quaternion.RotateTowards(GetRotation(), Quaternion.LookRotation(input, Vector3.up), RotationRate * Time.deltaTime));
            GetCharacterMovement().Move(input * manager.Data.MoveSpeedData.ClientGetMoveSpeed(), Time.deltaTime);
        }
    }

    /// <summary>Moves the body over flat ground, stopping short of colliders in its way.</summary>
    public class GatekeeperCharacterMovement : MonoBehaviour
    {
        public float radius = .5f;
        [NonSerialized] internal bool IgnoreCollisions;
        public Vector3 velocity { get; set; }
        /// <summary>Returning true for a collider lets the body pass through it.</summary>
        [field: NonSerialized] public ColliderFilterCallback colliderFilterCallback { get; set; }
        public Vector3 GetPosition() => transform.position;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Move(Vector3 newVelocity, float deltaTime)
        {
            velocity = newVelocity;
            var from = transform.position;
            var step = new Vector3(newVelocity.x, 0, newVelocity.z) * deltaTime;
            float reach = 1;
            if (!IgnoreCollisions)
                foreach (var other in Physics.Colliders())
                    if (!other.transform.IsChildOf(transform) && colliderFilterCallback?.Invoke(other) != true)
                        reach = Mathf.Min(reach, Contact(from, step, other));
            transform.position = from + step * reach;
        }

        /// <summary>The share of the step after which the body would touch the collider (1: never).</summary>
        private float Contact(Vector3 from, Vector3 step, Collider other)
        {
            var offset = from - other.transform.position;
            offset.y = 0;
            float touch = radius + other.radius, a = step.sqrMagnitude, b = 2 * Vector3.Dot(offset, step);
            float c = offset.sqrMagnitude - touch * touch, discriminant = b * b - 4 * a * c;
            if (a < 1e-10f || c <= 0 || discriminant < 0) return 1;
            float share = (-b - Mathf.Sqrt(discriminant)) / (2 * a);
            return share >= 0 && share <= 1 ? share : 1;
        }

        public sealed class ColliderFilterCallback : Il2CppSystem.MulticastDelegate
        {
            private readonly Func<Collider, bool> method;
            private ColliderFilterCallback(Func<Collider, bool> method) => this.method = method;
            public bool Invoke(Collider collider) => method(collider);
            public static implicit operator ColliderFilterCallback(Func<Collider, bool> method) => new(method);
        }
    }
}

namespace Gatekeeper.Char_Scripts.Base
{
    public class SkillParam { }

    public class StatInfo
    {
        public float ValueBase { get; set; }
    }

    public class PlayableCharacterMain : MonoBehaviour
    {
        public CharManager Manager => GetComponent<CharManager>();
        public PlayableCharacterSkills Skills => GetComponent<PlayableCharacterSkills>();

        /// <summary>Nothing of the game's client setup is needed here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void ClientInit() { }
        /// <summary>The start of the appear sequence; the particles and camera follow.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void ClientHandleOnStartAppear() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ServerSetCanTakeDamage(bool value) => Manager.Data.CanTakeDamage = value;
        public void SwitchIgnoreCollision(bool ignore, Vector3 direction) =>
            Manager.Controller.GetCharacterMovement().IgnoreCollisions = ignore;
    }

    public class PlayableCharacterParticles : MonoBehaviour
    {
        public ParticleSystem appearParticles;
        public CharManager CharManager => GetComponent<CharManager>();
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void ClientPlayAppearPs() { if (appearParticles) appearParticles.Play(true); }
    }

    /// <summary>The native skills: each spends its charge and starts its cooldown, which ticks down per frame.</summary>
    public class PlayableCharacterSkills : MonoBehaviour
    {
        public CharManager CharManager => GetComponent<CharManager>();
        public SkillType LastUsedSkill { get; private set; }
        public bool CanUseSkills => CharManager.IsActiveAndAlive;

        /// <summary>The full cooldown of the slot, from the hero's skill info.</summary>
        public float GetSkillCooldown(SkillType type) => CharManager.PlayableCharacterInfo.SkillInfos[type].SkillInfo.CooldownTime;
        public void SpendSkillCharge(SkillType type) => Item(type).CurrentCooldown = GetSkillCooldown(type);
        public void ResetSkillCooldown(SkillType type, float value) => Item(type).CurrentCooldown = value;

        [MethodImpl(MethodImplOptions.NoInlining)] public void UseFirstSkill() => Use((SkillType)1);
        [MethodImpl(MethodImplOptions.NoInlining)] public void UseSecondSkill() => Use((SkillType)2);
        [MethodImpl(MethodImplOptions.NoInlining)] public void UseThirdSkill() => Use((SkillType)3);
        [MethodImpl(MethodImplOptions.NoInlining)] public void UseFourthSkill() => Use((SkillType)4);

        private CharDataSkillItem Item(SkillType type) => CharManager.Data.SkillsData.Skills[type];

        private void Use(SkillType type)
        {
            if (!CanUseSkills || Item(type).CurrentCooldown > 0) return;
            SpendSkillCharge(type);
            LastUsedSkill = type;
        }

        protected virtual void Update()
        {
            var skills = CharManager.Data.SkillsData.Skills.GetEnumerator();
            while (skills.MoveNext())
                skills.Current.Value.CurrentCooldown = Mathf.Max(0, skills.Current.Value.CurrentCooldown - Time.deltaTime);
        }
    }
}

namespace Gatekeeper.Char_Scripts.Hybrid
{
    public class HybridMain : PlayableCharacterMain
    {
        [NonSerialized] private bool passiveUsed;

        /// <summary>Hybrid's passive saves the body from death once a run.</summary>
        private bool CanAvoidDeathByPassive { [MethodImpl(MethodImplOptions.NoInlining)] get => !passiveUsed; }

        internal bool TryAvoidDeath()
        {
            if (!CanAvoidDeathByPassive) return false;
            passiveUsed = true;
            Manager.Data.HealthData.CurrentHealth = 1;
            return true;
        }
    }

    public class HybridParticles : PlayableCharacterParticles
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public override void ClientPlayAppearPs() => base.ClientPlayAppearPs();
    }

    public class HybridSkills : PlayableCharacterSkills
    {
        /// <summary>Hybrid's primary charges while the owner holds Attack.</summary>
        public float PrimaryCharge { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OwnerFirstSkillUpdate() =>
            PrimaryCharge = GameplayInputManager.ButtonIsPressed(ActionName.Attack) ? PrimaryCharge + Time.deltaTime : 0;

        protected override void Update()
        {
            base.Update();
            if (CharManager.IsOwner && CharManager.IsActiveAndAlive) OwnerFirstSkillUpdate();
        }
    }
}

namespace Gatekeeper.CameraScripts
{
    public class CameraManager : MonoBehaviour
    {
        public CharManager _charManager;
        public bool FollowsOwner { get; private set; }
        /// <summary>The end of the appear or resurrect sequence: the camera takes the owner.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void OwnerHandleOnEndAppearOrResurrect() => FollowsOwner = _charManager;
    }
}
