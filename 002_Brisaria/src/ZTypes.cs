/*
 * Lets native code carry managed objects as opaque pointers. Each object is held by a GCHandle,
 * whose IntPtr form is passed across. CreateCallback turns a delegate and such a parameter into a
 * native callback object. When a parameter exists, the equality, hash and free callbacks built
 * once in the static constructor go with it, so native code can compare, hash and release the
 * handle. CallbackParameter bundles a weakly held target ZObject, an extra value and the user
 * delegate.
 */
using System;
using System.Runtime.InteropServices;

using Brisaria.CardClient;
using Brisaria.Interop;

namespace Brisaria
{
	public static class ZTypes
	{
		public const CharSet CharSet = CharSet.Auto;
		/// <summary>
		/// Set once in the static constructor: true only for the Windows platform IDs listed there.
		/// </summary>
		public static readonly bool WCharApi;

		#region Callback Support

		/// <summary>
		/// These signatures must match what native code calls through the function pointers below.
		/// </summary>
		private delegate int ZPointerEqualsProc(IntPtr ptr, IntPtr otherPtr, out bool result, IntPtr pParam);

		private delegate int ZPointerFreeProc(IntPtr ptr, IntPtr pParam);

		private delegate int ZPointerGetHashCodeProc(IntPtr ptr, out int value, IntPtr pParam);

		// Don't let GC collect the callbacks passed to native code since there's no good way
		// to explicitly free them. MS suggests to just declare them as static instances.
		private static readonly ZPointerEqualsProc PointerEqualsProc;
		private static readonly ZPointerGetHashCodeProc PointerGetHashCodeProc;
		private static readonly ZPointerFreeProc PointerFreeProc;
		/// <summary>
		/// Taken once, so native code always receives the same addresses for the delegates held
		/// above.
		/// </summary>
		private static readonly IntPtr pPointerEqualsProc;
		private static readonly IntPtr pPointerGetHashCodeProc;
		private static readonly IntPtr pPointerFreeProc;

		static ZTypes()
		{
			// Doing initialization here should ensure pointers stay the same and all
			// internal types are initialized before we try to invoke callbacks.
			PointerEqualsProc = (IntPtr ptr, IntPtr otherPtr, out bool result, IntPtr pParam) =>
			{
				try
				{
					// Both pointers are GCHandle pointers, and equality goes by the targets'
					// Equals, so two CallbackParameters with equal delegates match.
					var handle = GCHandle.FromIntPtr(ptr);
					var otherHandle = GCHandle.FromIntPtr(otherPtr);

					result = Equals(handle.Target, otherHandle.Target);
					return ZResult.Ok;
				}
				catch (Exception exception)
				{
					result = false;
					// Exceptions are not let through to the native caller; SetLastError records
					// them and supplies the status code to return.
					return ZResult.SetLastError(exception);
				}
			};

			PointerFreeProc = (IntPtr ptr, IntPtr pParam) =>
			{
				try
				{
					// The handle is freed only when pParam is zero; a nonzero pParam leaves it
					// allocated.
					if (pParam == IntPtr.Zero)
						GCHandle.FromIntPtr(ptr).Free();
					return ZResult.Ok;
				}
				catch (Exception exception)
				{
					return ZResult.SetLastError(exception);
				}
			};

			PointerGetHashCodeProc = (IntPtr ptr, out int value, IntPtr pParam) =>
			{
				try
				{
					var handle = GCHandle.FromIntPtr(ptr);
					value = handle.Target.GetHashCode();
					return ZResult.Ok;
				}
				catch (Exception exception)
				{
					value = 0;
					return ZResult.SetLastError(exception);
				}
			};

			pPointerEqualsProc = Marshal.GetFunctionPointerForDelegate(PointerEqualsProc);
			pPointerGetHashCodeProc = Marshal.GetFunctionPointerForDelegate(PointerGetHashCodeProc);
			pPointerFreeProc = Marshal.GetFunctionPointerForDelegate(PointerFreeProc);

			var platform = Environment.OSVersion.Platform;

			WCharApi = platform == PlatformID.Win32NT || platform == PlatformID.Win32S || platform == PlatformID.Win32Windows ||
				platform == PlatformID.WinCE;
		}

