// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System;
using Characters.Abilities;
using Characters.Actions;
using Characters.Movements;
using Characters.Operations;
using Characters.Player;
using UnityEngine;

namespace Characters
{
    public partial interface ITarget
    {
        Character character { get; }
    }

    public delegate bool GiveDamageDelegate(ITarget target, ref Damage damage);

    public delegate void GaveDamageDelegate(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt);

    public delegate void TookDamageDelegate(in Damage originalDamage, in Damage tookDamage, double damageDealt);

    public partial struct Attacker
    {
        public Character character;

        public Transform transform;

        public Attacker(Character character)
        {
            this.character = character;
            transform = character != null ? character.transform : null;
        }
    }

    public partial struct Damage
    {
        public enum AttackType { None, Melee, Projectile, Additional }

        public enum Attribute { Physical, Magic, Fixed }

        public enum MotionType { Basic, Skill, Dash, Swap, Item, Quintessence, Status }

        public Attacker attacker;

        public double @base;

        public double multiplier;

        public double percentMultiplier;

        public double criticalChance;

        public double criticalDamageMultiplier;

        public double criticalDamagePercentMultiplier;

        public bool canCritical;

        public bool critical;

        public bool @null;

        public string key;

        public AttackType attackType;

        public Attribute attribute;

        public MotionType motionType;

        public PriorityList<bool> guaranteedCritical;

        public Damage(Character attacker, double @base, Attribute attribute, AttackType attackType, MotionType motionType, string key = "")
        {
            this.attacker = new Attacker(attacker);
            this.@base = @base;
            this.attribute = attribute;
            this.attackType = attackType;
            this.motionType = motionType;
            this.key = key;
            multiplier = 1;
            percentMultiplier = 1;
            criticalChance = 0;
            criticalDamageMultiplier = 1.5;
            criticalDamagePercentMultiplier = 1;
            canCritical = true;
            critical = false;
            @null = false;
        }

        public double amount
        {
            get
            {
                if (@null) return 0;
                double a = @base * multiplier * percentMultiplier;
                return critical ? a * criticalDamageMultiplier * criticalDamagePercentMultiplier : a;
            }
        }

        // Rolls the critical hit (a guaranteed entry decides first); quintessence damage is not rolled here.
        public void Evaluate(bool immuneToCritical)
        {
            if (immuneToCritical || !canCritical)
            {
                critical = false;
                return;
            }
            if (motionType == MotionType.Quintessence) return;
            critical = guaranteedCritical != null && guaranteedCritical.Count > 0
                ? guaranteedCritical[0]
                : MMMaths.Chance(criticalChance);
        }
    }

    // Handlers run in priority order; a handler that returns true cancels the damage.
    public partial class PriorityList<T>
    {
        private readonly List<KeyValuePair<int, T>> _items = new List<KeyValuePair<int, T>>();

        public int Count => _items.Count;

        public T this[int index] => _items[index].Value;

        public void Add(int priority, T item)
        {
            int i = 0;
            while (i < _items.Count && _items[i].Key <= priority) i++;
            _items.Insert(i, new KeyValuePair<int, T>(priority, item));
        }

        public bool Remove(T item)
        {
            int i = _items.FindIndex(p => Equals(p.Value, item));
            if (i < 0) return false;
            _items.RemoveAt(i);
            return true;
        }
    }

    public partial class Stat
    {
        private readonly List<Values> _values = new List<Values>();

        private readonly List<Timed> _timed = new List<Timed>();

        private double[] _final;

        private double[] _percent;

        private bool _needUpdate = true;

        private readonly Dictionary<int, double> _base = new Dictionary<int, double>();

        public readonly Character owner;

        public Stat(Character owner)
        {
            this.owner = owner;
        }

        public void AttachValues(Values values)
        {
            if (values == null) return;
            _values.Add(values);
            SetNeedUpdate();
        }

        public void AttachOrUpdateValues(Values values)
        {
            if (values == null) return;
            if (!_values.Contains(values)) _values.Add(values);
            SetNeedUpdate();
        }

        // The values stay attached for the given seconds of the owner's time. The plug-in passes null
        // for onDetached; the stand-in's timer calls nothing back.
        public void AttachOrUpdateTimedValues(Values values, float duration, System.Action onDetached = null)
        {
            if (values == null) return;
            Timed t = _timed.Find(x => x.values == values);
            if (t == null) _timed.Add(t = new Timed { values = values });
            t.remain = duration;
            AttachOrUpdateValues(values);
        }

