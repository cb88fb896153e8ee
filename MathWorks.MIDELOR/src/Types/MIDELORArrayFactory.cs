/*
 * Abstract converter between managed objects and array handles, with a lazily created default
 * implementation used by arrays that have no provider of their own.
 */
using System;
using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Types.Impl;
using MathWorks.MIDELOR.Types.SafeHandles;

namespace MathWorks.MIDELOR.Types
{
    internal abstract class MIDELORArrayFactory
    {
        private static MIDELORArrayFactory _Default = null;
        public static MIDELORArrayFactory Default
        {
            get
            {
                if (!(_Default is null))
                {
                    return _Default;
                }
                // A missing native library surfaces as MIDELORNotAvailableException; _Default then
                // stays null, so the next access tries again.
                try
                {
                    _Default = new MIDELORArrayFactoryImpl();
                }
                catch (DllNotFoundException e)
                {
                    throw MIDELORNotAvailableException.FromDllNotFound(e);
                }
                return _Default;
            }
        }

        internal abstract ArrayImplHandle ManagedToMIDELOR(object managedObject);
        internal abstract object MIDELORToManaged(MIDELORProvider midelor, ArrayImplHandle arrayHandle, Type targetType);
        
        internal abstract object WrapArrayImplHandle(MIDELORProvider midelor, ArrayImplHandle array);
    }
}
