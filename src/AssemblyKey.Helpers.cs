internal static partial class AssemblyKey {
  private sealed partial class KeyHolder {
    /// <summary>
    /// Joins the two halves into one long; low is cast to uint so its sign bit cannot fill the
    /// upper 32 bits. SetValue splits a key back, so SetValue(x) followed by GetValue() returns x.
    /// </summary>
    internal long GetValue() {
      return ((long)high << 32) | (uint)low;
    }

    internal void SetValue(long key) {
      low = (int)key;
      high = (int)(key >> 32);
    }
  }

  private static class Mix {
    internal static int Xor(int a, int b) {
      return a ^ b;
    }

    internal static int Add(int a, int b) {
      return unchecked(a + b);
    }

    /// <summary>
    /// unchecked lets overflow wrap around instead of throwing in a checked build.
    /// </summary>
    internal static int MultiplyAdd(int a, int b) {
      return unchecked(a * 31 + b);
    }
  }

  private sealed partial class SecondMarker {
    internal static int GetThirdMarkerToken() {
      return GetMetadataToken(typeof(ThirdMarker));
    }
  }

  private sealed partial class SixthMarker {
    internal static int GetFifthMarkerToken() {
      return GetMetadataToken(typeof(FifthMarker));
    }
  }
}