        public bool DetachValues(Values values)
        {
            _timed.RemoveAll(x => x.values == values);
            bool removed = _values.Remove(values);
            SetNeedUpdate();
            return removed;
        }

        public bool Contains(Values values) => _values.Contains(values);

        public void SetNeedUpdate() { _needUpdate = true; }

        public void UpdateIfNecessary()
        {
            if (_needUpdate) Update();
        }

        // Final = (base + fixed) x (1 + sum of percent points) x product of percents x product of finals + constants.
        public void Update()
        {
            int n = Kind.values.Length;
            double[] fix = new double[n], pp = new double[n], pct = new double[n], fin = new double[n], con = new double[n];
            for (int k = 0; k < n; k++) { pct[k] = 1; fin[k] = 1; }
            foreach (Values vs in _values)
            {
                foreach (Value v in vs.values)
                {
                    if (v == null) continue;
                    int k = v.kindIndex;
                    switch (v.categoryIndex)
                    {
                        case 0: con[k] += v.value; break;
                        case 1: fix[k] += v.value; break;
                        case 2: pct[k] *= v.value; break;
                        case 3: pp[k] += v.value; break;
                        case 4: fin[k] *= v.value; break;
                    }
                }
            }
            _final = new double[n];
            _percent = pct;
            for (int k = 0; k < n; k++)
                _final[k] = (Base(k) + fix[k]) * (1 + pp[k]) * pct[k] * fin[k] + con[k];
            _needUpdate = false;
        }

        // Every kind starts from 1 (a multiplier), but Health starts from the owner's own maximum.
        private double Base(int kind)
        {
            double b;
            return _base.TryGetValue(kind, out b) ? b : 1;
        }

        internal void SetBase(Kind kind, double value)
        {
            _base[kind.index] = value;
            SetNeedUpdate();
        }

        // The final value, or the sum (product for Percent) of one category's values.
        public double Get(Category category, Kind kind)
        {
            if (category == Category.Final) return GetFinal(kind);
            if (category == Category.Percent) return GetPercent(kind);
            double sum = 0;
            foreach (Values vs in _values)
                foreach (Value v in vs.values)
                    if (v != null && v.kindIndex == kind.index && v.categoryIndex == category.index) sum += v.value;
            return sum;
        }

        public double GetFinal(Kind kind)
        {
            UpdateIfNecessary();
            return _final[kind.index];
        }

        public double GetPercent(Kind kind)
        {
            UpdateIfNecessary();
            return _percent[kind.index];
        }

        // Counts down timed values with the owner's time.
        public void TakeTime(float deltaTime)
        {
            for (int i = _timed.Count - 1; i >= 0; i--)
            {
                _timed[i].remain -= deltaTime;
                if (_timed[i].remain <= 0) DetachValues(_timed[i].values);
            }
        }

        // A damage of the owner with the given base times the hit's multiplier, of the hit's attribute,
        // attack and motion types, scaled by the owner's AttackDamage.
        public Damage GetDamage(float baseDamage, Vector2 hitPoint, HitInfo hitInfo)
        {
            var damage = new Damage(owner, baseDamage * hitInfo.damageMultiplier, hitInfo.attribute, hitInfo.attackType, hitInfo.motionType);
            damage.multiplier = GetFinal(Kind.AttackDamage);
            return damage;
        }

        public partial class Category
        {
            public static readonly Category Constant = new Category(0, "Constant");

            public static readonly Category Fixed = new Category(1, "Fixed");

            public static readonly Category Percent = new Category(2, "Percent");

            public static readonly Category PercentPoint = new Category(3, "PercentPoint");

            public static readonly Category Final = new Category(4, "Final");

            public static readonly Category[] values = { Constant, Fixed, Percent, PercentPoint, Final };

            public static readonly string[] names = { "Constant", "Fixed", "Percent", "PercentPoint", "Final" };

            public readonly int index;

            public readonly string name;

            private Category(int index, string name)
            {
                this.index = index;
                this.name = name;
            }

            public override string ToString() => name;
        }

        public partial class Kind
        {
            private static Kind[] _values = new Kind[0];

            public static readonly Kind Health = new Kind(0, "Health");

            public static readonly Kind AttackDamage = new Kind(1, "AttackDamage");

            public static readonly Kind PhysicalAttackDamage = new Kind(2, "PhysicalAttackDamage");

