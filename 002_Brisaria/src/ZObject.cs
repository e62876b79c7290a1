/*
 * Wraps objects from the native ZCardClient library in managed ZObject instances and moves
 * strings, byte data and object handles across that boundary. The native getters use two calls:
 * one with no buffer reports the needed size or count, and a second fills a buffer; the static
 * GetString, GetData and GetObjects helpers make both calls, and the instance overloads bind this
 * object's Handle into the same helpers. Raw and wrapped handles become wrappers through the
 * private FromHandle, which reuses an existing wrapper where it can and otherwise uses the factory
 * ZTypeMap has registered for the handle's native type.
 */
using System;
using System.Runtime.InteropServices;
using Brisaria.Interop;

namespace Brisaria
{
    public class ZObject : ZAbstractObject, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Native getter that yields a type handle; a registration calls it to learn which native
        /// type a managed class stands for.
        /// </summary>
        public delegate int NativeGetType(out HZType hType);

        /// <summary>
        /// Factory stored in a registration; the private FromHandle calls it to build a wrapper
        /// when no existing wrapper is found for a handle.
        /// </summary>
        public delegate ZObject NativeFromHandle(HZObject handle);

        /// <summary>
        /// Native notification signature: the object that changed, a pointer to the property name
        /// string, and the parameter attached when the callback was created.
        /// </summary>
        protected delegate int ZObjectPropertyChangedCallback(nint hObject, nint pPropertyName, nint pParam);

        /// <summary>
        /// GetString calls this first with a null buffer and size 0 and reads the result as the
        /// needed length, then calls it again with a buffer and reads the result as the length
        /// written.
        /// </summary>
        public delegate int NativeGetString(nint value, int valueSize);

        public delegate int NativeGetStringWithHandle(HZObject hHandle, nint value, int valueSize);

        /// <summary>
        /// Unlike the string getter, the size comes back through the out parameter, so the return
        /// value only carries success or failure.
        /// </summary>
        public delegate int NativeGetData(nint value, nuint valueSize, out nuint size);

        public delegate int NativeGetDataWithHandle(HZObject hHandle, nint value, nuint valueSize, out nuint size);

        public delegate int NativeGetObject(out HZObject hValue);

        public delegate int NativeGetObjectWithHandle(HZObject hHandle, out HZObject hValue);

        /// <summary>
        /// arhValues points to an unmanaged array of raw handles; GetObjects reads the return value
        /// as a count, first of the handles available and then of those written.
        /// </summary>
        public delegate int NativeGetObjects(nint arhValues, int valuesLength);

        public delegate int NativeGetObjectsWithHandle(HZObject hHandle, nint arhValues, int valuesLength);

        /// <summary>
        /// One delegate instance, held in a static field, serves every PropertyChanged subscription
        /// on every ZObject and stays reachable for the life of the type.
        /// </summary>
        private static readonly ZObjectPropertyChangedCallback PropertyChangedCallback;

        [DllImport("ZCardClient", EntryPoint = "ZObjectTypeOf")]
        private static extern int ZObjectTypeOf(out HZType hValue);

        [DllImport("ZCardClient", EntryPoint = "ZObjectGetType")]
        private static extern int ZObjectGetType(HZObject hObject, out HZType hType);

        [DllImport("ZCardClient", EntryPoint = "ZObjectEquals")]
        private static extern int ZObjectEquals(HZObject hObject, HZObject hOtherObject, out bool result);

        [DllImport("ZCardClient", EntryPoint = "ZObjectGetHashCode")]
        private static extern int ZObjectGetHashCode(HZObject hObject, out int value);

        [DllImport("ZCardClient", EntryPoint = "ZObjectCompareTo")]
        private static extern int ZObjectCompareTo(HZObject hObject, HZObject hOtherObject, out int value);

        [DllImport("ZCardClient", EntryPoint = "ZObjectClone")]
        private static extern int ZObjectClone(HZObject hObject, out HZObject hClonedObject);

        [DllImport("ZCardClient", CharSet = CharSet.Auto, EntryPoint = "ZObjectAddPropertyChanged")]
        internal static extern int ZObjectAddPropertyChanged(HZObject hObject, HZObject hCallback);

        [DllImport("ZCardClient", CharSet = CharSet.Auto, EntryPoint = "ZObjectRemovePropertyChanged")]
        internal static extern int ZObjectRemovePropertyChanged(HZObject hObject, HZObject hCallback);

