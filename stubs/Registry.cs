// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), compiled into the
// program only when the build is not on Windows. HKEY_LOCAL_MACHINE is read from HKLM.reg in the
// current directory, a registry export as regedit writes it: "name"="text" gives a string,
// "name"=dword:... an int and "name"=hex:... a byte[]. Names match case-insensitively, as on
// Windows. With no HKLM.reg the registry is empty.
using System.Text;

namespace Microsoft.Win32
{
    internal static class Registry
    {
        internal static RegistryKey LocalMachine { get; } = RegistryKey.Load("HKLM.reg", "HKEY_LOCAL_MACHINE");
    }

    internal sealed class RegistryKey : IDisposable
    {
        private readonly Dictionary<string, RegistryKey> subKeys = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);

        public RegistryKey? OpenSubKey(string name)
        {
            RegistryKey? key = this;
            foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!key.subKeys.TryGetValue(part, out key))
                {
                    return null;
                }
            }

            return key;
        }

        public string[] GetSubKeyNames() => subKeys.Keys.ToArray();

        public object? GetValue(string name) => values.GetValueOrDefault(name);

        public void Dispose()
        {
        }

        internal static RegistryKey Load(string file, string hive)
        {
            var root = new RegistryKey();
            if (!File.Exists(file))
            {
                return root;
            }

            RegistryKey? key = null;
            var line = "";
            foreach (var text in File.ReadLines(file))
            {
                // A value that ends in a backslash goes on in the next line.
                line += text.Trim();
                if (line.EndsWith('\\'))
                {
                    line = line[..^1];
                    continue;
                }

                if (line.StartsWith('['))
                {
                    // Keys of other hives, and deleted keys, are not read.
                    var path = line.TrimEnd(']')[1..];
                    key = path.Equals(hive, StringComparison.OrdinalIgnoreCase)
                        || path.StartsWith(hive + "\\", StringComparison.OrdinalIgnoreCase)
                        ? root.Create(path[hive.Length..])
                        : null;
                }
                else if (key != null && (line.StartsWith('"') || line.StartsWith('@')))
                {
                    var at = line[0] == '@' ? 1 : 0;
                    var name = at == 1 ? "" : Quoted(line, ref at);
                    var data = line[(at + 1)..];
                    var start = 0;
                    object? value = data.StartsWith('"') ? Quoted(data, ref start)
                        : data.StartsWith("dword:", StringComparison.OrdinalIgnoreCase)
                            ? unchecked((int)Convert.ToUInt32(data[6..], 16))
                        : data.StartsWith("hex:", StringComparison.OrdinalIgnoreCase)
                            ? Convert.FromHexString(data[4..].Replace(",", "").Replace(" ", ""))
                        : null;
                    if (value != null)
                    {
                        key.values[name] = value;
                    }
                }

                line = "";
            }

            return root;
        }

        // Creates the key and every key above it.
        private RegistryKey Create(string path)
        {
            var key = this;
            foreach (var part in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!key.subKeys.TryGetValue(part, out var next))
                {
                    key.subKeys[part] = next = new RegistryKey();
                }

                key = next;
            }

            return key;
        }

        // Reads the quoted text whose opening quote is at 'at', where \\ and \" stand for \ and
        // ", and leaves 'at' just past its closing quote.
        private static string Quoted(string line, ref int at)
        {
            var text = new StringBuilder();
            for (at++; at < line.Length && line[at] != '"'; at++)
            {
                if (line[at] == '\\' && at + 1 < line.Length)
                {
                    at++;
                }

                text.Append(line[at]);
            }

            at++;
            return text.ToString();
        }
    }
}
