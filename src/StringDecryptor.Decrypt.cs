internal static partial class StringDecryptor {
  [System.Flags]
  private enum StateFlags {
    Initialized = 1
  }

  private static string Decrypt(int id, bool cacheResult) {
    // The encoded string table is not part of these sources, so nothing is decoded.
    string value = null;
    if (cacheResult) {
      cache.TryAdd(id, value);
    }
    return value;
  }
}
