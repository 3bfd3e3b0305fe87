/*
 * Computes a 16-bit checksum, starting from zero, over len bytes beginning at ofs, mixing in each
 * byte with shifts and XORs; the one-argument overload covers the whole array.
 */
namespace Helpers.Resonance {
  public static class CRC {
    public static ushort Get(byte[] data, int ofs, int len) {
      ushort fd;
      ushort crcr = 0;
      for(int i = ofs; i < ofs + len; ++i) {
        crcr ^= data[i];
        fd = (ushort)((crcr ^ (crcr << 4)) & 0x00FF);
        crcr = (ushort)(crcr >> 8 ^ fd << 8 ^ fd << 3 ^ fd >> 4);
      }
      return crcr;
    }

    public static ushort Get(byte[] data) {
      return Get(data,0,data.Length);
    }

  }
}
