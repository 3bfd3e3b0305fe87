using System.Text;

namespace Resonance.EKKR
{
    /// <summary>
    /// Кодировка DOS 866 с заменой
    /// </summary>
    public class Resonance_CP866Encoding : Encoding
    {
        static readonly Encoding cp866 = Encoding.GetEncoding(866);

        public override int GetByteCount(char[] chars, int index, int count)
        {
            return cp866.GetByteCount(chars, index, count);
        }
        public override int GetCharCount(byte[] bytes, int index, int count)
        {
            return cp866.GetCharCount(bytes, index, count);
        }
        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            // The Ukrainian letters are looked for first, so in the common case the base encoder's
            // result is returned untouched.
            bool hasUkrainianI = (System.Array.IndexOf<char>(chars, 'І') >= 0) || (System.Array.IndexOf<char>(chars, 'і') >= 0);
            var result = cp866.GetBytes(chars, charIndex, charCount, bytes, byteIndex);
            if (!hasUkrainianI)
                return result;
            // CP866 uses one byte per character, so the byte for chars[charIndex + i] sits at
            // bytes[byteIndex + i]. The base encoder's bytes for the two letters are overwritten.
            for (int i = 0; i < charCount; ++i)
            {
                switch (chars[charIndex + i])
                {
                    case 'І':
                        bytes[byteIndex + i] = 0x49; // Ukrainian І -> I
                        break;
                    case 'і':
                        bytes[byteIndex + i] = 0x69; // Ukrainian і -> i
                        break;
                }
            }
            return result;
        }
        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            return cp866.GetChars(bytes, byteIndex, byteCount, chars, charIndex);
        }
        public override int GetMaxByteCount(int charCount)
        {
            return cp866.GetMaxByteCount(charCount);
        }
        public override int GetMaxCharCount(int byteCount)
        {
            return cp866.GetMaxCharCount(byteCount);
        }
    }
}
