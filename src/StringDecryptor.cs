internal static partial class StringDecryptor {
  /// <summary>
  /// Get answers from this dictionary without calling Decrypt when the id is present; it allows
  /// concurrent readers and writers.
  /// </summary>
  private static System.Collections.Concurrent.ConcurrentDictionary<int, string> cache;
  private static byte[] publicKeyToken;
  private static StringDecryptor.StateFlags flags;
  private static int seed;
  private static int key;
  private static byte[] keyData;
  private static short keyLength;
  private static StringDecryptor.ResourceReader reader;
  private static int state;

  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  static StringDecryptor() {
    cache = new System.Collections.Concurrent.ConcurrentDictionary<int, string>();
    seed += -1972336043;
    flags |= StringDecryptor.StateFlags.Initialized;
  }

  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  internal static string Get(int id) {
    string value;
    if (cache.TryGetValue(id, out value)) {
      return value;
    }
    return Decrypt(id, true);
  }

  /// <summary>
  /// Falls back to parsing FullName when GetName throws, so a name is still produced.
  /// </summary>
  private static System.Reflection.AssemblyName GetAssemblyName(System.Reflection.Assembly assembly) {
    try {
      return assembly.GetName();
    } catch {
      return new System.Reflection.AssemblyName(assembly.FullName);
    }
  }

  /// <summary>
  /// An empty token is turned into null, so callers test only for null.
  /// </summary>
  private static byte[] GetPublicKeyToken(System.Reflection.AssemblyName assemblyName) {
    byte[] token = assemblyName.GetPublicKeyToken();
    if (token != null && token.Length == 0) {
      token = null;
    }
    return token;
  }

  private sealed class ResourceReader {
    private System.IO.Stream stream;
    private byte[] buffer;

    /// <summary>
    /// Keeps the given stream together with a 4-byte scratch buffer.
    /// </summary>
    public ResourceReader(System.IO.Stream stream) {
      this.stream = stream;
      buffer = new byte[4];
    }
  }
}
