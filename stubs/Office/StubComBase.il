// Stand-in helper for Outlook's COM objects: a class with the import flag, so that Mono treats
// every object of a class derived from it as a COM object (Marshal.IsComObject is true).
.assembly extern mscorlib { .publickeytoken = (B7 7A 5C 56 19 34 E0 89) .ver 4:0:0:0 }
.assembly StubComBase { .ver 1:0:0:0 }
.module StubComBase.dll

.class public auto ansi import beforefieldinit Stubs.ComObjectBase extends [mscorlib]System.Object
{
  .custom instance void [mscorlib]System.Runtime.InteropServices.GuidAttribute::.ctor(string) =
    ( 01 00 24 36 42 31 44 36 41 35 45 2D 31 46 32 43 2D 34 43 31 45 2D 39 46 33 44 2D 31 41 32 42 33 43 34 44 35 45 36 46 00 00 )
  .method public hidebysig specialname rtspecialname instance void .ctor() cil managed
  {
    ldarg.0
    call instance void [mscorlib]System.Object::.ctor()
    ret
  }
}
