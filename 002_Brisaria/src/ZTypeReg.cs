/*
 * Records which managed class stands for a native type. The native type handle is fetched once, at
 * construction, and kept for the life of the registration; ZObjectReg adds the factory that builds
 * wrappers.
 */
using System;

namespace Brisaria
{
    internal class ZTypeReg
    {
        protected internal ZTypeReg(ZObject.NativeGetType typeOf, Type type)
        {
            if (typeOf == null)
                throw new ArgumentNullException(nameof(typeOf));

            if (type == null)
                throw new ArgumentNullException(nameof(type));

            // The getter runs immediately, so a failing native call throws here and no
            // registration is created.
            ZResult.Check(typeOf(out Interop.HZType hType));
            Handle = hType;
            Type = type;
        }

        public Interop.HZType Handle { get; }

        public Type Type { get; }
    }

    internal sealed class ZObjectReg : ZTypeReg
    {
        internal ZObjectReg(ZObject.NativeGetType typeOf, Type type, ZObject.NativeFromHandle fromHandle)
            : base(typeOf, type)
        {
            this.FromHandle = fromHandle;
        }

        public ZObject.NativeFromHandle FromHandle { get; }
    }
}