            public static readonly Kind MagicAttackDamage = new Kind(3, "MagicAttackDamage");

            public static readonly Kind TakingDamage = new Kind(4, "TakingDamage");

            public static readonly Kind MovementSpeed = new Kind(5, "MovementSpeed");

            public static readonly Kind BasicAttackSpeed = new Kind(6, "BasicAttackSpeed");

            public static readonly Kind CriticalChance = new Kind(7, "CriticalChance");

            public static readonly Kind CriticalDamage = new Kind(8, "CriticalDamage");

            public static readonly Kind SkillCooldownSpeed = new Kind(9, "SkillCooldownSpeed");

            public static readonly Kind ChargingSpeed = new Kind(10, "ChargingSpeed");

            public static readonly Kind DashDistance = new Kind(11, "DashDistance");

            public static readonly Kind CharacterSize = new Kind(12, "CharacterSize");

            public static readonly Kind SpiritAttackCooldownSpeed = new Kind(13, "SpiritAttackCooldownSpeed");

            public static readonly Kind EvasionChance = new Kind(23, "EvasionChance");

            public static readonly Kind SkillAttackSpeed = new Kind(28, "SkillAttackSpeed");

            public readonly int index;

            public readonly string name;

            private Kind(int index, string name)
            {
                this.index = index;
                this.name = name;
                if (_values.Length <= index) Array.Resize(ref _values, index + 1);
                _values[index] = this;
            }

            // Indexed by Kind.index; the plug-in compares some indices as numbers (23, 28).
            public static Kind[] values => _values;

            public static string[] names
            {
                get
                {
                    var n = new string[_values.Length];
                    for (int i = 0; i < n.Length; i++) n[i] = _values[i]?.name;
                    return n;
                }
            }

            public override string ToString() => name;
        }

        [Serializable]
        public partial class Value
        {
            public int categoryIndex;

            public int kindIndex;

            public double value;

            public Value(Category category, Kind kind, double value)
            {
                categoryIndex = category.index;
                kindIndex = kind.index;
                this.value = value;
            }

            public Value Clone() => new Value(Category.values[categoryIndex], Kind.values[kindIndex], value);
        }

        [Serializable]
        public partial class Values
        {
            public Value[] values;

            private string[] _strings;

            public Values(params Value[] values)
            {
                this.values = values ?? new Value[0];
            }

            public Values Clone()
            {
                var copy = new Value[values.Length];
                for (int i = 0; i < values.Length; i++) copy[i] = values[i]?.Clone();
                return new Values(copy);
            }
        }

        private sealed partial class Timed
        {
            public Values values;

            public float remain;
        }
    }

    public partial class Health : MonoBehaviour
    {
        protected double _maximumHealth = 100;

        public event TookDamageDelegate onTookDamage;

        public event System.Action onDied;

        public Character owner { get; set; }

        public double maximumHealth => _maximumHealth;

        public double currentHealth { get; set; }

        public double percent => _maximumHealth > 0 ? currentHealth / _maximumHealth : 0;

        public bool dead { get; protected set; }

        // The shield amounts on the owner, one per source; a hit uses them up before the health.
        private readonly Dictionary<object, double> _shields = new Dictionary<object, double>();

        public double shield
        {
            get
            {
                double sum = 0;
                foreach (double v in _shields.Values) sum += v;
                return sum;
            }
        }

        public double GetShield(object key)
        {
            double v;
            return key != null && _shields.TryGetValue(key, out v) ? v : 0;
        }

        // An amount of 0 or less takes the source's shield away.
        public void SetShield(object key, double amount)
        {
            if (key == null) return;
            if (amount > 0) _shields[key] = amount;
            else _shields.Remove(key);
        }

        protected virtual void Awake()
        {
            if (owner == null) owner = GetComponent<Character>();
            currentHealth = _maximumHealth;
        }

        public void SetMaximumHealth(double value)
        {
            _maximumHealth = value;
            if (currentHealth > value) currentHealth = value;
        }

        public void SetCurrentHealth(double value)
        {
            currentHealth = Math.Max(0, Math.Min(value, _maximumHealth));
        }

        public bool TakeDamage(ref Damage damage)
        {
            double dealt = 0;
            return TakeDamage(ref damage, ref dealt);
        }

