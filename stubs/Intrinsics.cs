/*
 * Stand-in for System.Runtime.Intrinsics.X86, which net48 does not have: each IsSupported answers
 * from the instruction-set flags that this processor reports in /proc/cpuinfo.
 */
using RenreTra.Stubs;

namespace System.Runtime.Intrinsics.X86;

public static class Sse { public static bool IsSupported => LinuxHost.HasCpuFlag("sse"); }
public static class Sse2 { public static bool IsSupported => LinuxHost.HasCpuFlag("sse2"); }
public static class Avx { public static bool IsSupported => LinuxHost.HasCpuFlag("avx"); }
public static class Avx2 { public static bool IsSupported => LinuxHost.HasCpuFlag("avx2"); }
public static class Avx512F { public static bool IsSupported => LinuxHost.HasCpuFlag("avx512f"); }
