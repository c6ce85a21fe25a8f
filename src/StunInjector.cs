using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ZalmeZo;
using Characters;
using Characters.Operations;
using Characters.Projectiles.Operations;

namespace ZalmeZo
{
    // ======================================================================
    // 眩晕通用注入（StunInjector）
    //
    // 把预制的 `Characters.CharacterStatus.ApplyInfo(Kind.Stun)` 挂到一个
    //   ApplyStatus 操作上，再包进一个新的 TargetedOperationInfo。
    //
    // 注入方式：在触发者自身的操作容器（TargetedOperationInfo.Subcomponents）里
    //   追加这个 TargetedOperationInfo：_components 换成长度 +1 的新数组对象
    //   （_fComponents.SetValue(obj,newArr) 模式）。只插入一个 ApplyStatus 槽
    //   （时间偏移 0）。
    // ======================================================================
    internal static class StunInjector
    {
        // 概率为整数百分比，注入时限制在 [1,100]。
        internal const int Chance = 100;

        /// <summary>
        /// The reflected members are resolved once by Init and shared by every Ensure call.
        /// </summary>
        private static System.Type _tInfo;
        private static FieldInfo _fComponents, _fInfoTime, _fInfoOp;
        private static FieldInfo _fStatus, _fChance;
        /// <summary>
        /// Built once; every ApplyStatus created here gets this same instance as its status.
        /// </summary>
        private static CharacterStatus.ApplyInfo _stun;  // 预制，静态缓存

        internal static bool Ready { get { return _fComponents != null; } }

        internal static CharacterStatus.ApplyInfo StunInfo
        {
            get
            {
                // The object cast makes this a plain reference null test that bypasses any
                // overloaded ==.
                if ((object)_stun == null)
                    _stun = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Stun);
                return _stun;
            }
        }

        /// <summary>反射解析内部类型 & 字段。幂等。</summary>
        internal static bool Init()
        {
            // Repeated calls return at once after a successful resolve, so each patch may call
            // Init during its own install.
            if (Ready) return true;
            // TargetedOperationInfo.Subcomponents(嵌套类型) 从 ApplyStatus 所在程序集解析
            System.Type refT = typeof(ApplyStatus);
            // throwOnError is false, so a missing type yields null and is reported by the check
            // below.
            _tInfo = refT.Assembly.GetType("Characters.Operations.TargetedOperationInfo", false);
            var tSub = _tInfo != null ? _tInfo.GetNestedType("Subcomponents",
                BindingFlags.Public | BindingFlags.NonPublic) : null;
            // FindField walks base types, so the field is found even when a base class declares
            // it.
            _fComponents = tSub != null ? FindField(tSub, "_components") : null;
            _fInfoTime = _tInfo != null ? AccessTools.Field(_tInfo, "_timeToTrigger") : null;
            _fInfoOp = _tInfo != null ? AccessTools.Field(_tInfo, "_operation") : null;
            _fStatus = AccessTools.Field(refT, "_status");
            _fChance = AccessTools.Field(refT, "_chance");
            if (_tInfo == null || _fComponents == null || _fInfoTime == null ||
                _fInfoOp == null || _fStatus == null || _fChance == null)
            {
                D.Err("[STUN] 反射依赖缺失（tInfo=" + (_tInfo != null) +
                      " comps=" + (_fComponents != null) +
                      " time=" + (_fInfoTime != null) +
                      " op=" + (_fInfoOp != null) +
                      " status=" + (_fStatus != null) +
                      " chance=" + (_fChance != null) + "）");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 在 holder 的操作容器里插入一个 ApplyStatus(Kind.Stun) 操作。
        /// fSub 是 holder 上类型为 TargetedOperationInfo.Subcomponents 的字段。
        /// 幂等：容器里已有 ApplyStatus 时不再注入。
        /// </summary>
        internal static bool Ensure(Component holder, FieldInfo fSub,
                                    string tag, int chance = Chance)
        {
            try
            {
                if (holder == null || fSub == null || !Ready) return false;
                var sub = fSub.GetValue(holder);
                if (sub == null) return false;
                // A null array counts as empty: n is 0 and the new array holds only the stun
                // entry.
                var arr0 = _fComponents.GetValue(sub) as Array;
                int n = arr0 == null ? 0 : arr0.Length;

                // HasAny：已含 ApplyStatus 则视为已注入（幂等）
                for (int i = 0; i < n; i++)
                {
                    var item = arr0.GetValue(i);
                    if (item == null) continue;
                    // Any ApplyStatus counts, not only a stun one, so a container that already
                    // applies some status is left as it is.
                    if (_fInfoOp.GetValue(item) is ApplyStatus) return false;
                }

                // CreateInfo：AddComponent(Type) 让 Unity 默认初始化，再手填字段
                var newInfo = holder.gameObject.AddComponent(_tInfo);
                var apply = holder.gameObject.AddComponent<ApplyStatus>();
                if (newInfo == null || apply == null)
                {
                    if (D.Once("stun_add_null")) D.Err("[STUN] AddComponent 返回 null（" + tag + "）");
                    return false;
                }
                // Zero delay: the stun fires at the moment the container is triggered.
                _fInfoTime.SetValue(newInfo, 0f);
                _fInfoOp.SetValue(newInfo, apply);
                _fStatus.SetValue(apply, StunInfo);
                // The chance is kept within [1,100]: 150 becomes 100, and 0 or -5 becomes 1.
                _fChance.SetValue(apply, Mathf.Clamp(chance, 1, Chance));

                // Resize：建长度 +1 的新数组，复制旧元素后写回 _components
                var newArr = Array.CreateInstance(
                    _fComponents.FieldType.GetElementType(), n + 1);
                if (n > 0) Array.Copy(arr0, newArr, n);
                newArr.SetValue(newInfo, n);
                _fComponents.SetValue(sub, newArr);
                // Written once per tag, not on every injection.
                if (_logged.Add(tag))
                    D.Line("[STUN] " + tag + "：已挂眩晕（容器 " + n + " → " + (n + 1) +
                           " 个操作，chance=" + Mathf.Clamp(chance, 1, Chance) + "）");
                return true;
            }
            catch (Exception ex)
            {
                // Every exception ends in false, so a failure never escapes into the patched game
                // method.
                if (D.Once("stun_err_" + tag))
                    D.Err("[STUN] " + tag + " 注入异常: " + ex);
                return false;
            }
        }

        internal static FieldInfo FindField(System.Type type, string name)
        {
            // GetField does not return private fields that a base class declares, so each type is
            // asked in turn, stopping before object. Instance only, so static fields are never
            // matched.
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f;
            }
            return null;
        }
        private static readonly HashSet<string> _logged = new HashSet<string>();
    }
}