        // Lowers the shields, then the current health, by the damage's amount and raises onTookDamage; at 0 the owner dies.
        // An invulnerable owner takes nothing.
        public bool TakeDamage(ref Damage damage, ref double dealtDamage)
        {
            if (dead || damage.@null || (owner != null && owner.invulnerable.value)) return false;
            Damage original = damage;
            double left = damage.amount;
            foreach (object key in new List<object>(_shields.Keys))
            {
                double taken = Math.Min(_shields[key], left);
                SetShield(key, _shields[key] - taken);
                left -= taken;
            }
            dealtDamage = Math.Min(currentHealth, left);
            currentHealth -= dealtDamage;
            onTookDamage?.Invoke(in original, in damage, dealtDamage);
            if (currentHealth <= 0)
            {
                dead = true;
                onDied?.Invoke();
            }
            return true;
        }

        public void Revive()
        {
            dead = false;
            currentHealth = _maximumHealth;
        }

        public void Heal(double amount)
        {
            if (dead) return;
            currentHealth = Math.Min(_maximumHealth, currentHealth + amount);
        }

        // Lowers the current health without a damage (no onTookDamage); returns what was taken. At 0 the owner dies.
        public double TakeHealth(double amount)
        {
            if (dead) return 0;
            double taken = Math.Min(currentHealth, amount);
            currentHealth -= taken;
            if (currentHealth <= 0)
            {
                dead = true;
                onDied?.Invoke();
            }
            return taken;
        }
    }

    public partial class CharacterHealth : Health
    {
    }

    public partial class CharacterStatus : MonoBehaviour
    {
        public enum Kind { Stun, Freeze, Burn, Wound, Bleed }

        private readonly HashSet<Kind> _applying = new HashSet<Kind>();

        public readonly Effect burn = new Effect();

        public Character owner { get; set; }

        public bool freezed => IsApplying(Kind.Freeze);

        public bool IsApplying(Kind kind) => _applying.Contains(kind);

        // A wound given to a wounded target turns into a bleed.
        public bool Apply(Character attacker, ApplyInfo info)
        {
            if (info == null) return false;
            if (info.kind == Kind.Wound && _applying.Remove(Kind.Wound))
            {
                _applying.Add(Kind.Bleed);
                return true;
            }
            _applying.Add(info.kind);
            return true;
        }

        public void Remove(Kind kind) { _applying.Remove(kind); }

        public partial class ApplyInfo
        {
            public Kind kind;

            public ApplyInfo(Kind kind)
            {
                this.kind = kind;
            }
        }

        // The time left of a status and how long it lasts.
        public partial class Effect
        {
            public float duration;

            public float remainTime;
        }
    }

    public partial class Character : MonoBehaviour
    {
        public enum Type { TrashMob, Boss, Summoned, Trap, Player, PlayerMinion, Dummy, Barrel }

        public enum LookingDirection { Right, Left }

        public delegate void OnKilledDelegate(ITarget target, ref Damage damage);

        private Type _type;

        public Stat stat;

        public CharacterHealth health;

        public CharacterStatus status;

        public CharacterAbilityManager ability;

        public PlayerComponents playerComponents;

        public Characters.Movements.Movement movement;

        public CharacterAnimationController animationController;

        public Marks.Mark mark;

        public List<Characters.Actions.Action> actions = new List<Characters.Actions.Action>();

        public readonly CharacterChronometer chronometer = new CharacterChronometer();

        public readonly AttachList invulnerable = new AttachList();

        public OnKilledDelegate onKilled;

        public readonly PriorityList<GiveDamageDelegate> onGiveDamage = new PriorityList<GiveDamageDelegate>();

        public Action<Characters.Actions.Action> onStartAction;

        public Action<Characters.Actions.Action> onEndAction;

        public Action<Characters.Actions.Action> onCancelAction;

        public event GaveDamageDelegate onGaveDamage;

        public Type type
        {
            get { return _type; }
            set { _type = value; }
        }

        public bool liveAndActive => health != null && !health.dead && gameObject.activeInHierarchy;

        public LookingDirection lookingDirection { get; set; }

        // The motion that is playing, if any.
        public Motion motion { get; private set; }

        public Motion runningMotion => motion;

        private void Awake()
        {
            if (stat == null) stat = new Stat(this);
            if (health == null) health = GetComponent<CharacterHealth>();
            if (health != null)
            {
                health.owner = this;
                stat.SetBase(Stat.Kind.Health, health.maximumHealth);
            }
            if (status == null) status = GetComponent<CharacterStatus>();
            if (status != null) status.owner = this;
            if (ability == null) ability = GetComponent<CharacterAbilityManager>() ?? gameObject.AddComponent<CharacterAbilityManager>();
            ability.owner = this;
        }