        static ZObject()
        {
            PropertyChangedCallback = PropertyChangedCallbackImpl;

            // Registers ZObject with its native type getter and a factory that wraps any handle
            // whose type has no more specific registration; it lists no related types to warm up.
            ZTypeMap.Add(new NativeGetType(ZObjectTypeOf), typeof(ZObject),
                h => new ZObject(h), Array.Empty<Type>());
        }

        protected ZObject(HZObject handle)
            : base(handle)
        {
        }

        [System.ComponentModel.Browsable(false)]
        public HZObject Handle => (HZObject)GetHandle();

        public static ZType NativeType
        {
            get { return GetType(ZObjectTypeOf); }
        }

        internal static void EnsureRegistered()
        {
        }

        /// <summary>
        /// Defaults to taking ownership of the raw handle and to not consulting the shared wrapper
        /// cache.
        /// </summary>
        public static T FromHandle<T>(nint hObject)
            where T : ZObject
        {
            return FromHandle<T>(hObject, true, false);
        }

        public static T FromHandle<T>(nint hObject, bool ownsHandle, bool cache)
            where T : ZObject
        {
            // A zero handle means no object, so null is returned without building any wrapper.
            if (hObject == 0)
                return null;

            HZObject hHandle;
            if (ownsHandle)
                hHandle = HZObject.Get(hObject);
            else
                hHandle = null;

            try
            {
                T value = null;
                // The raw handle is wrapped in a fresh HZObject; when ownsHandle is true the raw
                // value comes from the HZObject.Get result, which the outer finally disposes.
                HZObject hZObject =
                    new HZObject(hHandle != null ? hHandle.DangerousGetHandle() : hObject, ownsHandle);
                try
                {
                    value = FromHandle<T>(hZObject, cache);
                    return value;
                }
                finally
                {
                    // The fresh HZObject is disposed unless it became the new wrapper's own
                    // handle; for example, when an existing wrapper for the same native object is
                    // returned, that wrapper keeps its own handle and this one is released.
                    if (value == null || value.Handle != hZObject)
                        hZObject.Dispose();
                }
            }
            finally
            {
                if (ownsHandle)
                    hHandle?.Dispose();
            }
        }

        /// <summary>
        /// Overloads taking an HZObject default cache to false and leave all handle bookkeeping to
        /// the private FromHandle.
        /// </summary>
        public static T FromHandle<T>(HZObject handle)
            where T : ZObject
        {
            return FromHandle<T>(handle, false);
        }

        public static T FromHandle<T>(HZObject handle, bool cache)
            where T : ZObject
        {
            return (T)FromHandle(handle, cache, typeof(T));
        }

        protected string GetString(NativeGetStringWithHandle getString)
        {
            // The instance overloads below pass this object's Handle as the first argument, so
            // subclasses can hand a native getter that takes a handle straight to the static
            // two-call helpers.
            return GetString(
                delegate(nint value, int valueSize) { return getString.Invoke(Handle, value, valueSize); });
        }

        protected byte[] GetData(NativeGetDataWithHandle getData)
        {
            return GetData((nint value, nuint valueSize, out nuint ptr) =>
            {
                return getData.Invoke(Handle, value, valueSize, out ptr);
            });
        }

        protected T GetObject<T>(NativeGetObjectWithHandle getObject)
            where T : ZObject
        {
            return GetObject<T>((out HZObject hValue) => { return getObject.Invoke(Handle, out hValue); });
        }

        protected T GetObject<T>(NativeGetObjectWithHandle getObject, bool cache)
            where T : ZObject
        {
            return GetObject<T>(
                delegate(out HZObject hValue) { return getObject.Invoke(Handle, out hValue); }, cache);
        }

        protected T[] GetObjects<T>(NativeGetObjectsWithHandle getObjects)
            where T : ZObject
        {
            return GetObjects<T>(delegate(nint arhValues, int valuesLength)
            {
                return getObjects.Invoke(Handle, arhValues, valuesLength);
            });
        }

        protected T[] GetObjects<T>(NativeGetObjectsWithHandle getObjects, bool ownsHandles, bool cache)
            where T : ZObject
        {
            return GetObjects<T>(delegate(nint arhValues, int valuesLength)
            {
                return getObjects.Invoke(Handle, arhValues, valuesLength);
            }, ownsHandles, cache);
        }

