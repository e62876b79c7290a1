/*
 * Wraps native type handles as managed ZType objects, with equality and hashing delegated to the
 * native library. FromHandle uses the same lookup order as ZObject: first the wrapper already
 * linked to the handle, then the shared HZHandle.ObjectMap when cache is requested, and only then
 * a new wrapper. No registry is involved, because the private constructor wraps any native type
 * handle directly.
 */
using System.Runtime.InteropServices;
using Brisaria.Interop;

namespace Brisaria
{
    public class ZType : ZAbstractObject
    {
        [DllImport("ZCardClient", EntryPoint = "ZTypeEquals")]
        private static extern int ZTypeEquals(HZType hType, HZType hOtherType, out bool result);

        [DllImport("ZCardClient", EntryPoint = "ZTypeGetHashCode")]
        private static extern int ZTypeGetHashCode(HZType hType, out int value);

        private ZType(HZType type)
            : base(type)
        {
        }

        [System.ComponentModel.Browsable(false)]
        public HZType Handle => (HZType)GetHandle();

        internal static T FromHandle<T>(HZType handle)
            where T : ZType
        {
            return FromHandle<T>(handle, false);
        }

        internal static T FromHandle<T>(HZType handle, bool cache)
            where T : ZType
        {
            return (T)FromHandle(handle, cache, typeof(T));
        }

        private static ZType FromHandle(HZType handle)
        {
            return new ZType(handle);
        }

        /// <summary>
        /// Returns null for an invalid handle, and throws InvalidCastException if a reused wrapper
        /// is not of the requested type. When cache is true the ObjectMap lock is held from the
        /// lookup through handle.Cache(), so a concurrent cached request for the same raw handle
        /// cannot build a second wrapper in between.
        /// </summary>
        private static ZType FromHandle(HZType handle, bool cache, System.Type type)
        {
            if (handle == null)
                throw new System.ArgumentNullException(nameof(handle));

            if (type == null)
                throw new System.ArgumentNullException(nameof(type));

            if (handle.IsInvalid)
                return null;

            ZType result = null;

            if (handle.WeakThis != null)
            {
                result = (ZType)handle.WeakThis.Target;
                if (result != null && !ZTypeMap.IsInstance(type, result))
                    throw new System.InvalidCastException();
            }

            if (result == null)
            {
                bool isLocked = false;
                try
                {
                    if (cache)
                    {
                        System.Threading.Monitor.Enter(HZHandle.ObjectMap);
                        isLocked = true;

                        if (HZHandle.ObjectMap.TryGetValue(handle.DangerousGetHandle(), out System.WeakReference value))
                        {
                            result = (ZType)value.Target;
                            if (result != null && !ZTypeMap.IsInstance(type, result))
                                throw new System.InvalidCastException();
                        }
                    }

                    if (result == null)
                    {
                        // A new wrapper leads to ClaimHandle on the handle, and to Cache when
                        // requested; a reused wrapper leads to ReleaseClaimedHandle on the passed
                        // handle instead.
                        result = FromHandle(handle);
                        handle.ClaimHandle();

                        if (cache)
                            handle.Cache();
                    }
                    else
                        handle.ReleaseClaimedHandle();
                }
                finally
                {
                    if (isLocked)
                        System.Threading.Monitor.Exit(HZHandle.ObjectMap);
                }
            }

            return result;
        }

        public override bool Equals(object obj)
        {
            if (obj == this)
                return true;

            ZType other = obj as ZType;
            if (other == null)
                return false;

            // Two distinct wrappers may still be equal when the native library reports them equal,
            // and the hash code also comes from the native side.
            ZResult.Check(ZTypeEquals(Handle, other.Handle, out bool result));
            return result;
        }

        public override int GetHashCode()
        {
            ZResult.Check(ZTypeGetHashCode(Handle, out int value));
            return value;
        }
    }
}
