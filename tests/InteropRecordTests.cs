/*
 * Tests the interop records that describe managed types, objects, exceptions, assemblies,
 * parameters and properties for native code. Each test builds a record with Alloc from a value or
 * a reflection object and checks its flags. Afterwards it releases what Alloc took, either with
 * Free or, for the type record, by freeing the ranks buffer and the handle one at a time.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using dotnetcli.interop;
using MathWorks.MIDELOR.Interface;
using MathWorks.MIDELOR.Interface.UnitTest;
using Xunit;

namespace MathWorks.MIDELOR.Tests
{
    public class InteropRecordTests
    {
        /// <summary>
        /// Holds one property for each case PropertyInfo_Flags checks: an indexer with a private
        /// setter, a static property and a write-only property.
        /// </summary>
        class PropertyHolder
        {
            public int this[int i] { get => i; private set { } }
            public static int Static { get; set; }
            public int WriteOnly { set { } }
        }

        /// <summary>
        /// A by-value array marked with [Out], used to show that the attribute alone sets neither
        /// IsOut nor ParameterTypeIsByRef.
        /// </summary>
        static void OutAttribute([Out] int[] values) { }

        [Fact]
        public void TypeInfo_MultiDimJaggedArray_ReportsRanksPerLevel()
        {
            // int[][,] has two levels: an outer one-dimensional array whose elements are
            // two-dimensional arrays. The ranks are therefore {1, 2}, NumArrayRanks is 2 and
            // JaggedNumDims is 1 + 2 = 3.
            var info = ManagedTypeInfo.Alloc(typeof(int[][,]));
            // Read the pointer field through the record's bytes, so no unsafe code is needed.
            var offset = (int)Marshal.OffsetOf<ManagedTypeInfo>("ArrayRanksPtr");
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<ManagedTypeInfo>(in info));
            var ranks = MemoryMarshal.Read<IntPtr>(bytes.Slice(offset));

            Assert.True(info.IsJaggedArray);
            Assert.True(info.IsMultiDimJaggedArray);
            Assert.Equal(3UL, info.JaggedNumDims);
            Assert.Equal(2UL, info.NumArrayRanks);
            // Each rank is read as an 8-byte Int64, outermost level first, at offsets 0 and 8.
            Assert.Equal(1L, Marshal.ReadInt64(ranks, 0));
            Assert.Equal(2L, Marshal.ReadInt64(ranks, 8));

            // The ranks buffer and the handle are released separately here.
            Marshal.FreeHGlobal(ranks);
            info.Handle.Free();
        }

        [Fact]
        public void ObjectInfo_Value_KeepsEmbeddedZeroAndEnumType()
        {
            var str = ManagedObjectInfo.Alloc("a\0b");
            var day = ManagedObjectInfo.Alloc(DayOfWeek.Friday);

            // The embedded zero survives, so the string is not cut at the first null character.
            // The enum comes back typed as DayOfWeek rather than as its underlying integer.
            Assert.Equal("a\0b", str.Value);
            Assert.Equal(DayOfWeek.Friday, Assert.IsType<DayOfWeek>(day.Value));

            str.Free();
            day.Free();
        }

        [Fact]
        public void ExceptionInfo_FlagsNeedExactlyOneDataKey()
        {
            // Sets each given key to true in Exception.Data.
            static Exception WithData(params string[] keys)
            {
                var e = new Exception();
                foreach (var key in keys)
                {
                    e.Data[key] = true;
                }
                return e;
            }

            var gac = ManagedExceptionInfo.Alloc(WithData("MightBeUserAccessingGAC"));
            var duplicate = ManagedExceptionInfo.Alloc(WithData("IsFromDuplicateAssembly"));
            var both = ManagedExceptionInfo.Alloc(WithData("MightBeUserAccessingGAC", "IsFromDuplicateAssembly"));
            var removed = ManagedExceptionInfo.Alloc(new PlatformNotSupportedException());

            Assert.True(gac.MightBeUserAccessingGAC);
            Assert.False(gac.IsFromDuplicateAssembly);
            Assert.True(duplicate.IsFromDuplicateAssembly);
            Assert.False(duplicate.MightBeUserAccessingGAC);
            // With both keys present, neither flag is set, so each flag needs its own key to
            // appear alone.
            Assert.False(both.MightBeUserAccessingGAC);
            Assert.False(both.IsFromDuplicateAssembly);
            // A PlatformNotSupportedException sets MightBeUserCallingRemovedAPI, while an
            // exception that only carries a data key does not.
            Assert.True(removed.MightBeUserCallingRemovedAPI);
            Assert.False(gac.MightBeUserCallingRemovedAPI);
        }

        [Fact]
        public void ExceptionInfo_UnmanagedDelegateException_CarriesOnlyNativePointer()
        {
            var info = ManagedExceptionInfo.Alloc(new UnmanagedDelegateException((IntPtr)0x1234));

            Assert.Equal((IntPtr)0x1234, info.ExceptionPtrPtrIfUnmanaged);
            // Only the pointer is recorded; Value stays null, so no managed exception object goes
            // with it.
            Assert.Null(info.Value);
        }

        [Fact]
        public void AssemblyInfo_IsBCL_OnlyForSharedFrameworkAssemblies()
        {
            // The core library that defines object counts as BCL; the test's own assembly does
            // not.
            var bcl = ManagedAssemblyInfo.Alloc(typeof(object).Assembly);
            var own = ManagedAssemblyInfo.Alloc(typeof(InteropRecordTests).Assembly);

            Assert.True(bcl.IsBCL);
            Assert.False(own.IsBCL);

            bcl.Free();
            own.Free();
        }

        [Fact]
        public void ObjectInfo_AllocatedFromUnloadingAssembly_SetAfterUnload()
        {
            // A collectible context loads a second copy of the assembly that declares
            // UnmanagedBool, so the type comes from a context that can be unloaded.
            var context = new AssemblyLoadContext(nameof(InteropRecordTests), isCollectible: true);
            var path = typeof(ManagedTypeInfo).Assembly.Location;
            var type = context.LoadFromAssemblyPath(path).GetType(typeof(UnmanagedBool).FullName!)!;

            var before = ManagedObjectInfo.Alloc(type);
            context.Unload();
            var after = ManagedObjectInfo.Alloc(type);

            // The same Type object gives false before Unload and true after it, so the flag is
            // worked out at each Alloc and is not fixed per type.
            Assert.False(before.AllocatedFromUnloadingAssembly);
            Assert.True(after.AllocatedFromUnloadingAssembly);

            before.Free();
            after.Free();
            // Keeps the type from the collectible context referenced until both records are freed.
            GC.KeepAlive(type);
        }

        [Fact]
        public void ParameterInfo_Flags()
        {
            // Takes the first parameter of a static method, public or not, found by name;
            // NonPublic is needed for the private OutAttribute.
            static ManagedParameterInfo Param(Type type, string method) =>
                ManagedParameterInfo.Alloc(type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.GetParameters()[0]);

            var outParam = Param(typeof(UnitTestClass), nameof(UnitTestClass.NullableDoubleOut));
            var refParam = Param(typeof(UnitTestClass), nameof(UnitTestClass.NullableDoubleByRef));
            var outAttr = Param(typeof(InteropRecordTests), nameof(OutAttribute));
            var optional = Param(typeof(UnitTestClass), nameof(UnitTestClass.OptionalDouble));
            var paramsArray = Param(typeof(UnitTestClass), nameof(UnitTestClass.Params));

            Assert.True(outParam.IsOut && outParam.ParameterTypeIsByRef);
            Assert.True(refParam.ParameterTypeIsByRef);
            Assert.False(refParam.IsOut);
            // A ref parameter is by-ref without being out, an out parameter is both, and [Out] on
            // a by-value array is neither.
            Assert.False(outAttr.IsOut || outAttr.ParameterTypeIsByRef);
            Assert.True(optional.HasDefaultValue);
            Assert.False(outParam.HasDefaultValue);
            Assert.True(paramsArray.IsParams);
            Assert.False(optional.IsParams);

            foreach (var p in new[] { outParam, refParam, outAttr, optional, paramsArray })
            {
                p.Free();
            }
        }

        [Fact]
        public void PropertyInfo_Flags()
        {
            // "Item" is the reflection name of the C# indexer.
            var indexer = ManagedPropertyInfo.Alloc(typeof(PropertyHolder).GetProperty("Item")!);
            var stat = ManagedPropertyInfo.Alloc(typeof(PropertyHolder).GetProperty(nameof(PropertyHolder.Static))!);
            var writeOnly = ManagedPropertyInfo.Alloc(typeof(PropertyHolder).GetProperty(nameof(PropertyHolder.WriteOnly))!);

            Assert.True(indexer.IsIndexedProperty);
            Assert.True(indexer.HasPublicGetter);
            // A private setter does not count as a public setter.
            Assert.False(indexer.HasPublicSetter);
            Assert.False(indexer.IsStatic);
            Assert.True(stat.IsStatic);
            Assert.False(stat.IsIndexedProperty);
            Assert.False(writeOnly.HasPublicGetter);
            Assert.True(writeOnly.HasPublicSetter);

            indexer.Free();
            stat.Free();
            writeOnly.Free();
        }
    }
}
