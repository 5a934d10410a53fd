/*
 * Decrypts text by XOR-ing each character with a byte from an embedded-resource table combined
 * with a caller key; the static Decrypt forwards to one shared Decryptor.
 */
using System.IO;
using System.Reflection;

internal sealed class StringDecryptor
{
    private delegate string ResourceNameProvider();

    public static string Decrypt(string str, int key) { return Decryptor.Instance.Decrypt(str, key); }

    /// <summary>
    /// Builds the resource name at run time by XOR-ing each character with 120.
    /// </summary>
    public static string GetResourceName()
    {
        char[] chars = "3\u001F12".ToCharArray();

        int index = chars.Length;
        while ((index -= 1) >= 0)
        {
            chars[index] = (char)(chars[index] ^ 120);
        }

        return new string(chars);
    }

    private sealed class Decryptor
    {
        private static readonly ResourceNameProvider resourceNameProvider;
        public static readonly Decryptor Instance;

        static Decryptor()
        {
            // Assigned before Instance because the Decryptor constructor invokes this delegate.
            resourceNameProvider = new ResourceNameProvider(GetResourceName);
            Instance = new Decryptor();
        }

        private byte[] buffer;

        private Decryptor()
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNameProvider.Invoke());

            if (stream != null)
            {
                buffer = new byte[48];
                stream.Read(buffer, 0, buffer.Length);
            }
        }

        public string Decrypt(string str, int key)
        {
            int index = str.Length;
            char[] chars = str.ToCharArray();
            while ((index -= 1) >= 0)
            {
                // Only the key's low four bits index the table, so key 18 reads buffer[2], which
                // is then ORed with the whole key.
                chars[index] = (char)(chars[index] ^ (buffer[key & 15] | key));
            }

            return new string(chars);
        }
    }
}
