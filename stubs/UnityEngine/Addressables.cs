// Stand-in for the Unity engine (not the real engine): Addressables and AsyncOperationHandle.
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    internal sealed class LoadOperation
    {
        internal object result;
        internal AsyncOperationStatus status;
        internal bool released;
    }

    /// <summary>Loads complete at once in this stand-in. default(handle) is invalid.</summary>
    public struct AsyncOperationHandle<TObject>
    {
        readonly LoadOperation m_op;

        internal AsyncOperationHandle(LoadOperation op) { m_op = op; }

        internal LoadOperation Operation { get { return m_op; } }

        public bool IsValid() { return m_op != null && !m_op.released; }
        public bool IsDone { get { return m_op != null; } }
        public AsyncOperationStatus Status { get { return m_op != null ? m_op.status : AsyncOperationStatus.None; } }
        public TObject Result { get { return m_op != null && m_op.result is TObject ? (TObject)m_op.result : default(TObject); } }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<string, object> s_assets = new Dictionary<string, object>();

        /// <summary>Succeeds with the asset registered under key (when it is a TObject); fails with a null Result otherwise.</summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new LoadOperation { status = AsyncOperationStatus.Failed };
            object asset;
            if (key != null && s_assets.TryGetValue(key.ToString(), out asset) && asset is TObject)
            {
                op.result = asset;
                op.status = AsyncOperationStatus.Succeeded;
            }
            return new AsyncOperationHandle<TObject>(op);
        }

        /// <summary>Nothing is unloaded; the handle just becomes invalid.</summary>
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            if (handle.Operation != null) handle.Operation.released = true;
        }

        // ---- stand-in only ----
        public static void Register(string key, object asset) { s_assets[key] = asset; }

        internal static void ResetAll() { s_assets.Clear(); }
    }
}