        public static ZType GetType(NativeGetType getType)
        {
            // A failing native call throws here, before any handle exists that would need
            // releasing.
            ZResult.Check(getType(out HZType hValue));
            try
            {
                // The type handle takes the cached lookup path, so a ZType already tracked for the
                // same raw handle can be returned instead of a new one.
                return ZType.FromHandle<ZType>(hValue, true);
            }
            catch
            {
                // If wrapping fails, the handle is released here, because no wrapper took it over.
                hValue.Dispose();
                throw;
            }
        }

        public static string GetString(NativeGetString getString)
        {
            // The first call passes no buffer and returns the length; a negative result throws
            // through Check.
            int size = ZResult.Check(getString(IntPtr.Zero, 0));
            // Room for size + 1 units, the extra unit for a terminator, at 2 bytes per unit when
            // ZTypes.WCharApi is set and 1 otherwise; for a length of 5 that is 12 bytes or 6
            // bytes.
            nint ptr = Marshal.AllocHGlobal((ZTypes.WCharApi ? sizeof(char) : sizeof(byte)) * (size + 1));
            try
            {
                // The second call reports how many units it wrote, and only that many are
                // converted, so the terminator is not read.
                size = ZResult.Check(getString(ptr, size + 1));
                return GetString(ptr, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public static byte[] GetData(NativeGetData getData)
        {
            // The first call passes no buffer and learns the data length through the out
            // parameter.
            ZResult.Check(getData(IntPtr.Zero, 0, out nuint length));
            byte[] data = new byte[length];
            // The array is pinned so native code can write into it at a fixed address, and the pin
            // is freed in the finally block even when the second call throws.
            GCHandle pData = GCHandle.Alloc(data, GCHandleType.Pinned);

            try
            {
                // The second call's reported length replaces the local value, but the returned
                // array keeps the size taken from the first call.
                ZResult.Check(getData(pData.AddrOfPinnedObject(), length, out length));
            }
            finally
            {
                pData.Free();
            }

            return data;
        }

        public static T GetObject<T>(NativeGetObject getObject)
            where T : ZObject
        {
            return GetObject<T>(getObject, false);
        }

        public static T GetObject<T>(NativeGetObject getObject, bool cache)
            where T : ZObject
        {
            // On success the native getter hands over a handle that this method must either pass
            // to a wrapper or release.
            ZResult.Check(getObject(out HZObject hValue));
            try
            {
                // A handle with no native object yields null rather than an exception.
                return FromHandle<T>(hValue, cache);
            }
            catch
            {
                hValue.Dispose();
                throw;
            }
        }

        public static T[] GetObjects<T>(NativeGetObjects getObjects)
            where T : ZObject
        {
            return GetObjects<T>(getObjects, true, false);
        }

        public static T[] GetObjects<T>(NativeGetObjects getObjects, bool ownsHandles, bool cache)
            where T : ZObject
        {
            // The first call with no buffer returns how many handles are available; zero gives an
            // empty array with nothing allocated.
            int length = ZResult.Check(getObjects(IntPtr.Zero, 0));
            if (length == 0)
                return [];

            // One pointer-sized slot per handle; the finally block frees this buffer on every path
            // after it is allocated.
            nint handles = Marshal.AllocHGlobal(IntPtr.Size * length);
            int count = 0;
            try
            {
                // The second call returns how many slots it filled, which also bounds the cleanup
                // loop in the finally block.
                count = ZResult.Check(getObjects(handles, length));
                if (count == 0)
                    return [];

                T[] results = new T[Math.Min(count, length)];
                nint ptr = handles;
                for (int i = 0; i < count; ptr = ptr + IntPtr.Size, i++)
                {
                    nint handle = Marshal.ReadIntPtr(ptr);
                    // A zero slot gives a null entry in the result array, leaving the array length
                    // equal to the count.
                    if (handle == 0)
                    {
                        results[i] = null;
                        continue;
                    }
                    else
                    {
                        HZObject hHandle = null;
                        try
                        {
                            // The handling of each slot matches FromHandle(nint, bool, bool): an
                            // owned handle goes through HZObject.Get before a fresh HZObject wraps
                            // the raw value.
                            if (ownsHandles)
                                hHandle = HZObject.Get(handle);

                            T result = null;
                            HZObject hZObject = new HZObject(
                                hHandle != null ? hHandle.DangerousGetHandle() : handle, ownsHandles);
                            try
                            {
                                result = FromHandle<T>(hZObject, cache);
                                results[i] = result;

                                // Prevent it from being disposed in the finally clause
                                Marshal.WriteIntPtr(ptr, IntPtr.Zero);

                                continue;
                            }
                            finally
                            {
                                // If the slot did not become the new wrapper's handle, the fresh
                                // HZObject is disposed and the slot cleared. This covers a reused
                                // wrapper and an exception thrown while wrapping.
                                if (result == null || result.Handle != hZObject)
                                {
                                    hZObject.Dispose();
                                    // The wrapper closed the handle if it owned it, so the cleanup below must leave it
                                    Marshal.WriteIntPtr(ptr, IntPtr.Zero);
                                }
                            }
                        }
                        finally
                        {
                            if (ownsHandles)
                                hHandle?.Dispose();
                        }
                    }
                }

                return results;
            }
            finally
            {
                // Any slot left non-zero did not become an object and was not closed, for example
                // because an exception ended the loop early. Its handle is closed here, when owned,
                // so it is not leaked.
                nint ptr = handles;
                // Trace with 3 slots filled when wrapping slot 1 throws: slot 0 was zeroed after
                // it succeeded, slot 1 was zeroed by the inner finally, and only slot 2 is still
                // non-zero, so only its handle is released here.
                int written = Math.Min(count, length);
                for (int i = 0; i < written; ptr = ptr + IntPtr.Size, i++)
                {
                    nint value = Marshal.ReadIntPtr(ptr);
                    if (value == 0)
                        continue;

                    // The leftover raw value is wrapped only so that disposing the wrapper
                    // releases it according to ownsHandles.
                    HZObject hValue = new HZObject(value, ownsHandles);
                    hValue.Dispose();
                }

                Marshal.FreeHGlobal(handles);
            }
        }

        /// <summary>
        /// A null object maps to HZObject.Empty, so native calls that accept an optional object
        /// receive an empty handle rather than null.
        /// </summary>
        public static HZObject ToHandle(ZObject obj)
        {
            return obj?.Handle ?? HZObject.Empty;
        }

        public ZType GetNativeType()
        {
            // Passes the private instance GetType as the native getter, which asks for this
            // object's own native type; the static NativeType property instead asks for the type
            // registered for ZObject.
            return GetType(GetType);
        }

        public override bool Equals(object obj)
        {
            // The same reference is equal without a native call; any object that is not a ZObject
            // is unequal, and otherwise the native library decides.
            if (obj == this)
                return true;

            ZObject other = obj as ZObject;
            if (other == null)
                return false;

            ZResult.Check(ZObjectEquals(Handle, other.Handle, out bool result));
            return result;
        }

        public override int GetHashCode()
        {
            ZResult.Check(ZObjectGetHashCode(Handle, out int value));
            return value;
        }

        public int CompareTo(object obj)
        {
            if (obj == this)
                return 0;

            // Null sorts before every object; a non-ZObject argument cannot be compared natively,
            // so it raises ArgumentException.
            if (obj == null)
                return 1;

            ZObject other = obj as ZObject;
            if (other == null)
                throw new ArgumentException("obj is not of type ZObject");

            ZResult.Check(ZObjectCompareTo(Handle, other.Handle, out int value));
            return value;
        }

        public object Clone()
        {
            // The native clone returns a new handle that is owned here until the wrapper below
            // takes it.
            ZResult.Check(ZObjectClone(Handle, out HZObject returnValue));
            try
            {
                // The clone is wrapped as the most specific registered type for its native type,
                // and the result is still typed ZObject.
                return FromHandle<ZObject>(returnValue);
            }
            catch
            {
                returnValue.Dispose();
                throw;
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            // Each add and remove wraps the shared static callback, this object and the handler in
            // a new native callback handle, and the local handle is disposed once the native call
            // returns.
            add
            {
                using HZObject callback = ZTypes.CreateCallback(PropertyChangedCallback, this, value);
                ZResult.Check(ZObjectAddPropertyChanged(Handle, callback));
            }

            remove
            {
                using HZObject callback = ZTypes.CreateCallback(PropertyChangedCallback, this, value);
                ZResult.Check(ZObjectRemovePropertyChanged(Handle, callback));
            }
        }

        private static string GetString(nint ptr, int ptrLength)
        {
            // The character width must match the buffer size used in GetString(NativeGetString):
            // UTF-16 when ZTypes.WCharApi is set, ANSI otherwise.
            return ZTypes.WCharApi
                ? Marshal.PtrToStringUni(ptr, ptrLength)
                : Marshal.PtrToStringAnsi(ptr, ptrLength);
        }

        private static string GetString(nint ptr)
        {
            // This overload reads a string up to its terminator; the property name in native
            // notifications arrives in that form.
            return ZTypes.WCharApi
                ? Marshal.PtrToStringUni(ptr)
                : Marshal.PtrToStringAnsi(ptr);
        }

        private static int PropertyChangedCallbackImpl(nint hObject, nint pPropertyName, nint pParam)
        {
            try
            {
                // pParam carries the callback parameter created in the PropertyChanged accessors,
                // from which the handler and the sender are recovered.
                ZTypes.CallbackParameter callbackParameter = (ZTypes.CallbackParameter)ZTypes.GetObjectFromPointer(pParam);
                object target = callbackParameter.GetTarget<ZObject>(hObject);
                // The handler receives the wrapper found for hObject as the sender, together with
                // the property name.
                System.ComponentModel.PropertyChangedEventArgs e = new System.ComponentModel.PropertyChangedEventArgs(GetString(pPropertyName));
                ((System.ComponentModel.PropertyChangedEventHandler)callbackParameter.Delegate)(target, e);
                return ZResult.Ok;
            }
            catch (Exception error)
            {
                // Exceptions are not allowed to reach native code; they are recorded and returned
                // to the caller as a negative result code.
                return ZResult.SetLastError(error);
            }
        }

        private int GetType(out HZType type)
        {
            return ZObjectGetType(Handle, out type);
        }

        private static ZObject FromHandle(HZObject handle, bool cache, Type type)
        {
            // A null handle or type is a caller error, but an invalid handle only means no object
            // and returns null.
            if (handle == null)
                throw new ArgumentNullException(nameof(handle));

            if (type == null)
                throw new ArgumentNullException(nameof(type));

            if (handle.IsInvalid)
                return null;

            ZObject result = null;

            // The first lookup is the wrapper already linked to this handle; if it is still alive
            // but not of the requested type, InvalidCastException is thrown rather than building a
            // second wrapper.
            if (handle.WeakThis != null)
            {
                result = (ZObject)handle.WeakThis.Target;
                if (result != null && !ZTypeMap.IsInstance(type, result))
                    throw new InvalidCastException();
            }

            if (result == null)
            {
                bool isLocked = false;
                try
                {
                    // When cache is true, the ObjectMap lock is held from this lookup until the
                    // new wrapper is cached, so the check and the insertion take place as one step
                    // under that lock.
                    if (cache)
                    {
                        System.Threading.Monitor.Enter(HZHandle.ObjectMap);
                        isLocked = true;

                        if (HZHandle.ObjectMap.TryGetValue(handle.DangerousGetHandle(), out WeakReference value))
                        {
                            result = (ZObject)value.Target;
                            if (result != null && !ZTypeMap.IsInstance(type, result))
                                throw new InvalidCastException();
                        }
                    }

                    // A wrapper found in the map leads to ReleaseClaimedHandle on the passed
                    // handle; otherwise a new wrapper is built below and takes the handle.
                    if (result == null)
                    {
                        // The registration is chosen by the handle's native type, not by T;
                        // ZTypeMap walks up native base types until one is registered, and
                        // requesting T warms T up first.
                        ZResult.Check(ZObjectGetType(handle, out HZType hType));
                        try
                        {
                            ZObjectReg objReg = (ZObjectReg)ZTypeMap.Get(hType, type);
                            if (objReg == null)
                                throw new InvalidOperationException(
                                    "No types are registered yet for the specified handle type");

                            // A registration without a factory cannot produce instances, so it is
                            // treated as an error instead of being used.
                            if (objReg.FromHandle == null)
                                throw new InvalidOperationException("Registered type is expected to be static only");

                            result = objReg.FromHandle(handle);
                            // The factory may build a type unrelated to the requested one, for
                            // example when the native type is registered for a class that does not
                            // derive from T.
                            if (!ZTypeMap.IsInstance(type, result))
                                throw new InvalidCastException();

                            // Only a wrapper that passed the type check claims the handle and,
                            // when requested, enters the cache.
                            handle.ClaimHandle();

                            if (cache)
                                handle.Cache();

                            return result;
                        }
                        finally
                        {
                            // The temporary native type handle is released whether or not a
                            // wrapper was built.
                            hType.Dispose();
                        }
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
    }
}