        private void Update()
        {
            stat?.TakeTime(Time.deltaTime);
        }

        // Runs onGiveDamage (a handler returning true cancels), hands the damage to the target's
        // health, then raises onGaveDamage and, when the target died, onKilled.
        public bool TryAttackCharacter(ITarget target, ref Damage damage)
        {
            Character victim = target?.character;
            if (victim == null || victim.health == null || victim.health.dead) return false;
            Damage original = damage;
            for (int i = 0; i < onGiveDamage.Count; i++)
            {
                if (onGiveDamage[i](target, ref damage)) return false;
            }
            double dealt = 0;
            if (!victim.health.TakeDamage(ref damage, ref dealt)) return false;
            onGaveDamage?.Invoke(target, in original, in damage, dealt);
            if (victim.health.dead) onKilled?.Invoke(target, ref damage);
            return true;
        }

        // Hands the damage to the target, through its Target when it has one.
        public bool Attack(Character target, ref Damage damage)
        {
            if (target == null) return false;
            Target hit = target.GetComponentInChildren<Target>();
            if (hit != null) return TryAttackCharacter(hit, ref damage);
            return target.health != null && target.health.TakeDamage(ref damage);
        }

        public bool GiveStatus(Character target, CharacterStatus.ApplyInfo info)
        {
            if (target == null || target.status == null) return false;
            return target.status.Apply(this, info);
        }

        // Plays the motion; a different motion still running is cancelled first.
        public void DoMotion(Motion motion, float speed = 1f)
        {
            if (motion == null) return;
            if (this.motion != null && this.motion != motion && this.motion.running) CancelAction();
            motion.owner = this;
            this.motion = motion;
            motion.StartBehaviour(speed);
        }

        public void DoAction(Motion motion, float speedMultiplier, bool force)
        {
            DoMotion(motion, speedMultiplier);
        }

        // The running motion was cancelled: its action is cancelled too.
        public void CancelAction()
        {
            Motion m = motion;
            if (m == null) return;
            motion = null;
            m.CancelBehaviour();
            if (m.action != null) onCancelAction?.Invoke(m.action);
        }

        // The end of the running motion ends its action.
        internal void EndMotion(Motion m)
        {
            if (motion != m) return;
            motion = null;
            if (m.action != null) onEndAction?.Invoke(m.action);
        }

        internal void RaiseStartAction(Characters.Actions.Action action)
        {
            onStartAction?.Invoke(action);
        }
    }

    public partial class Target : MonoBehaviour, ITarget
    {
        private Character _character;

        public Character character
        {
            get { return _character != null ? _character : GetComponentInParent<Character>(); }
            set { _character = value; }
        }
    }

    // The abilities attached to a character: Add attaches a new instance (or refreshes the one of the
    // same ability), Remove detaches it, and UpdateTime removes the expired ones.
    public partial class CharacterAbilityManager : MonoBehaviour
    {
        private readonly List<IAbilityInstance> _abilities = new List<IAbilityInstance>();

        public Character owner { get; set; }

        public int Count => _abilities.Count;

        public IAbilityInstance this[int index] => _abilities[index];

        public IAbilityInstance GetInstance(IAbility ability)
        {
            for (int i = 0; i < _abilities.Count; i++)
            {
                if (_abilities[i].ability == ability) return _abilities[i];
            }
            return null;
        }

        public T GetInstance<T>() where T : class, IAbilityInstance
        {
            for (int i = 0; i < _abilities.Count; i++)
            {
                if (_abilities[i] is T t) return t;
            }
            return null;
        }

        public IAbilityInstance Add(IAbility ability)
        {
            IAbilityInstance inst = GetInstance(ability);
            if (inst != null)
            {
                inst.Refresh();
                return inst;
            }
            inst = ability.CreateInstance(owner);
            _abilities.Add(inst);
            inst.Attach();
            return inst;
        }

        public bool Remove(IAbility ability)
        {
            IAbilityInstance inst = GetInstance(ability);
            return inst != null && RemoveInstance(inst);
        }

        public bool Remove(AbilityInstance instance)
        {
            return RemoveInstance(instance);
        }

        private bool RemoveInstance(IAbilityInstance instance)
        {
            if (!_abilities.Remove(instance)) return false;
            instance.Detach();
            return true;
        }

        public bool Contains(IAbility ability) => GetInstance(ability) != null;