		public static object GetObjectFromPointer(IntPtr ptr)
		{
			if (ptr == IntPtr.Zero)
				return null;

			return GCHandle.FromIntPtr(ptr).Target;
		}

		public static IntPtr GetPointerForObject(object obj)
		{
			if (obj == null)
				return IntPtr.Zero;

			// A normal GCHandle keeps obj reachable until it is freed through FreeObjectPointer or
			// the native free callback.
			return GCHandle.ToIntPtr(GCHandle.Alloc(obj));
		}

		public static void FreeObjectPointer(IntPtr ptr)
		{
			if (ptr != IntPtr.Zero)
				GCHandle.FromIntPtr(ptr).Free();
		}

		[DllImport(ZCardClient.LibraryName)]
		private static extern int ZCallbackCreate(IntPtr pProc, IntPtr pParam, out HZObject hCallback);

		public static HZObject CreateCallback(Delegate callback, object param)
		{
			// GetFunctionPointerForDelegate does not root callback, so the caller must keep that
			// delegate reachable while native code may call it.
			var pCallback = Marshal.GetFunctionPointerForDelegate(callback);
			var pParam = GetPointerForObject(param);

			try
			{
				// With a null param, ZCallbackCreate gets a zero pointer and no free, equals or
				// hash callbacks.
				ZResult.Check(pParam != IntPtr.Zero ? ZCallbackCreateExternal(pCallback, pParam, pPointerFreeProc,
					pPointerEqualsProc, pPointerGetHashCodeProc, out var hCallback) : ZCallbackCreate(
						pCallback, pParam, out hCallback));

				// On success the native object owns the handle; zeroing pParam stops finally from
				// freeing it, while a failed Check throws first and finally frees it.
				pParam = IntPtr.Zero;
				return hCallback;
			}
			finally
			{
				FreeObjectPointer(pParam);
			}
		}

		[DllImport(ZCardClient.LibraryName)]
		private static extern int ZCallbackCreateExternal(IntPtr pProc, IntPtr pParam, IntPtr pFreeProc,
			IntPtr pEqualsProc, IntPtr pGetHashCodeProc, out HZObject hCallback);

		/// <summary>
		/// A null del yields null and no native object; otherwise the delegate itself becomes the
		/// parameter.
		/// </summary>
		public static HZObject CreateCallback(Delegate callback, Delegate del) => 
			del != null ? CreateCallback(callback, param: del) : null;

		public static HZObject CreateCallback(Delegate callback, ZObject target, Delegate del) => 
			CreateCallback(callback, target, param: null, del: del);

		public static HZObject CreateCallback(Delegate callback, ZObject target, object param, Delegate del)
		{
			if (del == null)
				return null;

			return CreateCallback(callback, new CallbackParameter(target, param, del));
		}

		public sealed class CallbackParameter
		{
			private readonly WeakReference _target;
			private readonly Delegate _del;

			internal CallbackParameter(ZObject target, object param, Delegate del)
			{
				// The weak reference lets the callback exist without keeping the target ZObject
				// alive.
				_target = target?.WeakThis;

				Param = param;
				_del = del ?? throw new ArgumentNullException(nameof(del));
			}

			/// <summary>
			/// The live target is used while the weak reference resolves; otherwise, or when no
			/// target was given, hObject is wrapped through FromHandle&lt;T&gt;.
			/// </summary>
			public object GetTarget<T>(IntPtr hObject) where T : ZObject => 
				(T)_target?.Target ?? ZObject.FromHandle<T>(hObject, false, true);

			public object Param { get; }
			public Delegate Delegate => _del;

			/// <summary>
			/// Hash and equality use only the delegate, ignoring Param and target; the native
			/// equals and hash callbacks reach these through the GCHandle targets.
			/// </summary>
			public override int GetHashCode() => _del.GetHashCode();

			public override bool Equals(object obj)
			{
				var other = obj as CallbackParameter;

				if (other == null)
					return false;

				return _del.Equals(other._del);
			}
		}

		#endregion
	}
}
