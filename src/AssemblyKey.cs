internal static partial class AssemblyKey {
  /// <summary>
  /// Shared cache for GetKey, also used as its lock object; GetKey treats a stored value of 0 as
  /// not computed yet.
  /// </summary>
  private static AssemblyKey.KeyHolder keyHolder = new AssemblyKey.KeyHolder();
  private sealed partial class KeyHolder {
    private int low;
    private int high;

    /// <summary>
    /// Starts the holder at 0 so that the first GetKey call computes and stores the key.
    /// </summary>
    internal KeyHolder() {
      SetValue(0L);
    }
  }

  private sealed class FirstMarker {
    public FirstMarker() {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static int GetChecksum() {
      // Combines the metadata tokens of FirstMarker, SixthMarker, SecondMarker and FourthMarker,
      // plus the value SixthMarker supplies, through the Mix helpers, so the result depends on
      // those types' tokens.
      return Mix.Xor(GetMetadataToken(typeof(FirstMarker)), Mix.MultiplyAdd(Mix.Add(GetMetadataToken(typeof(SixthMarker)), GetMetadataToken(typeof(SecondMarker))), Mix.MultiplyAdd(GetMetadataToken(typeof(FourthMarker)) ^ 1986551794, SixthMarker.GetFifthMarkerToken())));
    }
  }

  private sealed partial class SecondMarker {
    public SecondMarker() {
    }
  }

  private sealed class ThirdMarker {
    public ThirdMarker() {
    }
  }

  private sealed class FourthMarker {
    public FourthMarker() {
    }
  }

  private sealed class FifthMarker {
    public FifthMarker() {
    }
  }

  private sealed partial class SixthMarker {
    public SixthMarker() {
    }
  }

  /// <summary>
  /// Returns 0 instead of the key unless the direct caller's assembly and the frame checked by
  /// IsTrustedCaller both belong to this assembly. NoInlining keeps the stack frames that the check
  /// counts.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  internal static long GetKey() {
    if (System.Reflection.Assembly.GetCallingAssembly() != typeof(AssemblyKey).Assembly || !IsTrustedCaller()) {
      return 0L;
    }
    // The lock makes concurrent first calls compute and store the key once; if the computed value
    // were 0, later calls would compute it again, since 0 marks an empty holder.
    lock (keyHolder) {
      long result = keyHolder.GetValue();
      if (result == 0L) {
        System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
        System.Collections.Generic.List<byte> data = new System.Collections.Generic.List<byte>();
        System.Reflection.AssemblyName assemblyName;
        try {
          assemblyName = assembly.GetName();
        } catch {
          assemblyName = new System.Reflection.AssemblyName(assembly.FullName);
        }
        // An empty public key token, as for an unsigned assembly, is treated like no token, so
        // only the UTF-16 bytes of the simple name and the token bytes follow.
        byte[] token = assemblyName.GetPublicKeyToken();
        if (token != null && token.Length == 0) {
          token = null;
        }
        if (token != null) {
          data.AddRange(token);
        }
        data.AddRange(System.Text.Encoding.Unicode.GetBytes(assemblyName.Name));
        int typeToken = GetMetadataToken(typeof(AssemblyKey));
        int markerValue = SecondMarker.GetThirdMarkerToken();
        // The two 32-bit values are interleaved byte by byte in a fixed order; for a type token
        // 0x02000005, the bytes taken from it are 0x00, 0x02, 0x00, 0x05, placed in positions 1,
        // 3, 5 and 7 of these eight.
        data.Add((byte)(typeToken >> 8));
        data.Add((byte)(markerValue >> 8));
        data.Add((byte)(typeToken >> 24));
        data.Add((byte)(markerValue >> 16));
        data.Add((byte)(typeToken >> 16));
        data.Add((byte)(markerValue >> 24));
        data.Add((byte)typeToken);
        data.Add((byte)markerValue);
        int count = data.Count;
        ulong hash = 0UL;
        // Each byte is added and then mixed by a shift-add and a shift-xor; ulong arithmetic wraps
        // modulo 2^64 in the default unchecked context, and each byte in the list is zeroed once
        // used.
        for (int index = 0; index != count; index++) {
          hash += data[index];
          hash += hash << 20;
          hash ^= hash >> 12;
          data[index] = 0;
        }
        // These final shifts spread the last bytes' influence across all 64 bits before the fixed
        // XOR.
        hash += hash << 6;
        hash ^= hash >> 22;
        hash += hash << 30;
        result = (long)hash;
        result ^= 2911771518401979726L;
        keyHolder.SetValue(result);
      }
      return result;
    }
  }

  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static bool IsTrustedCaller() {
    if (!IsCalledFromOwnAssembly()) {
      return false;
    }
    return true;
  }

  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static bool IsCalledFromOwnAssembly() {
    System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace();
    // Frame 0 is this method, 1 is IsTrustedCaller and 2 is GetKey, so frame 3 is whoever called
    // GetKey; a shorter stack yields null and fails the check.
    System.Diagnostics.StackFrame frame = stackTrace.GetFrame(3);
    System.Reflection.MethodBase method = frame == null ? null : frame.GetMethod();
    System.Type declaringType = method == null ? null : method.DeclaringType;
    // A frame declared by RuntimeMethodHandle, a null declaring type such as a module-level
    // method, or a type from another assembly each fail.
    if (declaringType == typeof(System.RuntimeMethodHandle)) {
      return false;
    }
    if (declaringType == null) {
      return false;
    }
    if (declaringType.Assembly != typeof(AssemblyKey).Assembly) {
      return false;
    }
    return true;
  }

  /// <summary>
  /// Returns the token that identifies the type in its module's metadata tables.
  /// </summary>
  private static int GetMetadataToken(System.Type type) {
    return type.MetadataToken;
  }
}
