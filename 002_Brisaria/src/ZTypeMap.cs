using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

using Brisaria.CardClient;
using Brisaria.Interop;

namespace Brisaria
{
	/// <summary>
	/// Maps native type handles to registrations and managed types back to registrations. The
	/// forward map rejects duplicate handles, while the reverse map keeps the first registration
	/// for a managed type.
	/// </summary>
	public static class ZTypeMap
	{
		private static readonly object TypeMapLock = new object();
		private static readonly Dictionary<IntPtr, ZTypeReg> TypeMap = new Dictionary<IntPtr, ZTypeReg>();
		private static readonly Dictionary<Type, ZTypeReg> ReverseTypeMap = new Dictionary<Type, ZTypeReg>();
		private static readonly Dictionary<Type, object> WarmedUpTypes = new Dictionary<Type, object>();

		public static void Add(ZObject.NativeGetType typeOf, Type type, ZObject.NativeFromHandle fromHandle,
			params Type[] relatedTypes)
		{
			Add(new ZObjectReg(typeOf, type, fromHandle), relatedTypes);
		}

		public static void WarmUp(params Type[] types)
		{
			if (types != null)
				foreach (var type in types)
					WarmUp(type);
		}

		public static void WarmUp(Type type)
		{
			PropertyInfo nativeTypeProperty = null;

			// The lock is to be able to guarantee we can initialize each type
			// in a thread-safe way without performance regressions.
			lock (WarmedUpTypes)
			{
				// A type is recorded at most once. Types without a readable public static
				// NativeType property of type ZType are marked here and never revisited.
				if (!WarmedUpTypes.ContainsKey(type))
				{
					// Access the NativeType property to initialize types via their module
					// initializers.
					if (IsSupported(type))
					{
						var propertyInfo = type.GetProperty("NativeType", BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public);

						nativeTypeProperty = propertyInfo?.CanRead == true
							&& propertyInfo.PropertyType == typeof(ZType) ? propertyInfo : null;
					}

					if (nativeTypeProperty == null)
					{
						WarmedUpTypes.Add(type, null);
						return;
					}
				}
			}

			// Referencing the NativeType property under the object map lock to ensure there
			// can not be deadlocks from indirect internal synchronization.
			if (nativeTypeProperty != null)
			{
				lock (HZHandle.ObjectMap)
				{
					lock (WarmedUpTypes)
					{
						// This is checked again because another thread may have warmed the type
						// between the two lock sections. Marking the type before reading the
						// property keeps a reentrant WarmUp of the same type from reading it
						// twice.
						if (!WarmedUpTypes.ContainsKey(type))
						{
							WarmedUpTypes.Add(type, null);
							// Reading the property runs the type's static constructor, which
							// registers the type in the map.
							nativeTypeProperty.GetValue(null, null);
						}
					}
				}
			}
		}

		#region Internal

		/// <summary>
		/// This is an exact or interface check only, without walking base types.
		/// </summary>
		internal static bool Is<T>(Type value)
		{
			// Returns true if T is the same type as value, or if the given type implements T.
			// Does NOT return true if an inherited type of value implements T.
			return typeof(T).IsAssignableFrom(value);
		}

		internal static bool IsInstance(Type type, object value)
		{
			return type.IsInstanceOfType(value);
		}

		[DllImport(ZCardClient.LibraryName)]
		private static extern int ZTypeGetBaseType(HZType hType, out HZType hValue);

		/// <summary>
		/// Warming the expected type first registers its native handle, so the lookup below can
		/// find it.
		/// </summary>
		internal static ZTypeReg Get(HZType hType, Type expectedType)
		{
			ZObject.EnsureRegistered();

			if (expectedType != null)
				WarmUp(expectedType);

			lock (TypeMapLock)
				return Get(hType);
		}

		internal static ZTypeReg Get(Type type)
		{
			ZObject.EnsureRegistered();
			WarmUp(type);

			lock (TypeMapLock)
			{
				ZTypeReg value;
				// This walks up managed base types until a registration is found. It returns null
				// if no type in the chain is registered.
				while (!ReverseTypeMap.TryGetValue(type, out value))
				{
					type = type.BaseType;

					if (type == null)
						break;
				}

				return value;
			}
		}

		/// <summary>
		/// The registered type handles are disposed, and both maps are emptied so that no
		/// registration with a disposed handle is found or kept in place of a new one.
		/// </summary>
		internal static void Clear()
		{
			lock (TypeMapLock)
			{
				foreach (var reg in TypeMap)
					reg.Value.Handle.Dispose();

				TypeMap.Clear();
				ReverseTypeMap.Clear();
			}

			lock (WarmedUpTypes)
				WarmedUpTypes.Clear();
		}

		// Assumes lock was taken and the library's types have already been initialized.
		private static ZTypeReg Get(HZType hType)
		{
			// For an unknown native type, this recurses through native base types until one is
			// registered. It returns null when the base handle is invalid.
			if (!TypeMap.TryGetValue(hType.DangerousGetHandle(), out var typeReg))
			{
				ZResult.Check(ZTypeGetBaseType(hType, out var hBaseType));

				using (hBaseType)
					return hBaseType.IsInvalid ? null : Get(hBaseType);
			}

			return typeReg;
		}

		private static void Add(ZTypeReg typeReg, Type[] relatedTypes)
		{
			ZObject.EnsureRegistered();

			// An invalid type handle is skipped silently and is never registered.
			if (typeReg.Handle.IsInvalid)
				return;

			lock (TypeMapLock)
			{
				if (TypeMap.ContainsKey(typeReg.Handle.DangerousGetHandle()))
					throw new InvalidOperationException("Type map already contains specified type");

				TypeMap.Add(typeReg.Handle.DangerousGetHandle(), typeReg);

				if (!ReverseTypeMap.ContainsKey(typeReg.Type))
					ReverseTypeMap.Add(typeReg.Type, typeReg);
			}

			// Related types are warmed outside TypeMapLock so that their static constructors can
			// register themselves without running under this lock.
			if (relatedTypes != null)
				foreach (var type in relatedTypes)
					WarmUp(type);
		}

		private static bool IsSupported(Type value)
		{
			return !value.IsGenericTypeDefinition && !value.IsArray && !value.IsEnum && !value.IsInterface &&
				!typeof(Delegate).IsAssignableFrom(value);
		}

		#endregion
	}
}