        private void Update()
        {
            UpdateTime(Time.deltaTime);
        }

        public void UpdateTime(float deltaTime)
        {
            for (int i = _abilities.Count - 1; i >= 0; i--)
            {
                IAbilityInstance inst = _abilities[i];
                inst.UpdateTime(deltaTime);
                if (inst.expired) RemoveInstance(inst);
            }
        }

        public T GetInstanceByInstanceType<T>() where T : class, IAbilityInstance
        {
            return GetInstance<T>();
        }
    }

    public partial class Minion : MonoBehaviour
    {
    }

    // A character's clocks: master runs the character, animation runs its animations.
    public partial class CharacterChronometer
    {
        public readonly Chronometer master = new Chronometer();

        public readonly Chronometer animation = new Chronometer();
    }

    // A clock whose speed is the product of the time scales attached to it; each lasts its duration.
    public partial class Chronometer
    {
        private readonly Dictionary<object, KeyValuePair<float, float>> _timeScales = new Dictionary<object, KeyValuePair<float, float>>();

        public float timeScale
        {
            get
            {
                float scale = 1f;
                foreach (KeyValuePair<float, float> s in _timeScales.Values)
                {
                    if (s.Value > Time.time) scale *= s.Key;
                }
                return scale;
            }
        }

        public void AttachTimeScale(object key, float timeScale, float duration)
        {
            _timeScales[key] = new KeyValuePair<float, float>(timeScale, Time.time + duration);
        }
    }

    public partial interface IAttackDamage
    {
        float amount { get; }
    }

    public partial class AttackDamage : MonoBehaviour, IAttackDamage
    {
        public int minAttackDamage;

        public int maxAttackDamage;

        // A roll between the minimum and the maximum.
        public float amount => UnityEngine.Random.Range((float)minAttackDamage, (float)maxAttackDamage);
    }

    public partial class TargetLayer
    {
        [SerializeField] private bool _allyBody;

        [SerializeField] private bool _foeBody;

        [SerializeField] private bool _allyProjectile;

        [SerializeField] private bool _foeProjectile;
    }

    public static partial class TargetFinder
    {
        // Clears results and fills it with the characters on the mask's layers within radius of origin.
        public static void FindCharacterInRange(Vector2 origin, float radius, LayerMask layerMask, List<Character> results)
        {
            results.Clear();
            foreach (Character c in UnityEngine.Object.FindObjectsOfType<Character>())
                if ((layerMask.value & (1 << c.gameObject.layer)) != 0
                    && Vector2.Distance(origin, c.transform.position) <= radius)
                    results.Add(c);
        }

        // Clears results and fills it with the characters on the mask's layers inside the collider's bounds.
        public static void FindCharacterInRange(Collider2D collider, LayerMask layerMask, List<Character> results)
        {
            results.Clear();
            if (!collider.enabled) return;
            Vector3 min = collider.bounds.min, max = collider.bounds.max;
            foreach (Character c in UnityEngine.Object.FindObjectsOfType<Character>())
            {
                Vector3 p = c.transform.position;
                if ((layerMask.value & (1 << c.gameObject.layer)) != 0
                    && p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y)
                    results.Add(c);
            }
        }
    }

    // A pooled prefab that runs its operations once spawned.
    public partial class OperationRunner : MonoBehaviour
    {
        [SerializeField] private OperationInfos _operationInfos;

        public OperationInfos operationInfos => _operationInfos;

        public PoolObject poolObject => GetComponent<PoolObject>();

        // Makes a copy of this runner (the prefab) in the scene, through its pool object when it has one.
        public OperationRunner Spawn()
        {
            PoolObject pool = poolObject;
            return pool != null ? pool.Spawn(true).GetComponent<OperationRunner>() : Instantiate(this);
        }
    }

    public partial class MotionTypeBoolArray : Plugins.Common.EnumArray<Damage.MotionType, bool>
    {
    }

    public partial class AttackTypeBoolArray : Plugins.Common.EnumArray<Damage.AttackType, bool>
    {
    }

    public partial class CharacterAnimationController : MonoBehaviour
    {
        public AnimationInfo current { get; private set; }

        public float speed { get; private set; }

        // Plays the animation over the given length at the given speed.
        public void Play(AnimationInfo animationInfo, float length, float speed)
        {
            current = animationInfo;
            this.speed = speed;
        }

        public partial class AnimationInfo
        {
        }
    }
}
