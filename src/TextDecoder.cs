/*
 * Turns stored strings back into readable text by XOR-ing each character with a byte from a
 * 16-byte key read from an embedded assembly resource. The nested singleton loads that key once,
 * in its static constructor, and every Decode call shares it.
 */
using System.IO;
using System.Reflection;

internal sealed class TextDecoder
{
    public static string GetResourceName()
    {
        char[] chars = "ûìåÿÐ".ToCharArray();
        int i = chars.Length;
        while (--i >= 0)
        {
            chars[i] = (char)(chars[i] ^ 148);
        }

        return new string(chars);
    }
    public static string Decode(string text, int salt)
    {
        return Decoder.Instance.Decode(text, salt);
    }
    private sealed class Decoder
    {
        private static readonly NameProvider resourceNameProvider;

        public static readonly Decoder Instance;

        private byte[] key;

        private Decoder()
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNameProvider());

            if (stream != null)
            {
                key = new byte[16];
                stream.Read(key, 0, key.Length);
            }
        }

        static Decoder()
        {
            // Assigned before Instance is built because the private constructor calls this
            // delegate to find the resource.
            resourceNameProvider = GetResourceName;
            Instance = new Decoder();
        }

        public string Decode(string text, int salt)
        {
            int i = text.Length;
            char[] chars = text.ToCharArray();
            while (--i >= 0)
            {
                // The salt's low four bits pick the key byte and the salt is OR-ed in, e.g. salt
                // 0x21 uses key[1] | 0x21.
                chars[i] = (char)(chars[i] ^ (key[salt & 15] | salt));
            }
            return new string(chars);
        }
    }

    private delegate string NameProvider();
}
