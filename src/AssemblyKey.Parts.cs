internal static partial class AssemblyKey {
  private sealed partial class KeyHolder {
    internal long bo() {
      return ((long)high << 32) | (uint)low;
    }

    internal void bo(long key) {
      low = (int)key;
      high = (int)(key >> 32);
    }
  }

  private static class l {
    internal static int bq(int a, int b) {
      return a ^ b;
    }

    internal static int br(int a, int b) {
      return unchecked(a + b);
    }

    internal static int bs(int a, int b) {
      return unchecked(a * 31 + b);
    }
  }

  private sealed partial class SecondMarker {
    internal static int bt() {
      return GetMetadataToken(typeof(ThirdMarker));
    }
  }

  private sealed partial class SixthMarker {
    internal static int bx() {
      return GetMetadataToken(typeof(FifthMarker));
    }
  }
}
